/*
 * Switches the app between a light and a dark palette by writing frozen brushes into the
 * application's resource dictionary. Apply picks one of two key-to-hex tables and replaces each
 * listed key with a new solid brush. It then builds two diagonal gradients, one for the window
 * backdrop and one for the hero card. Elements that look these keys up dynamically pick up the new
 * values. Hex is public for callers that need a single parsed color.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace SOLLERIA.App.UI;

/// <summary>
/// The two skins the app ships. The same keys exist in both dictionaries, so a theme
/// switch is just a swap of brush values plus two gradient objects; nothing else in the
/// UI needs restyling.
/// </summary>
public static class Theme
{
    /// <summary>
    /// Set only by Apply; it reads false until Apply has run.
    /// </summary>
    public static bool IsDark { get; private set; }

    /// <summary>
    /// Light palette. Apply only overwrites the keys of the chosen table, so a key present in just
    /// one table would keep its old brush after a switch.
    /// </summary>
    private static readonly Dictionary<string, string> Pearl = new()
    {
        ["Brush.Sidebar"] = "#F9FAFE",
        ["Brush.Card"] = "#FFFFFF",
        ["Brush.CardBorder"] = "#E3E8F2",
        ["Brush.Subtle"] = "#F4F6FB",
        ["Brush.Hover"] = "#EEF2FB",
        ["Brush.Text"] = "#161B2E",
        ["Brush.SubText"] = "#5C6483",
        ["Brush.Muted"] = "#98A0B8",
        ["Brush.Primary"] = "#2E5BFF",
        ["Brush.PrimaryHover"] = "#2550EE",
        ["Brush.PrimaryPressed"] = "#1D43CF",
        ["Brush.PrimarySoft"] = "#E8EEFF",
        ["Brush.PrimaryText"] = "#2450D5",
        ["Brush.OnPrimary"] = "#FFFFFF",
        ["Brush.Input"] = "#FFFFFF",
        ["Brush.InputBorder"] = "#D8DEEA",
        ["Brush.Success"] = "#1F9D63",
        ["Brush.SuccessSoft"] = "#E3F6EC",
        ["Brush.Danger"] = "#BC2935",
        ["Brush.DangerSoft"] = "#FDECEC",
        ["Brush.Warning"] = "#B97A00",
        ["Brush.WarningSoft"] = "#FFF4DC",
        ["Brush.LogoInk"] = "#2A2E39",
        ["Brush.LogoBlue"] = "#2E5BFF",
        ["Brush.LogoBlue2"] = "#4F7DFF",
        ["Brush.Divider"] = "#EAEDF4",
        ["Brush.Selected"] = "#EEF3FF",
        ["Brush.SelectedBorder"] = "#9DB4FF",
        ["Brush.Code"] = "#F7F8FC",
        ["Brush.CodeKey"] = "#C2185B",
        ["Brush.Ground"] = "#DCE3F3",      // webview placeholder backdrop
        ["Brush.NavOnAccent"] = "#FFFFFF",     // ink on a filled skin button
        ["Brush.NavHome"] = "#2450D5", ["Brush.NavHomeSoft"] = "#E4EBFF",
        ["Brush.NavGames"] = "#6D3FD9", ["Brush.NavGamesSoft"] = "#F0EAFF",
        ["Brush.NavMyGames"] = "#B92D8C", ["Brush.NavMyGamesSoft"] = "#FCE8F5",
        ["Brush.NavActions"] = "#A86400", ["Brush.NavActionsSoft"] = "#FFF1D6",
        ["Brush.NavOverlays"] = "#0A7F7C", ["Brush.NavOverlaysSoft"] = "#DDF5F3",
        ["Brush.NavTest"] = "#D1402F", ["Brush.NavTestSoft"] = "#FFE9E5",
        ["Brush.NavSettings"] = "#4F5B78", ["Brush.NavSettingsSoft"] = "#E9EDF5"
    };

    /// <summary>
    /// Dark palette, chosen only when Apply receives exactly "dark".
    /// </summary>
    private static readonly Dictionary<string, string> Midnight = new()
    {
        ["Brush.Sidebar"] = "#121729",
        ["Brush.Card"] = "#171D31",
        ["Brush.CardBorder"] = "#262E48",
        ["Brush.Subtle"] = "#1D2440",
        ["Brush.Hover"] = "#222A47",
        ["Brush.Text"] = "#E9ECF7",
        ["Brush.SubText"] = "#A2AAC6",
        ["Brush.Muted"] = "#6F7895",
        ["Brush.Primary"] = "#4A72FF",
        ["Brush.PrimaryHover"] = "#5C80FF",
        ["Brush.PrimaryPressed"] = "#3A62EE",
        ["Brush.PrimarySoft"] = "#233063",
        ["Brush.PrimaryText"] = "#A8B9FF",
        ["Brush.OnPrimary"] = "#FFFFFF",
        ["Brush.Input"] = "#12172A",
        ["Brush.InputBorder"] = "#2C3552",
        ["Brush.Success"] = "#3CC487",
        ["Brush.SuccessSoft"] = "#173A2D",
        ["Brush.Danger"] = "#FF6B72",
        ["Brush.DangerSoft"] = "#3E1E25",
        ["Brush.Warning"] = "#F0B43C",
        ["Brush.WarningSoft"] = "#3A2F14",
        ["Brush.LogoInk"] = "#E6E9F5",
        ["Brush.LogoBlue"] = "#4A72FF",
        ["Brush.LogoBlue2"] = "#7193FF",
        ["Brush.Divider"] = "#232A42",
        ["Brush.Selected"] = "#1F2950",
        ["Brush.SelectedBorder"] = "#4A63C7",
        ["Brush.Code"] = "#12172A",
        ["Brush.CodeKey"] = "#FF7BAC",
        ["Brush.Ground"] = "#26304F",
        ["Brush.NavOnAccent"] = "#121729",
        ["Brush.NavHome"] = "#A8B9FF", ["Brush.NavHomeSoft"] = "#233063",
        ["Brush.NavGames"] = "#C4B0FF", ["Brush.NavGamesSoft"] = "#32265E",
        ["Brush.NavMyGames"] = "#F59AD6", ["Brush.NavMyGamesSoft"] = "#4A2243",
        ["Brush.NavActions"] = "#F5C163", ["Brush.NavActionsSoft"] = "#42331A",
        ["Brush.NavOverlays"] = "#6FE0D6", ["Brush.NavOverlaysSoft"] = "#143D3E",
        ["Brush.NavTest"] = "#FF9D8C", ["Brush.NavTestSoft"] = "#48241F",
        ["Brush.NavSettings"] = "#B7C0DA", ["Brush.NavSettingsSoft"] = "#2A3350"
    };

    public static void Apply(string theme)
    {
        // The comparison is ordinal and case-sensitive, so "Dark", null or any other value selects
        // the light palette.
        IsDark = theme == "dark";

        // Application.Current is read without a null check, so Apply needs a running WPF
        // application.
        var resources = Application.Current.Resources;
        // Each key gets a new brush rather than a changed one, because the brushes already in
        // place are frozen and cannot be modified.
        foreach (var (key, hex) in IsDark ? Midnight : Pearl)
            resources[key] = Solid(hex);

        // The shell's backdrop: a gradient rather than a flat fill.
        var window = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1)
        };
        if (IsDark)
        {
            window.GradientStops.Add(new GradientStop(Hex("#0C1020"), 0));
            window.GradientStops.Add(new GradientStop(Hex("#111731"), 0.60));
            window.GradientStops.Add(new GradientStop(Hex("#161A33"), 1));
        }
        else
        {
            window.GradientStops.Add(new GradientStop(Hex("#EAF0FB"), 0));
            window.GradientStops.Add(new GradientStop(Hex("#F4F6FC"), 0.55));
            window.GradientStops.Add(new GradientStop(Hex("#F3F0FA"), 1));
        }
        // Freezing makes the gradient read-only, so WPF does not track changes on it and it can be
        // shared across threads.
        window.Freeze();
        resources["Brush.Window"] = window;

        // The dashboard's hero card uses a stronger tint than the page behind it.
        var hero = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1)
        };
        // Like the window backdrop, this runs from top-left to bottom-right; only the two stop
        // colors depend on the theme.
        hero.GradientStops.Add(new GradientStop(Hex(IsDark ? "#1E2A5C" : "#E4EBFF"), 0));
        hero.GradientStops.Add(new GradientStop(Hex(IsDark ? "#172040" : "#F5F0FF"), 1));
        hero.Freeze();
        resources["Brush.Hero"] = hero;
    }

    /// <summary>
    /// Accepts any string the color converter parses, such as "#RRGGBB" or "#AARRGGBB"; an
    /// unparsable value makes the conversion throw.
    /// </summary>
    public static Color Hex(string value) => (Color)ColorConverter.ConvertFromString(value);

    private static SolidColorBrush Solid(string hex)
    {
        var brush = new SolidColorBrush(Hex(hex));
        // Frozen so one instance can serve every element using the key without change
        // notifications.
        brush.Freeze();
        return brush;
    }
}
