/*
 * The drawer's texts in Chinese and English. The language follows BenchScanSettings.Language, so a
 * toggle shows on the next read of any member.
 */
namespace BenchScan
{
    /// <summary>
    /// Nothing here is cached: each read, the font lists included, builds its result anew.
    /// </summary>
    internal static class L
    {
        /// <summary>
        /// Only the exact, case-sensitive value "en" selects English; "zh", "EN", an empty string
        /// or null all give Chinese.
        /// </summary>
        public static bool Zh => BenchScanSettings.Language != "en";

        /// <summary>
        /// Both texts are built by the caller before the choice, so an interpolated pair such as
        /// PageIndicator formats both languages on every call.
        /// </summary>
        public static string T(string zh, string en) => Zh ? zh : en;

        public static string Title => T("长椅目录", "Bench Directory");
        public static string MinimalTitle => T("长椅", "Benches");
        public static string Subtitle => T("选择一张长椅，传送过去休息", "Pick a bench to travel there and rest");
        public static string Hint => T("点击长椅传送 · Esc 关闭", "Click a bench to warp · Esc to close");
        public static string PauseClosed => T("长椅目录", "Bench directory");
        public static string PauseOpen => T("关闭长椅目录", "Close bench directory");
        public static string Close => T("关闭", "Close");
        /// <summary>
        /// Labels the button with the language a toggle would switch to: in Chinese mode it reads
        /// English, in English mode 中文.
        /// </summary>
        public static string LanguageButton => T("English", "中文");
        public static string MinimalButton => T("精简", "Minimal");
        public static string FullButton => T("完整", "Full");
        public static string FlatStyle => T("平铺", "Flat");
        public static string SidebarStyle => T("侧栏", "Sidebar");
        public static string ListLayout => T("列表", "List");
        public static string GridLayout => T("网格", "Grid");
        public static string ColumnsLayout => T("分栏", "Columns");
        public static string PrevPage => T("上一页", "Prev");
        public static string NextPage => T("下一页", "Next");
        public static string ShowAll => T("显示全部", "Show all");
        public static string HideUndiscovered => T("隐藏未发现", "Hide undiscovered");
        public static string PreviewOn => T("预览：开", "Preview: on");
        public static string PreviewOff => T("预览：关", "Preview: off");
        public static string PreviewHint => T("把以此长椅命名的 PNG 放进 previews 文件夹即可预览", "Put a PNG named after this bench in the previews folder");
        public static string ConsoleShow => T("控制台", "Console");
        public static string ConsoleHide => T("隐藏控制台", "Hide console");
        public static string Gather => T("收灯", "Gather");
        public static string Bind => T("点灯", "Bind");
        public static string Warp => T("传送", "Warp");
        public static string WarpFailed => T("传送失败", "Warp failed");
        public static string TempWarp => T("临时长椅", "Temp bench");
        public static string Place => T("放置长椅", "Place bench");
        public static string Placed => T("已放置长椅", "Bench placed");
        public static string Recall => T("收回长椅", "Recall bench");
        public static string Recalled => T("已收回长椅", "Bench recalled");
        public static string PlacedBenchName => T("放置的长椅", "Placed bench");
        public static string NoPlacedBench => T("还没有放置的长椅", "No bench placed yet");
        public static string NoTemplate => T("没有可复制的长椅", "No bench to copy from");
        public static string PlaceNotReady => T("现在无法放置长椅", "Cannot place a bench right now");
        public static string PlaceService => T("放置服务未就绪", "Placement is not available");
        public static string PersistFailed => T("保存失败", "Could not save");
        public static string UnknownScene => T("未知场景", "Unknown scene");
        public static string UnknownArea => T("未知区域", "Unknown area");
        public static string CurrentBench => T("当前长椅", "Current bench");
        public static string CurrentTag => T("当前", "Current");
        public static string FixedBench => T("固定长椅", "Fixed bench");
        public static string FixedBenchUndiscovered => T("固定长椅 · 未发现", "Fixed bench · undiscovered");
        public static string UndiscoveredOnly => T("未发现", "Undiscovered");
        public static string EmptyNone => T("没有可显示的长椅。", "No benches to show.");
        public static string EmptyNoDiscovered => T("还没有发现长椅。在长椅休息后它会出现在这里。", "No bench discovered yet. Rest at a bench and it appears here.");
        public static string CountZero => T("0 张长椅", "0 benches");
        public static string StatusAuto => T("休息过的长椅会自动记录", "Benches you rest at are recorded");
        public static string GridModeStatus => T("网格视图", "Grid view");
        public static string ColumnsStatus => T("分栏视图 · 翻页浏览", "Columns view · turn pages to browse");

        /// <summary>
        /// Prints the numbers as given, with no bounds check: PageIndicator(2, 5) gives "Page 2/5"
        /// or "第 2/5 页".
        /// </summary>
        public static string PageIndicator(int page, int count) => T($"第 {page}/{count} 页", $"Page {page}/{count}");
        /// <summary>
        /// Only "jade" and "paper" have names of their own; any other id, "aurum" or an unknown one
        /// alike, is named Aurum. ThemeName("paper", false) gives "Paper (dim)" in English and
        /// "素纸·暗" in Chinese.
        /// </summary>
        public static string ThemeName(string id, bool lightsOn) =>
            T((id == "jade" ? "青玉" : id == "paper" ? "素纸" : "金辉") + (lightsOn ? "·亮" : "·暗"),
                (id == "jade" ? "Jade" : id == "paper" ? "Paper" : "Aurum") + (lightsOn ? " (lit)" : " (dim)"));
        /// <summary>
        /// Takes the lit state from BenchScanSettings.LightsOn rather than a parameter, so
        /// ThemeStatus("jade") with lights on reads "Theme: Jade (lit)".
        /// </summary>
        public static string ThemeStatus(string id) => T("配色：", "Theme: ") + ThemeName(id, BenchScanSettings.LightsOn);
        /// <summary>
        /// Discovered comes first: CountDiscovered(7, 40) gives "7/40 discovered".
        /// </summary>
        public static string CountDiscovered(int discovered, int total) => T($"已发现 {discovered}/{total}", $"{discovered}/{total} discovered");
        /// <summary>
        /// Arguments run shown, total, areas: CountAll(12, 40, 3) gives "12/40 benches · 3 areas".
        /// </summary>
        public static string CountAll(int shown, int total, int areas) => T($"{shown}/{total} 张长椅 · {areas} 个区域", $"{shown}/{total} benches · {areas} areas");
        /// <summary>
        /// StatusSpoiler and StatusShowAll take the same two counts in the same order but lead with
        /// different numbers: (7, 40) gives "Showing the 7 discovered of 40" and "Showing all 40, 7
        /// discovered".
        /// </summary>
        public static string StatusSpoiler(int discovered, int total) => T($"只显示已发现的 {discovered} 张（共 {total} 张）", $"Showing the {discovered} discovered of {total}");
        public static string StatusShowAll(int discovered, int total) => T($"显示全部 {total} 张，已发现 {discovered} 张", $"Showing all {total}, {discovered} discovered");

        /// <summary>No bench or area names are translated yet, so both return their input.</summary>
        public static string Bench(string name) => name;
        public static string Area(string area) => area;

        /// <summary>
        /// Each list is in order of preference and ends in Arial; the Chinese ones lead with faces
        /// that carry CJK glyphs, the English one with serif faces.
        /// </summary>
        public static string[] FullFontFamilies => Zh
            ? new[] { "Microsoft YaHei UI", "Microsoft YaHei", "SimHei", "Noto Sans CJK SC", "Arial" }
            : new[] { "Georgia", "Times New Roman", "Arial" };
        /// <summary>
        /// The flat lists are shorter; the English one uses Segoe UI where the full list starts
        /// with Georgia.
        /// </summary>
        public static string[] FlatFontFamilies => Zh
            ? new[] { "Microsoft YaHei UI", "SimHei", "Noto Sans CJK SC", "Arial" }
            : new[] { "Segoe UI", "Arial" };
    }
}
