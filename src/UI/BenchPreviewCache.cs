/*
 * Loads bench preview images from PNG files and caches them in memory per bench key. PathFor turns
 * the key into a file name and looks in the plugin folder, then the config folder, and otherwise
 * returns a plugin-folder path. GetTexture checks the texture dictionary first, then the missing
 * dictionary, then reads and decodes the file. It records each absent or broken file as missing,
 * so later calls skip the disk. Awake publishes the component as a static instance that survives
 * scene loads.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BenchScan.Data;
using UnityEngine;

namespace BenchScan.UI
{
    /// <summary>
    /// Screenshot previews for bench picker rows.
    ///
    /// Previews are loaded from PNG files in the plugin or config preview
    /// folder, one per bench. This cache does NOT take screenshots itself:
    /// RequestCapture does nothing.
    /// </summary>
    public class BenchPreviewCache : MonoBehaviour
    {
        private const bool EnableRuntimeCapture = false;
        private static BenchPreviewCache _instance;
        public static BenchPreviewCache Instance => _instance;

        /// <summary>
        /// Decoded textures keyed by BenchEntry.Key; nothing in the shown code removes or destroys
        /// them.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Keys whose file was absent or failed to decode; a true value makes GetTexture return
        /// null without touching the disk until the key is removed from this dictionary.
        /// </summary>
        private readonly Dictionary<string, bool> _missing = new Dictionary<string, bool>();

        public static string PluginPreviewDirectory
            => Path.Combine(BepInEx.Paths.PluginPath, "BenchScan", "previews");

        public static string ConfigPreviewDirectory
            => Path.Combine(FixedBenchTable.ConfigDirectory, "previews");

        /// <summary>
        /// The plugin folder is yielded first, so when both folders hold the same file name,
        /// PathFor picks the plugin copy.
        /// </summary>
        public static IEnumerable<string> PreviewDirectories
        {
            get
            {
                yield return PluginPreviewDirectory;
                yield return ConfigPreviewDirectory;
            }
        }

        /// <summary>
        /// Always the plugin folder, even when PathFor would find the file in the config folder.
        /// </summary>
        public static string PreviewDirectory => PluginPreviewDirectory;

        /// <summary>
        /// Example: key "A B" becomes "A_B.png", and the first folder that has that file wins; if
        /// neither has it, the plugin-folder path is still returned, so callers must check that the
        /// file exists. A null entry yields an empty string.
        /// </summary>
        public static string PathFor(BenchEntry entry)
        {
            if (entry == null) return string.Empty;
            string fileName = Sanitize(entry.Key) + ".png";
            foreach (var directory in PreviewDirectories)
            {
                var path = Path.Combine(directory, fileName);
                if (File.Exists(path)) return path;
            }
            return Path.Combine(PluginPreviewDirectory, fileName);
        }

        private void Awake()
        {
            // A later Awake replaces the published instance with the newer component.
            _instance = this;
            DontDestroyOnLoad(gameObject);
            BenchScanPlugin.Log?.LogInfo(
                $"Preview search paths: plugin={PluginPreviewDirectory}, config={ConfigPreviewDirectory}.");
        }

        private void OnDestroy()
        {
            // The identity check stops an older, replaced instance from clearing the newer one
            // when it is destroyed.
            if (_instance == this) _instance = null;
        }

        public Texture2D GetTexture(BenchEntry entry)
        {
            if (entry == null) return null;
            string key = entry.Key;
            // A texture destroyed elsewhere compares equal to null in Unity, so it falls through
            // and is loaded again.
            if (_textures.TryGetValue(key, out var cached) && cached != null)
                return cached;
            if (_missing.TryGetValue(key, out var known) && known)
                return null;

            string path = PathFor(entry);
            if (!File.Exists(path)) { _missing[key] = true; return null; }
            try
            {
                var bytes = File.ReadAllBytes(path);
                // The 2x2 size is only a placeholder because LoadImage resizes the texture to the
                // PNG's own dimensions; false means no mipmaps are built.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // A failed decode destroys the unused texture so its native memory is released,
                // and the key is marked missing.
                if (!texture.LoadImage(bytes)) { Destroy(texture); _missing[key] = true; return null; }
                // Clamp keeps edge pixels from wrapping to the opposite side when the preview is
                // scaled with bilinear filtering.
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                _textures[key] = texture;
                return texture;
            }
            catch (System.Exception ex)
            {
                BenchScanPlugin.Log?.LogWarning($"Preview load failed for {key}: {ex.Message}");
                // Marking the key missing after an exception keeps the warning from being logged
                // again on every later call.
                _missing[key] = true;
                return null;
            }
        }

        public void RequestCapture(BenchEntry entry)
        {
        }

        private IEnumerator CaptureDelayed(BenchEntry entry)
        {
            // Let Unity redraw the world while paused, then capture the screen.
            yield return new WaitForSecondsRealtime(3f);
            if (GameManager.instance == null || GameManager.instance.playerData == null)
                yield break;

            var path = PathFor(entry);
            var dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            ScreenCapture.CaptureScreenshot(path, 1);
            BenchScanPlugin.Log?.LogInfo($"Preview screenshot requested: {path}");

            // The screenshot is written in a later frame, so the file should exist shortly.
            yield return new WaitForEndOfFrame();
            yield return new WaitForSecondsRealtime(1f);
            if (File.Exists(path))
            {
                _missing.Remove(entry.Key);
                BenchScanPlugin.Log?.LogInfo($"Preview screenshot saved ({new FileInfo(path).Length} bytes).");
            }
        }

        /// <summary>
        /// Each invalid file-name character, plus '|' and space, becomes '_', and a null key
        /// becomes "unknown"; distinct keys such as "a b" and "a_b" therefore share one file.
        /// </summary>
        private static string Sanitize(string key)
        {
            string s = key ?? "unknown";
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            s = s.Replace('|', '_').Replace(' ', '_');
            return s;
        }
    }
}
