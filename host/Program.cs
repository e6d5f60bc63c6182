// Host example: does the loader's part for BenchScan and no more. It sets the BepInEx folders,
// adds the plug-in to the loader's lasting object, then drives frames and scene loads of the
// stand-in game.
using System.IO;
using BenchScan;
using UnityEngine;
using UnityEngine.SceneManagement;

var root = Path.Combine(Path.GetTempPath(), "benchscan-host");
BepInEx.Paths.SetPaths(root);
GameWorld.Boot();

var manager = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(manager);
manager.AddComponent<BenchScanPlugin>();

foreach (var scene in new[] { "Town", "Caves_01" })
{
    SceneManager.LoadScene(scene);
    EngineLoop.Step(180);
}
System.Console.WriteLine("Host example done; config under " + root);
