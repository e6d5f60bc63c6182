/*
 * The drawer's remembered choices, kept in settings.json in the plug-in's config folder. Load runs
 * at start; every change is written by Save. A missing or unreadable file gives the defaults.
 */
using System;
using System.IO;
using BepInEx;
using Newtonsoft.Json;

namespace BenchScan
{
    internal static class BenchScanSettings
    {
        /// <summary>
        /// The shape written to settings.json, one public field per setting; Json.NET builds it
        /// with these initializers, then overwrites only the keys the file holds, so a file missing
        /// a key keeps that key's default.
        /// </summary>
        private sealed class Values
        {
            public string Layout = "list";
            public bool MinimalUI;
            public string MinimalStyle = "flat";
            public string Language = "zh";
            public bool ShowAll;
            public bool PreviewEnabled = true;
            public string ColorTheme = "aurum";
            public bool LightsOn = true;
            public float GridScroll = 1f;
            public float ListScroll = 1f;
            public int ColumnsPage;
            public bool KeepDrawerOpen;
        }

        /// <summary>
        /// Load swaps in a new object rather than editing this one; every property below reads
        /// through the field, so it sees whichever object is current.
        /// </summary>
        private static Values _values = new Values();

        public static string FilePath => Path.Combine(Paths.ConfigPath, "BenchScan", "settings.json");

        /// <summary>
        /// These setters change memory only, so a change is kept only once Save runs;
        /// ToggleLanguage and SetKeepDrawerOpen call Save themselves.
        /// </summary>
        public static string Layout { get => _values.Layout; set => _values.Layout = value; }
        /// <summary>
        /// Compared ignoring case, so "Grid" counts as grid; any other Layout, "list" included,
        /// leaves both IsGrid and IsColumns false.
        /// </summary>
        public static bool IsGrid => string.Equals(Layout, "grid", StringComparison.OrdinalIgnoreCase);
        public static bool IsColumns => string.Equals(Layout, "columns", StringComparison.OrdinalIgnoreCase);
        public static bool MinimalUI { get => _values.MinimalUI; set => _values.MinimalUI = value; }
        public static string MinimalStyle { get => _values.MinimalStyle; set => _values.MinimalStyle = value; }
        public static string Language { get => _values.Language; set => _values.Language = value; }
        public static bool ShowAll { get => _values.ShowAll; set => _values.ShowAll = value; }
        public static bool PreviewEnabled { get => _values.PreviewEnabled; set => _values.PreviewEnabled = value; }
        public static string ColorTheme { get => _values.ColorTheme; set => _values.ColorTheme = value; }
        public static bool LightsOn { get => _values.LightsOn; set => _values.LightsOn = value; }
        public static float GridScroll { get => _values.GridScroll; set => _values.GridScroll = value; }
        public static float ListScroll { get => _values.ListScroll; set => _values.ListScroll = value; }
        public static int ColumnsPage { get => _values.ColumnsPage; set => _values.ColumnsPage = value; }
        public static bool KeepDrawerOpen => _values.KeepDrawerOpen;

        public static void ToggleLanguage()
        {
            // Any value other than exactly "en" becomes "en", so "zh" and "EN" both give "en",
            // while "en" gives "zh".
            Language = Language == "en" ? "zh" : "en";
            Save();
        }

        public static void SetKeepDrawerOpen(bool keep)
        {
            // An unchanged value returns before Save, so repeating the same flag does not rewrite
            // the file.
            if (_values.KeepDrawerOpen == keep) return;
            _values.KeepDrawerOpen = keep;
            Save();
        }

        public static void Load()
        {
            try
            {
                // A file holding the JSON literal null deserializes to null, which the ?? turns
                // into defaults.
                _values = File.Exists(FilePath)
                    ? JsonConvert.DeserializeObject<Values>(File.ReadAllText(FilePath)) ?? new Values()
                    : new Values();
            }
            catch (Exception ex)
            {
                // The unreadable file stays on disk until the next Save overwrites it.
                _values = new Values();
                BenchScanPlugin.Log?.LogWarning("Could not read settings, using defaults: " + ex.Message);
            }
        }

        public static void Save()
        {
            try
            {
                // Creates the BenchScan folder on the first save; an existing folder is left as it
                // is.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(_values, Formatting.Indented));
            }
            catch (Exception ex)
            {
                // A failed write is only logged; the in-memory values keep the change for the
                // session.
                BenchScanPlugin.Log?.LogWarning("Could not save settings: " + ex.Message);
            }
        }
    }
}
