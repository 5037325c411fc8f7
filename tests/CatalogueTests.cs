using System.Linq;
using Xunit;

namespace KerbinHighways.Tests
{
    public class CatalogueTests
    {
        [Fact]
        public void TheShippedCatalogueHoldsEveryFamilyAndPieceTheJobsUse()
        {
            Game.Shared.NewCareer("flight");
            Catalogue.Load();
            Assert.Equal(new[] { "D3M", "D3", "S2", "Transition", "Sign", "Furniture", "Services", "Railway" }, Catalogue.AvailableFamilies(Catalogue.All));
            // Every piece's KK model was imported, so it can be placed.
            foreach (var d in Catalogue.All) Assert.NotNull(GameDatabase.Instance.GetModelPrefab(KKAdapter.PrefabUrl(KKAdapter.GetModel(d.Model), d.Variant)));
            // The connector tool's templates, the rail kink fixer, services, toll and sign pieces.
            foreach (var family in new[] { "D3", "D3M", "S2" }) Assert.Contains(Catalogue.All, d => d.Family == family && d.Shape == "KinkFixer" && d.Length == 250);
            Assert.Contains(Catalogue.All, d => d.Family == "Railway" && d.Shape == "RailKinkFixer");
            Assert.Equal(new[] { "charge", "elevator", "fuel", "toll", "weigh" }, Catalogue.All.Select(d => d.ServiceAction).Where(a => a != null).Distinct().OrderBy(a => a));
            Assert.Contains(Catalogue.All, d => d.HasEditableSign && d.SignKind != null && d.SignBoard != null);
            // 001 finds its S2 set: template, straights, transitions, bridges and the roundabout with four ports.
            var highways = new KerbinHighwaysConnected.Highways();
            Assert.NotEmpty(highways.Straights);
            Assert.NotEmpty(highways.Transitions);
            Assert.NotEmpty(highways.Bridges);
            Assert.Equal(new[] { "East", "North", "South", "West" }, ((RoadDefinition)highways.Roundabout).Connectors.Select(c => c.Name).OrderBy(n => n));
        }
    }
}
