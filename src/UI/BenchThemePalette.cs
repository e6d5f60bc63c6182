/*
 * Declares the named set of colours that themes the picker. Id identifies the theme;
 * BenchRowHover, for example, checks it for "aurum". PaperOpacity is the only other field that is
 * not a colour.
 */
using BenchScan.Data;
using BepInEx.Configuration;
using UnityEngine;

namespace BenchScan.UI
{
    public sealed class BenchThemePalette
    {
        public string Id;
        public Color Panel, PanelSoft, PaperTop, PaperBottom;
        public float PaperOpacity;
        public Color Edge, EdgeStrong, Ornament, Title, Text, TextSoft, Muted;
        public Color Accent, AccentSoft, Line, LineSoft, Hover, Outline;
        public Color ButtonHover, ButtonSelected, Disabled, DisabledText, Scrollbar;
        public Color ConsoleBg, ConsoleText, SwatchTop, SwatchBottom, SwatchBorder;
    }
}
