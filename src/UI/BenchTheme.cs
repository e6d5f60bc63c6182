/*
 * The drawer's colour themes. BenchScanSettings.ColorTheme names the current one; NextId cycles
 * through them. ApplyTo gives every graphic under a root a BenchThemeTint that remembers the colour
 * it was built with and repaints it through Map, so a theme change reaches widgets made earlier.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BenchScan.UI
{
    internal static class BenchTheme
    {
        private static readonly BenchThemePalette[] Palettes =
        {
            Build("aurum", new Color(0.06f, 0.05f, 0.04f), new Color(0.20f, 0.16f, 0.11f), new Color(0.05f, 0.04f, 0.03f), 0.55f,
                new Color(0.95f, 0.91f, 0.82f), new Color(0.86f, 0.68f, 0.38f)),
            Build("jade", new Color(0.03f, 0.07f, 0.06f), new Color(0.10f, 0.20f, 0.17f), new Color(0.02f, 0.05f, 0.04f), 0.50f,
                new Color(0.86f, 0.95f, 0.90f), new Color(0.45f, 0.82f, 0.66f)),
            Build("paper", new Color(0.93f, 0.90f, 0.83f), new Color(0.98f, 0.96f, 0.90f), new Color(0.86f, 0.82f, 0.72f), 0.85f,
                new Color(0.12f, 0.10f, 0.08f), new Color(0.55f, 0.33f, 0.12f)),
        };

        private static readonly Dictionary<string, Texture2D> PaperTextures = new Dictionary<string, Texture2D>();

        /// <summary>The palette named in the settings, or the first one for an unknown id.</summary>
        public static BenchThemePalette Current
        {
            get
            {
                foreach (var palette in Palettes)
                {
                    if (palette.Id == BenchScanSettings.ColorTheme) return palette;
                }
                return Palettes[0];
            }
        }

        public static bool IsLight => Luminance(Current.Panel) > 0.5f;

        public static string NextId()
        {
            var current = Current;
            var index = System.Array.IndexOf(Palettes, current);
            return Palettes[(index + 1) % Palettes.Length].Id;
        }

        public static Color WithAlpha(Color color, float alpha) => new Color(color.r, color.g, color.b, alpha);

        /// <summary>
        /// Maps a colour built for the first theme into the current one: the first theme keeps it,
        /// the others place its brightness between their panel and text colours, keeping alpha.
        /// </summary>
        public static Color Map(Color color)
        {
            var theme = Current;
            if (theme == Palettes[0]) return color;
            return WithAlpha(Color.Lerp(theme.Panel, theme.Text, Luminance(color)), color.a);
        }

        /// <summary>A vertical gradient from the theme's paper top to its paper bottom, made once per theme.</summary>
        public static Texture2D GetPaperTexture()
        {
            var theme = Current;
            if (PaperTextures.TryGetValue(theme.Id, out var cached) && cached != null) return cached;
            const int height = 64;
            var texture = new Texture2D(1, height, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < height; y++)
            {
                texture.SetPixel(0, y, Color.Lerp(theme.PaperBottom, theme.PaperTop, y / (float)(height - 1)));
            }
            texture.Apply();
            PaperTextures[theme.Id] = texture;
            return texture;
        }

        public static void ApplyTo(Transform root)
        {
            if (root == null) return;
            foreach (var graphic in root.GetComponentsInChildren<Graphic>(true))
            {
                var tint = graphic.GetComponent<BenchThemeTint>();
                if (tint == null)
                {
                    tint = graphic.gameObject.AddComponent<BenchThemeTint>();
                    tint.OriginalColor = graphic.color;
                }
                tint.Apply();
            }
        }

        private static float Luminance(Color c) => 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;

        private static BenchThemePalette Build(string id, Color panel, Color paperTop, Color paperBottom, float paperOpacity, Color text, Color accent)
        {
            return new BenchThemePalette
            {
                Id = id,
                Panel = WithAlpha(panel, 0.985f),
                PanelSoft = Color.Lerp(panel, text, 0.08f),
                PaperTop = paperTop,
                PaperBottom = paperBottom,
                PaperOpacity = paperOpacity,
                Edge = WithAlpha(accent, 0.35f),
                EdgeStrong = WithAlpha(accent, 0.75f),
                Ornament = WithAlpha(accent, 0.85f),
                Title = text,
                Text = text,
                TextSoft = Color.Lerp(text, panel, 0.25f),
                Muted = Color.Lerp(text, panel, 0.5f),
                Accent = accent,
                AccentSoft = WithAlpha(accent, 0.5f),
                Line = WithAlpha(accent, 0.3f),
                LineSoft = WithAlpha(accent, 0.15f),
                Hover = Color.Lerp(accent, text, 0.3f),
                Outline = accent,
                ButtonHover = Color.Lerp(accent, text, 0.4f),
                ButtonSelected = accent,
                Disabled = Color.Lerp(panel, text, 0.3f),
                DisabledText = Color.Lerp(text, panel, 0.45f),
                Scrollbar = WithAlpha(accent, 0.45f),
                ConsoleBg = WithAlpha(panel, 0.92f),
                ConsoleText = text,
                SwatchTop = paperTop,
                SwatchBottom = accent,
                SwatchBorder = text,
            };
        }
    }

    /// <summary>Remembers a graphic's unthemed colour and repaints it for the current theme.</summary>
    internal sealed class BenchThemeTint : MonoBehaviour
    {
        public Color OriginalColor;

        public void Apply()
        {
            var graphic = GetComponent<Graphic>();
            if (graphic != null) graphic.color = BenchTheme.Map(OriginalColor);
        }
    }
}
