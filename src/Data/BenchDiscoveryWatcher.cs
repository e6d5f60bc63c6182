/*
 * Every half second of unscaled time, reads PlayerData's respawn scene and marker and, when that
 * pair has changed, looks it up in FixedBenchTable. A match the table allows as a warp target is
 * copied and flagged as discovered and non-catalog. The copy is stamped with the current UTC time
 * and added to BenchIndex, which is saved only when Add reports a change. Menus, preload scenes
 * and missing respawn data reset the remembered pair, so the same bench is checked again
 * afterwards.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BenchScan.Data
{
    /// <summary>
    /// Polls PlayerData's respawn point and records it in the bench index
    /// when it belongs to a fixed bench.
    /// </summary>
    public sealed class BenchDiscoveryWatcher : MonoBehaviour
    {
        private const float PollInterval = 0.5f;

        private float _nextPoll;
        private string _lastSeen = string.Empty;

        private void Update()
        {
            if (Time.unscaledTime < _nextPoll)
            {
                return;
            }

            // The next poll is scheduled before any early return, so skipped polls still wait the
            // full half second.
            _nextPoll = Time.unscaledTime + PollInterval;

            var active = SceneManager.GetActiveScene();
            if (
                !active.IsValid()
                || string.IsNullOrEmpty(active.name)
                || active.name.StartsWith("Pre_", StringComparison.Ordinal)
                || active.name.StartsWith("Menu", StringComparison.Ordinal)
            )
            {
                _lastSeen = string.Empty;
                return;
            }

            var gm = GameManager.instance;
            var playerData = gm == null ? null : gm.playerData;
            if (
                playerData == null
                || string.IsNullOrEmpty(playerData.respawnScene)
                || string.IsNullOrEmpty(playerData.respawnMarkerName)
            )
            {
                _lastSeen = string.Empty;
                return;
            }

            // Same scene|marker form as BenchEntry.Key. For example, Town and RestBench give
            // Town|RestBench.
            var seenKey = playerData.respawnScene + "|" + playerData.respawnMarkerName;
            if (string.Equals(seenKey, _lastSeen, StringComparison.Ordinal))
            {
                return;
            }
            _lastSeen = seenKey;

            var probe = new BenchEntry
            {
                Scene = playerData.respawnScene,
                Marker = playerData.respawnMarkerName,
            };
            var match = FixedBenchTable.Instance.FindFixedEntry(probe);
            if (match == null || !FixedBenchTable.Instance.IsWarpAllowed(match))
            {
                BenchScanPlugin.Log?.LogInfo(
                    $"PlayerData respawn is not a fixed bench: type={playerData.respawnType}, scene={playerData.respawnScene}, marker={playerData.respawnMarkerName}."
                );
                return;
            }

            // Copied so the flags set below do not change the table's own entry.
            var entry = match.Copy();
            entry.CatalogOnly = false;
            entry.Discovered = true;
            // Round-trip ISO 8601 text. Add replaces a differing stored timestamp, so each
            // rediscovery restamps the row.
            entry.DiscoveredUtc = DateTime.UtcNow.ToString("o");

            if (BenchIndex.Instance.Add(entry))
            {
                BenchIndex.Instance.Save();
                BenchScanPlugin.Log?.LogInfo(
                    $"Discovered fixed bench from PlayerData: {match.DisplayName} ({match.Scene}/{match.Marker})."
                );
            }
        }
    }
}
