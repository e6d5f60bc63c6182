/*
 * An on-screen console that shows the plug-in's latest log lines over the game. Attach hooks the
 * log at start; Toggle shows or hides the overlay, tells the drawer so that it steps aside while
 * the log is read, and returns the new state. The overlay's own close button calls the drawer's
 * ToggleConsole, since the drawer's console button is hidden with its panel.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace BenchScan.UI
{
    internal static class ConsoleWindow
    {
        private const int MaxLines = 40;
        private static readonly Queue<string> Lines = new Queue<string>();
        private static ConsoleOverlay _overlay;

        public static bool IsVisible { get; private set; }

        public static string Text
        {
            get { lock (Lines) return string.Join("\n", Lines); }
        }

        public static void Attach(ManualLogSource log)
        {
            log.LogEvent += (_, e) =>
            {
                lock (Lines)
                {
                    Lines.Enqueue("[" + e.Level + "] " + e.Data);
                    while (Lines.Count > MaxLines) Lines.Dequeue();
                }
            };
        }

        public static bool Toggle()
        {
            IsVisible = !IsVisible;
            if (IsVisible && _overlay == null)
            {
                var go = new GameObject("BenchScan_Console");
                Object.DontDestroyOnLoad(go);
                _overlay = go.AddComponent<ConsoleOverlay>();
            }
            if (_overlay != null) _overlay.enabled = IsVisible;
            var drawer = Object.FindObjectOfType<BenchListScreen>();
            if (drawer != null) drawer.SetConsoleOpen(IsVisible);
            return IsVisible;
        }

        private sealed class ConsoleOverlay : MonoBehaviour
        {
            private void OnGUI()
            {
                var area = new Rect(20f, 20f, Screen.width * 0.5f, Screen.height * 0.6f);
                GUI.color = BenchTheme.Current.ConsoleBg;
                GUI.Box(area, string.Empty, GUI.skin.box);
                GUI.color = BenchTheme.Current.ConsoleText;
                GUI.Label(area, Text, GUI.skin.label);
                GUI.color = Color.white;
                if (GUI.Button(new Rect(area.xMax - 130f, area.y + 10f, 120f, 30f), L.ConsoleHide))
                {
                    var drawer = FindObjectOfType<BenchListScreen>();
                    if (drawer != null) drawer.ToggleConsole();
                }
            }
        }
    }
}
