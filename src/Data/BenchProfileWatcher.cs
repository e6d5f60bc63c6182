/*
 * Every half second of unscaled time, has BenchIndex re-check the active save slot, which performs
 * any profile switch. It then logs the active key and entry count each time the key changes,
 * showing (none) when no save is active.
 */
using System;
using UnityEngine;

namespace BenchScan.Data
{
    internal sealed class BenchProfileWatcher : MonoBehaviour
    {
        private float _nextCheck;
        private string _lastKey = string.Empty;

        private void Update()
        {
            if (Time.unscaledTime < _nextCheck)
            {
                return;
            }
            _nextCheck = Time.unscaledTime + 0.5f;

            var index = BenchIndex.Instance;
            index.EnsureActiveProfile();
            var key = index.ActiveProfileKey ?? string.Empty;
            if (string.Equals(_lastKey, key, StringComparison.Ordinal))
            {
                return;
            }

            _lastKey = key;
            BenchScanPlugin.Log?.LogInfo(
                $"Bench memory active profile: {(string.IsNullOrEmpty(key) ? "(none)" : key)}, entries={index.Count}."
            );
        }
    }
}
