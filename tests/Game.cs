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
        Game()
        {
            Debug.Sink = line => { lock (Log) Log.Add(line); };
            Session.Start(Path.Combine(Path.GetTempPath(), "KerbinHighwaysTests"));
        }
        public static Game Shared => instance ?? (instance = new Game());

        /// <summary>Runs typed commands as the example does and returns the log lines they printed.</summary>
        public List<string> Run(params string[] commands)
        {
            int from = Log.Count;
            foreach (var c in commands) Session.Run(c);
            return Log.GetRange(from, Log.Count - from);
        }
    }
}
