/*
 * Photographs one resting bench in the active scene into a transparent square PNG, plus a JSON
 * record of its local center, pixel density and sorting. Later it attaches that picture as a
 * sprite to copied benches. TryCapture picks the bench and hands it to Capture, which renders it
 * alone with a temporary orthographic camera and writes both files to the paths that ImagePath and
 * MetaPath resolve. EnsureLoaded reads those files back once into the static texture, sprite and
 * metadata cache that ApplyTo and Matches share, and ResetCache clears that cache. When both
 * locked files are found, they replace the runtime files for reading and TryCapture refuses to
 * capture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BenchScan.Placement
{
    public static class BenchSnapshot
    {
        /// <summary>
        /// The only layer the camera's culling mask in Capture enables; the bench's renderers are
        /// moved to it for the shot.
        /// </summary>
        private const int SnapshotLayer = 31;
        /// <summary>
        /// Width and height in pixels of the render target and readback texture, and the numerator
        /// of the stored pixels-per-unit.
        /// </summary>
        private const int SnapshotSize = 1024;

        /// <summary>
        /// Cache filled by EnsureLoaded and read by ApplyTo; Matches may fill only the metadata.
        /// While the sprite is non-null, EnsureLoaded skips disk entirely, so ResetCache is needed
        /// to pick up newly written files.
        /// </summary>
        private static Texture2D _texture;
        private static Sprite _sprite;
        private static BenchSnapshotMeta _meta;

        public const string LockedImageName = "bench_template_locked.png";
        public const string LockedMetaName = "bench_template_locked.json";

        public static string PluginTemplateDirectory
        {
            get { return Path.Combine(BepInEx.Paths.PluginPath, "BenchScan"); }
        }

        public static string ConfigTemplateDirectory
        {
            get { return BenchScan.Data.FixedBenchTable.ConfigDirectory; }
        }

        /// <summary>
        /// Runtime capture/read directory. Only valid template data counts,
        /// so location migration falls back naturally instead of losing the sprite.
        /// </summary>
        public static string TemplateDirectory
        {
            get
            {
                // The plugin folder is checked first, so when both folders hold a complete pair,
                // the plugin folder wins; with no complete pair anywhere, new captures go to the
                // plugin folder.
                string[] directories = { PluginTemplateDirectory, ConfigTemplateDirectory };
                for (int i = 0; i < directories.Length; i++)
                {
                    string image = Path.Combine(directories[i], "bench_template.png");
                    string meta = Path.Combine(directories[i], "bench_template.json");
                    if (File.Exists(image) && File.Exists(meta))
                        return directories[i];
                }
                return PluginTemplateDirectory;
            }
        }

        /// <summary>
        /// Returns the first existing file of that name, plugin folder before config folder, or an
        /// empty string when neither has it.
        /// </summary>
        private static string FindLocked(string name)
        {
            string[] directories = { PluginTemplateDirectory, ConfigTemplateDirectory };
            for (int i = 0; i < directories.Length; i++)
            {
                string candidate = Path.Combine(directories[i], name);
                if (File.Exists(candidate)) return candidate;
            }
            return string.Empty;
        }

        public static string LockedImagePath
        {
            get { return FindLocked(LockedImageName); }
        }

        public static string LockedMetaPath
        {
            get { return FindLocked(LockedMetaName); }
        }

        public static bool IsLocked
        {
            get
            {
                // Both files must be found, but they may come from different folders; a lone
                // locked image or lone JSON is ignored and runtime files are used instead.
                return !string.IsNullOrEmpty(LockedImagePath)
                    && !string.IsNullOrEmpty(LockedMetaPath);
            }
        }

        /// <summary>When a locked asset exists, it outranks the dynamic snapshot.</summary>
        public static string ImagePath
        {
            get
            {
                return IsLocked
                    ? LockedImagePath
                    : Path.Combine(TemplateDirectory, "bench_template.png");
            }
        }

        public static string MetaPath
        {
            get
            {
                return IsLocked
                    ? LockedMetaPath
                    : Path.Combine(TemplateDirectory, "bench_template.json");
            }
        }

        public static bool Exists
        {
            // With a lock in place this always holds, because the locked paths were only returned
            // after File.Exists checks.
            get { return File.Exists(ImagePath) && File.Exists(MetaPath); }
        }

        public static bool TryCapture(string preferredScene, string preferredMarker, bool overwrite = false)
        {
            // Fixed art is a build asset. Never overwrite it with whichever fixed
            // bench a save happens to render first.
            if (IsLocked)
            {
                if (BenchScanPlugin.Log != null)
                    BenchScanPlugin.Log.LogInfo("Bench visual is hard-locked to " + LockedImageName + "; runtime capture skipped.");
                return false;
            }

            // A complete existing pair counts as success without rendering anything; pass
            // overwrite to replace it.
            if (Exists && !overwrite) return true;

            Scene active = SceneManager.GetActiveScene();
            if (!active.IsValid()) return false;
            // An empty preferredScene accepts whatever scene is active; otherwise a mismatch
            // aborts without searching.
            if (!string.IsNullOrEmpty(preferredScene)
                && !string.Equals(active.name, preferredScene, StringComparison.Ordinal))
                return false;

            RestBench target = null;
            int best = int.MinValue;
            // FindObjectsOfTypeAll also returns inactive objects, which is why Capture may have to
            // activate the chosen bench temporarily.
            RestBench[] benches = Resources.FindObjectsOfTypeAll<RestBench>();
            for (int i = 0; i < benches.Length; i++)
            {
                RestBench bench = benches[i];
                if (bench == null || bench.gameObject == null) continue;

                GameObject go = bench.gameObject;
                // Objects whose names start with the plugin prefix are excluded from being
                // photographed.
                if (go.name != null && go.name.StartsWith("BenchScan", StringComparison.Ordinal)) continue;
                if (go.scene != active) continue;
                if (!HasDrawableRenderer(go)) continue;

                RespawnMarker marker = go.GetComponentInChildren<RespawnMarker>(true);
                // Only benches that carry a RespawnMarker somewhere below them, including inactive
                // children, are candidates.
                if (marker == null) continue;

                string markerName = marker.gameObject.name;
                // Scoring example: a bench whose marker child is named preferredMarker scores 100,
                // one whose own name matches scores 50, and one matching both scores 150. Since
                // best starts at int.MinValue, the first eligible bench is kept even at score 0,
                // and later ties never replace it.
                int score = 0;
                if (string.Equals(markerName, preferredMarker, StringComparison.Ordinal)) score += 100;
                if (string.Equals(go.name, preferredMarker, StringComparison.Ordinal)) score += 50;
                if (score > best)
                {
                    best = score;
                    target = bench;
                }
            }

            if (target == null) return false;
            return Capture(target);
        }

        private static bool Capture(RestBench bench)
        {
            GameObject go = bench.gameObject;
            bool activeBefore = go.activeSelf;
            List<Renderer> renderers = new List<Renderer>();
            List<bool> enabledBefore = new List<bool>();
            List<int> layersBefore = new List<int>();
            GameObject cameraGo = null;
            RenderTexture rt = null;
            Texture2D snapshot = null;

            try
            {
                // Renderers on an inactive object report no usable bounds, so the bench is
                // switched on and switched back off in the finally block.
                if (!activeBefore) go.SetActive(true);

                Renderer[] all = go.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    Renderer r = all[i];
                    if (r == null || !IsDrawable(r)) continue;
                    renderers.Add(r);
                    // Enabled state and layer are recorded in the same index order as renderers,
                    // so the finally block can restore each one even when capture fails halfway.
                    enabledBefore.Add(r.enabled);
                    layersBefore.Add(r.gameObject.layer);
                    r.enabled = true;
                    r.gameObject.layer = SnapshotLayer;
                }

                if (renderers.Count == 0) return false;

                Bounds bounds = renderers[0].bounds;
                for (int i = 1; i < renderers.Count; i++) bounds.Encapsulate(renderers[i].bounds);
                Vector3 size = bounds.size;
                // The camera is square, so the larger of width and height decides the framing.
                // Bounds under 0.01 units are treated as nothing to draw.
                float unitExtent = Mathf.Max(Mathf.Abs(size.x), Mathf.Abs(size.y));
                if (unitExtent <= 0.01f) return false;

                // Half the extent plus 8% margin. Example: a bench 2 units wide and 1.2 high gives
                // extent 2, orthographic size 1.08, and a view of 2.16 by 2.16 units.
                float orthographicSize = unitExtent * 0.5f * 1.08f;

                cameraGo = new GameObject("BenchScan Snapshot Camera");
                Camera camera = cameraGo.AddComponent<Camera>();
                // Disabled so the camera draws only on the explicit Render call below and never
                // during normal frames.
                camera.enabled = false;
                camera.orthographic = true;
                camera.orthographicSize = orthographicSize;
                camera.aspect = 1f;
                camera.clearFlags = CameraClearFlags.SolidColor;
                // Transparent clear color, so only the bench's pixels are opaque in the PNG.
                camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
                camera.cullingMask = 1 << SnapshotLayer; // isolate the snapshot layer
                camera.nearClipPlane = 0.01f;
                camera.farClipPlane = 100f;
                camera.allowHDR = false;
                camera.allowMSAA = false;
                // Ten units in front of the bounds center along negative z, looking along positive
                // z by default. This sits well inside the 0.01 to 100 clip range.
                cameraGo.transform.position = new Vector3(
                    bounds.center.x,
                    bounds.center.y,
                    bounds.center.z - 10f);

                rt = new RenderTexture(SnapshotSize, SnapshotSize, 24, RenderTextureFormat.ARGB32);
                rt.Create();
                camera.targetTexture = rt;
                camera.Render();

                // ReadPixels copies from whatever RenderTexture is active, so the target is
                // swapped in and the previous one put back afterwards.
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                snapshot = new Texture2D(SnapshotSize, SnapshotSize, TextureFormat.RGBA32, false);
                snapshot.ReadPixels(new Rect(0, 0, SnapshotSize, SnapshotSize), 0, 0);
                snapshot.Apply();
                RenderTexture.active = prev;

                byte[] png = snapshot.EncodeToPNG();
                if (png == null || png.Length == 0) return false;

                // Written through ImagePath and MetaPath, which resolve to TemplateDirectory here
                // because TryCapture returned earlier when a lock exists.
                Directory.CreateDirectory(Path.GetDirectoryName(ImagePath));
                File.WriteAllBytes(ImagePath, png);

                RespawnMarker marker = go.GetComponentInChildren<RespawnMarker>(true);
                Tuple<string, int> sorting = GetMaxSorting(renderers);
                BenchSnapshotMeta meta = new BenchSnapshotMeta
                {
                    Scene = go.scene.name,
                    Marker = marker == null ? "RestBench" : marker.gameObject.name,
                    LocalCenterX = go.transform.InverseTransformPoint(bounds.center).x,
                    LocalCenterY = go.transform.InverseTransformPoint(bounds.center).y,
                    PixelsPerUnit = SnapshotSize / (orthographicSize * 2f),
                    SortingLayerName = sorting.Item1,
                    SortingOrder = sorting.Item2 + 1
                };
                File.WriteAllText(MetaPath, JsonConvert.SerializeObject(meta, Formatting.Indented));

                if (BenchScanPlugin.Log != null)
                    BenchScanPlugin.Log.LogInfo("Captured bench snapshot from " + meta.Scene + "/" + go.name + " marker=" + meta.Marker + ", "
                        + string.Format("size={0:F2}x{1:F2}, ppu={2:F1}, png={3} bytes.",
                              size.x, size.y, meta.PixelsPerUnit, png.Length));
                return true;
            }
            catch (Exception ex)
            {
                if (BenchScanPlugin.Log != null)
                    BenchScanPlugin.Log.LogWarning(string.Format("Bench snapshot capture failed: {0}", ex));
                return false;
            }
            finally
            {
                // Runs on every exit, including the early false returns, so the scene is left as
                // it was found.
                for (int i = 0; i < renderers.Count; i++)
                {
                    if (renderers[i] != null)
                    {
                        renderers[i].enabled = enabledBefore[i];
                        renderers[i].gameObject.layer = layersBefore[i];
                    }
                }
                if (cameraGo != null) UnityEngine.Object.Destroy(cameraGo);
                if (rt != null)
                {
                    rt.Release();
                    UnityEngine.Object.Destroy(rt);
                }
                if (snapshot != null) UnityEngine.Object.Destroy(snapshot);
                if (go != null && !activeBefore) go.SetActive(false);
            }
        }

        /// <summary>
        /// Returns false without touching the clone when no snapshot can be loaded; otherwise it
        /// hides every existing renderer under the clone and adds one sprite child in their place.
        /// </summary>
        public static bool ApplyTo(GameObject clone)
        {
            if (clone == null || !EnsureLoaded()) return false;

            Transform existing = clone.transform.Find("BenchScan Snapshot Visual");
            // Removes the visual from an earlier call so repeated application does not stack
            // sprites.
            if (existing != null) UnityEngine.Object.Destroy(existing.gameObject);

            Renderer[] childRenderers = clone.GetComponentsInChildren<Renderer>(true);
            // The search includes inactive children, so every existing renderer is disabled, not
            // just the active ones.
            for (int i = 0; i < childRenderers.Length; i++)
                if (childRenderers[i] != null) childRenderers[i].enabled = false;

            GameObject go = new GameObject("BenchScan Snapshot Visual");
            go.transform.SetParent(clone.transform, false);
            // EnsureLoaded creates the sprite with a centered pivot, so placing this child at the
            // recorded local center lines the picture up with where the original bench's bounds
            // were.
            go.transform.localPosition = new Vector3(_meta.LocalCenterX, _meta.LocalCenterY, 0f);
            go.transform.localRotation = Quaternion.identity;
            // The picture was taken in world units and already holds the bench's scale, so the
            // clone's own scale is undone here rather than applied a second time.
            Vector3 cloneScale = clone.transform.lossyScale;
            go.transform.localScale = new Vector3(1f / cloneScale.x, 1f / cloneScale.y, 1f);

            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = _sprite;
            sr.color = Color.white;
            if (!string.IsNullOrEmpty(_meta.SortingLayerName)) sr.sortingLayerName = _meta.SortingLayerName;
            sr.sortingOrder = _meta.SortingOrder;
            return true;
        }

        /// <summary>
        /// Destroys the cached Unity objects and clears the metadata, so the next EnsureLoaded or
        /// Matches call reads from disk again.
        /// </summary>
        public static void ResetCache()
        {
            if (_sprite != null) UnityEngine.Object.Destroy(_sprite);
            if (_texture != null) UnityEngine.Object.Destroy(_texture);
            _sprite = null;
            _texture = null;
            _meta = null;
        }

        /// <summary>
        /// Compares the saved scene and marker with ordinal, case-sensitive matching. Any read or
        /// parse failure, or missing files, gives false instead of an exception.
        /// </summary>
        public static bool Matches(string scene, string marker)
        {
            if (!Exists) return false;
            try
            {
                BenchSnapshotMeta meta = _meta;
                if (meta == null)
                {
                    // Fills only the metadata cache here; the sprite is still loaded later by
                    // EnsureLoaded.
                    meta = JsonConvert.DeserializeObject<BenchSnapshotMeta>(File.ReadAllText(MetaPath));
                    _meta = meta;
                }
                return meta != null
                    && string.Equals(meta.Scene, scene, StringComparison.Ordinal)
                    && string.Equals(meta.Marker, marker, StringComparison.Ordinal);
            }
            catch { return false; }
        }

        public static bool EnsureLoaded()
        {
            if (_sprite != null) return true;
            if (!Exists) return false;
            try
            {
                _meta = JsonConvert.DeserializeObject<BenchSnapshotMeta>(File.ReadAllText(MetaPath));
                // A pixels-per-unit value at or below 0.01 is rejected, since it would make a
                // sprite of absurd world size.
                if (_meta == null || _meta.PixelsPerUnit <= 0.01f) return false;
                byte[] bytes = File.ReadAllBytes(ImagePath);
                // The 2 by 2 size is only a placeholder; LoadImage resizes the texture to the
                // PNG's dimensions.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                tex.LoadImage(bytes);
                // Clamp keeps edge pixels from wrapping onto the opposite side when the sprite is
                // filtered.
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;

                _texture = tex;
                _sprite = Sprite.Create(
                    tex,
                    new Rect(0f, 0f, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f),
                    _meta.PixelsPerUnit);
                _sprite.name = "BenchScan Snapshot Sprite";
                if (BenchScanPlugin.Log != null)
                    BenchScanPlugin.Log.LogInfo(string.Format(
                        "Loaded bench snapshot from {0}/{1}, texture={2}x{3}.",
                        _meta.Scene, _meta.Marker, tex.width, tex.height));
                return true;
            }
            catch (Exception ex)
            {
                if (BenchScanPlugin.Log != null)
                    BenchScanPlugin.Log.LogWarning("Bench snapshot load failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Used by TryCapture to skip benches that Capture would reject for having no drawable
        /// renderers.
        /// </summary>
        private static bool HasDrawableRenderer(GameObject root)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
                if (renderers[i] != null && IsDrawable(renderers[i])) return true;
            return false;
        }

        private static bool IsDrawable(Renderer renderer)
        {
            // Only sprite, mesh and skinned mesh renderers count, so particle, line and trail
            // renderers do not affect bounds or sorting.
            return renderer is SpriteRenderer || renderer is MeshRenderer || renderer is SkinnedMeshRenderer;
        }

        private static void SetLayerRecursively(GameObject obj, int layer)
        {
            obj.layer = layer;
            // Every descendant is moved too, not only the renderer's object.
            foreach (Transform child in obj.transform) SetLayerRecursively(child.gameObject, layer);
        }

        /// <summary>
        /// Returns the sorting layer name and order of the renderer with the highest sortingOrder;
        /// on ties the earlier renderer is kept. For an empty list the result is Default and 0.
        /// </summary>
        private static Tuple<string, int> GetMaxSorting(List<Renderer> renderers)
        {
            string layerName = "Default";
            int order = int.MinValue;
            for (int i = 0; i < renderers.Count; i++)
            {
                Renderer r = renderers[i];
                if (r == null || r.sortingOrder <= order) continue;
                order = r.sortingOrder;
                layerName = r.sortingLayerName;
            }
            if (order == int.MinValue) order = 0;
            return Tuple.Create(layerName, order);
        }
    }

    /// <summary>
    /// Written and read as JSON by Newtonsoft using these public fields; field names become the
    /// JSON keys, so renaming them breaks existing template files.
    /// </summary>
    [Serializable]
    public class BenchSnapshotMeta
    {
        public string Scene;
        public string Marker;
        public float LocalCenterX;
        public float LocalCenterY;
        public float PixelsPerUnit;
        public string SortingLayerName;
        public int SortingOrder;
    }
}
