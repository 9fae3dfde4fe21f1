/*
 * Turns one overlay's LiveOverlayWidgetSettings into an OverlayPreviewLook, a bundle of brushes,
 * fonts, sizes and corner radii that the preview renderer draws with. Create reads the theme id,
 * the panel and accent hex colours, the stroke settings and the per-part leader texts "title",
 * "name" and "coins". It derives every value through the colour helpers Parse, Mix, WithAlpha,
 * Solid and Gradient and the font helpers ThemeFont and Font. Brushes built here are frozen, so a
 * finished look is read-only and can be shared freely.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Win32;
using SOLLERIA.Core;
using NAudio.Wave;
using System.Windows.Media.Effects;

namespace SOLLERIA.App.UI
{
    /// <summary>One overlay's look, derived from its shared settings, as the
    /// frozen resources the preview renderer composes with.</summary>
    public sealed class OverlayPreviewLook
    {
        public required Brush PanelFill { get; init; }
        public required Brush PanelEdge { get; init; }
        public required Brush RowFill { get; init; }
        public required Brush RowEdge { get; init; }
        public required Brush TitleBrush { get; init; }
        public required Brush NameBrush { get; init; }
        public required Brush AccentBrush { get; init; }
        public required CornerRadius PanelRadius { get; init; }
        public required CornerRadius RowRadius { get; init; }
        public required Thickness RowBorder { get; init; }
        public required FontFamily TitleFont { get; init; }
        public required FontFamily NameFont { get; init; }
        public required double TitleSize { get; init; }
        public required double NameSize { get; init; }
        public required Color GlowColor { get; init; }
        public required double GlowOpacity { get; init; }
        public required Brush StrokeBrush { get; init; }
        public required Brush TitleStrokeBrush { get; init; }
        public required Brush AccentStrokeBrush { get; init; }
        public required Brush RankBrush { get; init; }
        public required Brush RankStrokeBrush { get; init; }
        public required Brush TitleLineBrush { get; init; }
        public required FontWeight NameWeight { get; init; }
        public required double NameStroke { get; init; }
        public required double TitleStroke { get; init; }
        public required double RankSize { get; init; }
        public required double ScoreSize { get; init; }
        public required double IconSize { get; init; }
        public required double LeaderNameSize { get; init; }
        public required double LeaderIconSize { get; init; }
        public required double IconPen { get; init; }
        /// <summary>
        /// The leader-score members are optional and have defaults, so a look built without them
        /// still draws white Segoe UI text with a black outline. Create sets all five from the
        /// "coins" text.
        /// </summary>
        public double LeaderScoreStroke { get; init; }
        public double LeaderScoreSize { get; init; }
        public Brush LeaderScoreBrush { get; init; } = Brushes.White;
        public Brush LeaderScoreStrokeBrush { get; init; } = Brushes.Black;
        public FontFamily LeaderScoreFont { get; init; } = new FontFamily("Segoe UI");

        /// <summary>
        /// Each theme switch below has a default branch, so an unknown theme id is accepted and
        /// gets the plain look. The panel switch singles out candy, midnight, forest and mint.
        /// </summary>
        public static OverlayPreviewLook Create(LiveOverlayWidgetSettings settings)
        {
            var panel = Parse(settings.PanelColor);
            // Only when the accent is exactly "#FF729E" do cute, arcade and elegant swap in their
            // own accent. Any other accent, or any other theme, keeps settings.AccentColor. The
            // comparison is ordinal, so the same hex written in lower case is not swapped.
            var accentHex = settings.AccentColor == "#FF729E"
                ? settings.Theme switch { "cute" => "#FF91AB", "arcade" => "#27E0F0", "elegant" => "#FFD84D", _ => settings.AccentColor }
                : settings.AccentColor;
            var accent = Parse(accentHex);
            var white = Colors.White;
            Brush panelFill;
            Color panelEdge, rowFill;
            // Row radius starts at 9, and only candy (14) and midnight (0) change it. Row border,
            // row edge and glow stay off for every theme except midnight.
            double panelRadius, rowRadius = 9;
            var rowBorder = new Thickness(0);
            var rowEdge = Colors.Transparent;
            double glow = 0;
            switch (settings.Theme)
            {
                case "candy":
                    // Mix keeps firstShare of the first colour in each channel, so accent 255 with
                    // panel 0 at .72 gives round(183.6) = 184. WithAlpha then sets alpha to
                    // round(.84 × 255) = 214. It is needed because Mix always returns an opaque
                    // colour.
                    panelFill = Gradient(Mix(accent, panel, .72), WithAlpha(panel, .84), 60);
                    panelEdge = WithAlpha(white, .78); rowFill = WithAlpha(white, .17);
                    panelRadius = 24; rowRadius = 14;
                    break;
                case "midnight":
                    // Midnight rows have no fill and are split only by a 1-pixel bottom rule in a
                    // faint accent. Midnight is the only theme with a glow, at opacity .48.
                    panelFill = Solid(Mix(Color.FromRgb(11, 15, 34), panel, .84));
                    panelEdge = accent; rowFill = Colors.Transparent;
                    panelRadius = 10; rowRadius = 0;
                    rowBorder = new Thickness(0, 0, 0, 1); rowEdge = WithAlpha(accent, .13); glow = .48;
                    break;
                case "forest":
                    // The second stop wraps Mix in WithAlpha because Mix drops alpha. Without it
                    // the panel could not show through at .9.
                    panelFill = Gradient(Mix(Color.FromRgb(78, 138, 79), panel, .7), WithAlpha(Mix(Color.FromRgb(107, 74, 46), panel, .6), .9), 65);
                    panelEdge = Color.FromArgb(200, 214, 236, 190); rowFill = WithAlpha(white, .13);
                    panelRadius = 18;
                    break;
                case "mint":
                    panelFill = Gradient(Mix(Color.FromRgb(31, 157, 131), panel, .62), WithAlpha(panel, .82), 70);
                    panelEdge = Color.FromArgb(173, 190, 255, 236); rowFill = WithAlpha(white, .13);
                    panelRadius = 16;
                    break;
                default:
                    panelFill = Solid(WithAlpha(panel, .76));
                    panelEdge = WithAlpha(white, .42); rowFill = WithAlpha(white, .1);
                    panelRadius = 18;
                    break;
            }
            // A missing stroke colour falls back to "#14182B". It is then passed together with
            // each fill colour to LiveOverlaySchema.EffectiveStroke.
            var strokeHex = settings.StrokeColor ?? "#14182B";
            var nameStroke = Parse(LiveOverlaySchema.EffectiveStroke(settings.NameColor, strokeHex));
            var accentStroke = Parse(LiveOverlaySchema.EffectiveStroke(accentHex, strokeHex));
            var mint = Color.FromRgb(124, 240, 201);
            // Chooses the rank colour, the rank outline and the colour of the line under the
            // title. Candy and cute tint ranks with the accent and draw no title line. Mint uses
            // one fixed green for both ranks and the line. Unknown themes colour ranks like names.
            var (rank, rankStroke, titleLine) = settings.Theme switch
            {
                "candy" or "cute" => (accent, accentStroke, Colors.Transparent),
                "arcade" or "elegant" or "midnight" => (accent, accentStroke, accent),
                "mint" => (mint, nameStroke, mint),
                _ => (Parse(settings.NameColor), nameStroke, Colors.Transparent),
            };
            // With stroke disabled the icon pen is 0. Otherwise the width is held to 1–6, so a
            // width of 9 gives an IconPen of 6 × 1.1 = 6.6.
            int pen = settings.StrokeEnabled ? Math.Clamp(settings.StrokeWidth, 1, 6) : 0;
            // Scales a 16-unit base by NameSizePercent; at 150 % it is 24, giving RankSize 18.72,
            // ScoreSize 21.6 and IconSize 24 × .9 × .82 = 17.712. LeaderNameSize instead scales
            // 18.4 by the name text's own SizePercent.
            double nameSize = 16 * settings.NameSizePercent / 100d;
            var title = settings.GetLeaderText("title");
            var name = settings.GetLeaderText("name");
            var coins = settings.GetLeaderText("coins");
            // Outline widths grow with their text size, so an outline of 2 at 150 % becomes 3.
            // Title and name fonts pass through ThemeFont, while the score font is used exactly as
            // chosen.
            return new OverlayPreviewLook
            {
                StrokeBrush = Solid(Parse(LiveOverlaySchema.EffectiveStroke(name.Color, name.OutlineColor))),
                TitleStrokeBrush = Solid(Parse(LiveOverlaySchema.EffectiveStroke(title.Color, title.OutlineColor))),
                LeaderScoreBrush = Solid(Parse(coins.Color)),
                LeaderScoreStrokeBrush = Solid(Parse(LiveOverlaySchema.EffectiveStroke(coins.Color, coins.OutlineColor))),
                LeaderScoreStroke = coins.OutlineWidth * coins.SizePercent / 100d,
                LeaderScoreFont = Font(coins.Font),
                LeaderScoreSize = 14.4 * coins.SizePercent / 100d,
                AccentStrokeBrush = Solid(accentStroke),
                RankBrush = Solid(rank),
                RankStrokeBrush = Solid(rankStroke),
                TitleLineBrush = Solid(titleLine),
                NameWeight = settings.Theme switch
                {
                    "cute" or "candy" => FontWeights.Black,
                    "elegant" => FontWeights.SemiBold,
                    _ => FontWeights.ExtraBold,
                },
                NameStroke = name.OutlineWidth * name.SizePercent / 100d,
                TitleStroke = title.OutlineWidth * title.SizePercent / 100d,
                RankSize = nameSize * .78,
                ScoreSize = nameSize * .9,
                IconSize = nameSize * .9 * .82,
                LeaderNameSize = 18.4 * name.SizePercent / 100d,
                LeaderIconSize = nameSize,
                IconPen = pen * 1.1,
                PanelFill = panelFill,
                PanelEdge = Solid(panelEdge),
                RowFill = Solid(rowFill),
                RowEdge = Solid(rowEdge),
                TitleBrush = Solid(Parse(title.Color)),
                NameBrush = Solid(Parse(name.Color)),
                AccentBrush = Solid(accent),
                PanelRadius = new CornerRadius(panelRadius),
                RowRadius = new CornerRadius(rowRadius),
                RowBorder = rowBorder,
                TitleFont = Font(ThemeFont(settings.Theme, title.Font, "rounded")),
                NameFont = Font(ThemeFont(settings.Theme, name.Font, "sans")),
                TitleSize = 20 * title.SizePercent / 100d,
                NameSize = nameSize,
                GlowColor = accent,
                GlowOpacity = glow,
            };
        }

        /// <summary>
        /// Freezing makes the brush read-only, which lets WPF share it across threads without
        /// change tracking.
        /// </summary>
        public static Brush Solid(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Uses WPF's ColorConverter, so "#RRGGBB", "#AARRGGBB" and named colours are accepted.
        /// Text it cannot read makes the conversion throw.
        /// </summary>
        public static Color Parse(string hex) => (Color)ColorConverter.ConvertFromString(hex);

        /// <summary>
        /// The angle is in degrees, as LinearGradientBrush takes it, and the brush is frozen like
        /// the ones from Solid.
        /// </summary>
        private static Brush Gradient(Color from, Color to, double angle)
        {
            var brush = new LinearGradientBrush(from, to, angle);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Replaces any existing alpha while keeping RGB; for example .76 gives round(193.8) = 194.
        /// </summary>
        private static Color WithAlpha(Color color, double alpha) =>
            Color.FromArgb((byte)Math.Round(alpha * 255), color.R, color.G, color.B);

        /// <summary>
        /// firstShare weights the first colour: 1 returns the first colour, 0 returns the second,
        /// and the result is always opaque.
        /// </summary>
        private static Color Mix(Color first, Color second, double firstShare)
        {
            byte Channel(byte a, byte b) => (byte)Math.Round(a * firstShare + b * (1 - firstShare));
            return Color.FromRgb(Channel(first.R, second.R), Channel(first.G, second.G), Channel(first.B, second.B));
        }

        /// <summary>
        /// Swaps in a themed font only while the font is still the given default id. The title
        /// default "rounded" becomes "mali" under cute and "kanit" under arcade. Any explicit
        /// choice wins.
        /// </summary>
        private static string ThemeFont(string theme, string selected, string defaultId) =>
            selected == defaultId
                ? theme switch { "cute" => "mali", "arcade" => "kanit", _ => selected }
                : selected;

        /// <summary>
        /// Maps a font key to a WPF family whose comma list is a fallback chain. "mali" and "kanit"
        /// come from ImageFonts. Any other unmatched key, including the name default "sans", gets
        /// the Segoe UI chain.
        /// </summary>
        private static FontFamily Font(string key) => key switch
        {
            "mali" => ImageFonts.Resolve("bundled:Mali").Render,
            "kanit" => ImageFonts.Resolve("bundled:Kanit").Render,
            "rounded" => new FontFamily("Arial Rounded MT Bold, Segoe UI, Leelawadee UI, Tahoma"),
            "display" => new FontFamily("Bahnschrift, Impact, Leelawadee UI"),
            "serif" => new FontFamily("Georgia, Times New Roman, Leelawadee UI"),
            _ => new FontFamily("Segoe UI, Leelawadee UI, Tahoma"),
        };
    }
}
