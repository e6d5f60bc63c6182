/*
 * The table of the game's own benches, read from fixed_benches.json in the plug-in's config folder.
 * When that file is missing, the copy shipped inside the plug-in is written there first, so players
 * can edit it. A row may name a Condition: a PlayerData bool that picks the True or False variant
 * of its scene and marker. BuildVisible joins the table with this save's bench ledger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Newtonsoft.Json;

namespace BenchScan.Data
{
    public sealed class FixedBenchTable
    {
        private const string FileName = "fixed_benches.json";
        private static FixedBenchTable _instance;

        public static FixedBenchTable Instance => _instance ?? (_instance = Load());

        public static string ConfigDirectory => Path.Combine(Paths.ConfigPath, "BenchScan");

        public List<BenchEntry> Benches { get; private set; } = new List<BenchEntry>();

        private static FixedBenchTable Load()
        {
            var table = new FixedBenchTable();
            var path = Path.Combine(ConfigDirectory, FileName);
            try
            {
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(ConfigDirectory);
                    using (var shipped = typeof(FixedBenchTable).Assembly.GetManifestResourceStream("BenchScan.Data." + FileName))
                    using (var file = File.Create(path))
                    {
                        shipped.CopyTo(file);
                    }
                }
                table.Benches = JsonConvert.DeserializeObject<List<BenchEntry>>(File.ReadAllText(path)) ?? new List<BenchEntry>();
                table.Benches.RemoveAll(entry => entry == null || string.IsNullOrEmpty(entry.Scene) || string.IsNullOrEmpty(entry.Marker));
                foreach (var entry in table.Benches)
                {
                    entry.Fixed = true;
                }
            }
            catch (Exception ex)
            {
                BenchScanPlugin.Log?.LogWarning("Could not load the fixed bench table " + path + ": " + ex.Message);
            }
            return table;
        }

        /// <summary>The table row whose scene and marker, or one of its variants, equal the probe's.</summary>
        public BenchEntry FindFixedEntry(BenchEntry probe)
        {
            if (probe == null) return null;
            foreach (var entry in Benches)
            {
                if (Matches(probe, entry.Scene, entry.Marker)
                    || Matches(probe, entry.TrueScene ?? entry.Scene, entry.TrueMarker)
                    || Matches(probe, entry.FalseScene ?? entry.Scene, entry.FalseMarker))
                {
                    return entry;
                }
            }
            return null;
        }

        public bool ContainsFixedEntry(BenchEntry entry) => FindFixedEntry(entry) != null;

        public bool HasFixedBenchInScene(string scene)
        {
            if (string.IsNullOrEmpty(scene)) return false;
            return Benches.Exists(entry => entry.Scene == scene || entry.TrueScene == scene || entry.FalseScene == scene);
        }

        /// <summary>A warp needs a scene and a marker, no trap, and a row of the table or the placed bench.</summary>
        public bool IsWarpAllowed(BenchEntry entry)
        {
            return entry != null
                && !string.IsNullOrEmpty(entry.Scene)
                && !string.IsNullOrEmpty(entry.Marker)
                && !entry.IsTrapBench
                && (ContainsFixedEntry(entry) || string.Equals(entry.BenchObject, "BenchScan_PlacedBench", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A conditional row becomes a copy pointing at the variant the player's data selects;
        /// any other entry is returned as it is.
        /// </summary>
        public BenchEntry ResolveForPlayer(BenchEntry entry)
        {
            var data = GameManager.instance == null ? null : GameManager.instance.playerData;
            if (entry == null || string.IsNullOrEmpty(entry.Condition) || data == null) return entry;
            var field = typeof(PlayerData).GetField(entry.Condition);
            if (field == null || field.FieldType != typeof(bool)) return entry;
            var chosen = (bool)field.GetValue(data);
            var resolved = entry.Copy();
            resolved.Scene = (chosen ? entry.TrueScene : entry.FalseScene) ?? entry.Scene;
            resolved.Marker = (chosen ? entry.TrueMarker : entry.FalseMarker) ?? entry.Marker;
            return resolved;
        }

        /// <summary>
        /// Every table row, marked discovered when this save's ledger has it as discovered, then
        /// the ledger's other rows (placed benches). Undiscovered rows are left out unless showAll.
        /// </summary>
        public List<BenchEntry> BuildVisible(bool showAll, out int discovered, out int total)
        {
            var ledger = new Dictionary<string, BenchEntry>();
            foreach (var row in BenchIndex.Instance.Snapshot())
            {
                if (row != null) ledger[row.Key] = row;
            }

            var visible = new List<BenchEntry>();
            discovered = 0;
            total = Benches.Count;
            foreach (var entry in Benches)
            {
                var shown = entry.Copy();
                shown.Discovered = ledger.TryGetValue(entry.Key, out var known) && known.Discovered;
                if (shown.Discovered) discovered++;
                ledger.Remove(entry.Key);
                if (shown.Discovered || showAll) visible.Add(shown);
            }

            var others = new List<BenchEntry>(ledger.Values);
            others.RemoveAll(row => row.IsTrapBench || ContainsFixedEntry(row));
            others.Sort((a, b) => a.SortOrder.CompareTo(b.SortOrder));
            visible.AddRange(others);
            return visible;
        }

        private static bool Matches(BenchEntry probe, string scene, string marker)
        {
            return !string.IsNullOrEmpty(marker)
                && string.Equals(probe.Scene, scene, StringComparison.Ordinal)
                && string.Equals(probe.Marker, marker, StringComparison.Ordinal);
        }
    }
}
