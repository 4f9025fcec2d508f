/*
 * Holds the Hub's light or dark choice and paints it into a WPF element's resources. Dark is read
 * once, on first use of the class: a saved theme.txt wins, otherwise the Windows apps-theme
 * registry value decides. Save updates Dark and writes the file but repaints nothing. Apply writes
 * a fixed set of brushes for whichever mode it is given, so switching while running takes both
 * calls.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace ObneMex;

/// <summary>
/// Light and dark. The choice is saved in the Hub's data folder; without a saved choice the Hub
/// follows the Windows setting.
/// </summary>
internal static class HubTheme
{
    /// <summary>
    /// After the initial Read, this changes only through Save.
    /// </summary>
    internal static bool Dark { get; private set; } = Read();

    /// <summary>The saved choice, in the Hub's data folder.</summary>
    private static string FilePath => Path.Combine(HubInfo.DataDir, "theme.txt");

    private static bool Read()
    {
        // The text is trimmed and compared case-sensitively: only "Dark" means dark, while "dark"
        // or "Light" means light. An IOException falls through to the registry.
        try { if (File.Exists(FilePath)) return File.ReadAllText(FilePath).Trim() == "Dark"; }
        catch (IOException) { }
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // AppsUseLightTheme is a DWORD where 0 means dark apps. A missing key or value, a
            // non-integer value or any registry error means light.
            return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Save does not call Apply; the caller repaints separately.
    /// </summary>
    internal static void Save(bool dark)
    {
        // Dark is set first, so it changes even if writing the file fails.
        Dark = dark;
        try
        {
            // Creates the data folder on first save; an existing folder is left as is.
            Directory.CreateDirectory(HubInfo.DataDir);
            File.WriteAllText(FilePath, dark ? "Dark" : "Light");
        }
        catch (IOException) { /* Nothing saved — the theme only switches for this run. */ }
    }

    /// <summary>
    /// Entries in root.Resources are replaced by key, so calling Apply again switches every listed
    /// brush and leaves other keys alone. The dark argument is independent of the Dark property.
    /// </summary>
    internal static void Apply(FrameworkElement root, bool dark)
    {
        // Both tables have the same keys. Many of them, including all the Sidebar, Badge and
        // ActionText brushes, have identical values in both, so only the rest change between
        // modes.
        var colors = dark
            ? new Dictionary<string, string>
            {
                ["PageBrush"] = "#0F1A1B", ["CardBrush"] = "#172628", ["TextBrush"] = "#E7F0EF",
                ["MutedBrush"] = "#97ABAB", ["BorderBrush"] = "#26393B", ["FieldBrush"] = "#1C2E30",
                ["SidebarBrush"] = "#C8D8D8", ["SidebarSurfaceBrush"] = "#0D2B2B",
                ["SidebarBrandBrush"] = "#FFFFFF",
                ["SidebarMutedBrush"] = "#8FAAAA", ["SidebarHoverBrush"] = "#153A3A",
                ["SidebarSelBrush"] = "#1B4646", ["SidebarSelTextBrush"] = "#FFFFFF",
                ["SidebarBarBrush"] = "#F37B44",
                ["BadgeBrush"] = "#172026", ["BadgeTextBrush"] = "#EF956C",
                ["RuleBrush"] = "#2A1D16", ["RuleBorderBrush"] = "#7A3E22",
                ["TealBrush"] = "#3FA39C", ["LabelsBrush"] = "#869596", ["RoseBrush"] = "#F37B44",
                ["DarkBrush"] = "#F37B44", ["AccentBlueBrush"] = "#F37B44",
                ["SoftAccentBrush"] = "#2E1E16", ["ActionTextBrush"] = "#0E1B25",
                ["GapBrush"] = "#1C2E30", ["AccentTextBrush"] = "#F37B44",
                ["GoodBrush"] = "#4FD08A", ["GoodSoftBrush"] = "#13261B",
                ["WarnBrush"] = "#F0B860", ["WarnSoftBrush"] = "#2E2614",
                ["BadBrush"] = "#FF8A80", ["BadSoftBrush"] = "#2E1718",
            }
            : new Dictionary<string, string>
            {
                ["PageBrush"] = "#F0F3F4", ["CardBrush"] = "#FFFFFF", ["TextBrush"] = "#0E1B25",
                ["MutedBrush"] = "#5C6870", ["BorderBrush"] = "#E1E6E9", ["FieldBrush"] = "#EEF2F3",
                ["SidebarBrush"] = "#C8D8D8", ["SidebarSurfaceBrush"] = "#0D2B2B",
                ["SidebarBrandBrush"] = "#FFFFFF",
                ["SidebarMutedBrush"] = "#8FAAAA", ["SidebarHoverBrush"] = "#153A3A",
                ["SidebarSelBrush"] = "#1B4646", ["SidebarSelTextBrush"] = "#FFFFFF",
                ["SidebarBarBrush"] = "#F37B44",
                ["BadgeBrush"] = "#172026", ["BadgeTextBrush"] = "#EF956C",
                ["RuleBrush"] = "#FDF0EA", ["RuleBorderBrush"] = "#F2B59A",
                ["TealBrush"] = "#185959", ["LabelsBrush"] = "#869596", ["RoseBrush"] = "#F37B44",
                ["DarkBrush"] = "#F37B44", ["AccentBlueBrush"] = "#F37B44",
                ["SoftAccentBrush"] = "#FDEDE4", ["ActionTextBrush"] = "#0E1B25",
                ["GapBrush"] = "#E8E8E8", ["AccentTextBrush"] = "#B04F1D",
                ["GoodBrush"] = "#1C7C47", ["GoodSoftBrush"] = "#E4F5EB",
                ["WarnBrush"] = "#9A5B00", ["WarnSoftBrush"] = "#FDF1DC",
                ["BadBrush"] = "#D0433C", ["BadSoftBrush"] = "#FBE7E7",
            };
        // Each "#RRGGBB" string is parsed into an opaque color, and a new brush is created per key
        // on every call.
        foreach (var (key, hex) in colors)
            root.Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }
}
