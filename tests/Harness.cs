// Boots the stand-in game and the plug-in the way the host example does, one fresh world per test.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BenchScan;
using BenchScan.Data;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BenchScan.Tests
{
    /// <summary>
    /// Gives each test a fresh world: Start resets the engine loop and the plug-in's cached
    /// singletons, points BepInEx at a new temporary folder (optionally seeded with settings JSON),
    /// boots the game, attaches the plug-in and loads Town. Tests then advance time only through
    /// Seconds or EngineLoop.Step.
    /// </summary>
    internal static class Harness
    {
        public static void Start(string settingsJson = null)
        {
            EngineLoop.Reset();
            // The ledger, the table and the snapshot cache are bound to the previous test's folders.
            typeof(BenchIndex).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(FixedBenchTable).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            BenchScan.Placement.BenchSnapshot.ResetCache();
            // Each call gets a new GUID folder, so no file written by an earlier test is seen.
            BepInEx.Paths.SetPaths(Path.Combine(Path.GetTempPath(), "benchscan-tests", Guid.NewGuid().ToString("N")));
            if (settingsJson != null)
            {
                Directory.CreateDirectory(Path.Combine(BepInEx.Paths.ConfigPath, "BenchScan"));
                File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, "BenchScan", "settings.json"), settingsJson);
            }
            GameWorld.Boot();
            var manager = new GameObject("BepInEx_Manager");
            // Kept out of the scene unload so the plug-in outlives the Town load, which destroys
            // the old scene's root objects.
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<BenchScanPlugin>();
            SceneManager.LoadScene("Town");
            // The load is only queued, so a second of frames lets it run and the plug-in settle.
            Seconds(1f);
        }

        /// <summary>
        /// Sixty steps per second, truncated: Seconds(1f) runs 60 frames, Seconds(0.2f) runs 12.
        /// </summary>
        public static void Seconds(float seconds) => EngineLoop.Step((int)(seconds * 60));

        /// <summary>
        /// Searches every GameObject, inactive ones included, and gives the first with that exact
        /// name or null.
        /// </summary>
        public static GameObject Find(string name) => Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(go => go.name == name);

        public static PlayerData Player => GameManager.instance.playerData;
    }
}
