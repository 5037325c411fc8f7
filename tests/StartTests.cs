/*
 * Loads the main menu, space centre and flight scenes in turn through the shared game and checks
 * that each KSPAddon type in the two assemblies, unless marked once, has a live instance in its
 * own scene. Outside the main menu a HighwaysSave object must also exist. The error and exception
 * count taken before the first scene must be unchanged after the last.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace KerbinHighways.Tests
{
    public class StartTests
    {
        [Fact]
        public void EveryAddonAndScenarioStartsInItsSceneWithoutErrors()
        {
            var game = Game.Shared;
            // Baseline taken before any scene switch, so only errors raised while visiting these
            // scenes fail the final assertion.
            int errors = Debug.ErrorCount + Debug.ExceptionCount;
            var addons = new[] { typeof(HighwaysSave).Assembly, typeof(KerbinHighwaysConnected.HighwaysFixes).Assembly }
                .SelectMany(a => a.GetTypes()).Select(t => (type: t, addon: t.GetCustomAttribute<KSPAddon>())).Where(a => a.addon != null).ToList();
            // Guards against an empty or mis-read addon list, which would let the scene loop pass
            // without checking any flight addon.
            Assert.Contains(addons, a => a.addon.startup == KSPAddon.Startup.Flight);
            foreach (var (scene, startup) in new[] { ("mainmenu", KSPAddon.Startup.MainMenu), ("spacecentre", KSPAddon.Startup.SpaceCentre), ("flight", KSPAddon.Startup.Flight) })
            {
                game.Run("scene " + scene);
                foreach (var a in addons.Where(a => a.addon.startup == startup && !a.addon.once))
                    Assert.True(UnityEngine.Object.FindObjectsOfType(a.type).Length > 0, a.type.Name + " was not created in " + scene);
                if (scene != "mainmenu") Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType(typeof(HighwaysSave)));
                // Thirty frames let each scene run its updates before the next switch, so errors
                // raised after creation are counted too.
                game.Run("frames 30");
            }
            Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType(typeof(KerbinHighwaysConnected.HighwaysFixes)));
            Assert.Equal(errors, Debug.ErrorCount + Debug.ExceptionCount);
        }
    }
}
