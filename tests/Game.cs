// Test helper: one game for every test (the stand-in hosts are process-wide), booted through the
// example's own start; each test drives it with the example's typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using KerbinHighwaysExample;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KerbinHighways.Tests
{
    public sealed class Game
    {
        static Game instance;
        public readonly List<string> Log = new List<string>();
        /// <summary>The log lines printed by the start, before any typed command.</summary>
        public readonly List<string> Started;
        Game()
        {
            Debug.Sink = line => { lock (Log) Log.Add(line); };
            // The tests' own GameData (tests/GameData) is laid beside the shipped one.
            Session.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameData"));
            Started = new List<string>(Log);
        }
        public static Game Shared => instance ?? (instance = new Game());

        /// <summary>Starts a new career save of its own (KK drops the statics kept by the last one) and loads the scene.</summary>
        public void NewCareer(string scene = "flight")
        {
            GameLoop.StartCareer("test-" + Guid.NewGuid().ToString("N"));
            Run("scene " + scene, "frames 5");
        }

        /// <summary>Runs typed commands as the example does and returns the log lines they printed.</summary>
        public List<string> Run(params string[] commands)
        {
            int from = Log.Count;
            foreach (var c in commands) Session.Run(c);
            return Log.GetRange(from, Log.Count - from);
        }
    }
}
