/*
 * Maps overlay source keys to local URLs and back, picks which sources a profile needs
 * reconnected, and places and sanitises saved overlay layers. Link is the single key-to-URL
 * mapping that Identify, RestoredLink and Clean rely on. Valid keys are known live widgets,
 * "countdown", "wins" and "screen-1" to "screen-5". Layer geometry uses fractions of the frame,
 * with each layer kept inside the unit square.
 */
using SOLLERIA.Core;

namespace SOLLERIA.App.Services;

/// <summary>A saved overlay stack; each visible row is the same path and bridge used by OBS.</summary>
public sealed class RehearsalLayout
{
    public const int MaxLayers = 12;
    public bool Landscape { get; set; }
    public List<RehearsalLayer> Layers { get; set; } = [];

    /// <summary>The exact local URL OBS would receive, or null for an unknown key.</summary>
    public static string? Link(StudioRuntime runtime, string source) => LiveOverlayWidgets.IsKnown(source)
        ? runtime.LiveOverlayUrl(source)
        : source == "countdown" ? runtime.CountdownOverlayUrl
        : source == "wins" ? runtime.WinsUrl
        : source.Length == 8 && source.StartsWith("screen-", StringComparison.Ordinal) && source[7] is >= '1' and <= '5'
            ? runtime.OverlayUrl("actions", source[7] - '0')
            : null;

    /// <summary>The bounded set only a deliberate profile save/import/reset may reconnect.</summary>
    public static IReadOnlyList<string> SourcesToReconnect(GameProject project) =>
        // Actions may transiently reference a further screen; live comment-based rows must end at five.
        project.Configuration.Actions.SelectMany(action => action.Steps)
            .Where(step => step.Kind is ActionKind.Image or ActionKind.Video
                or ActionKind.Alert or ActionKind.Animation or ActionKind.Audio)
            .Select(step => "screen-" + Math.Clamp(step.Screen, 1, 5))
            .Concat((project.Rehearsal.Layers ?? []).OfType<RehearsalLayer>().Select(layer => layer.Source))
            .Distinct(StringComparer.Ordinal)
            .Where(key => LiveOverlayWidgets.IsKnown(key) || key is "countdown" or "wins" || IsScreen(key))
            .OrderBy(key => IsScreen(key) ? 0 : 1).ThenBy(key => key, StringComparer.Ordinal)
            .ToArray();

    private static bool IsScreen(string? key) =>
        key is { Length: 8 } && key.StartsWith("screen-", StringComparison.Ordinal) && key[7] is >= '1' and <= '5';

    /// <summary>Reconstructs only an exact local URL for the opaque profile used when the row was added.</summary>
    public static string? RestoredLink(StudioRuntime runtime, string projectId, string source)
    {
        // The project id must be 32 hex digits in "N" form, or nothing is restored.
        if (!Guid.TryParseExact(projectId, "N", out _)) return null;
        if (source == "countdown") return runtime.CountdownOverlayUrl;
        var origin = $"http://127.0.0.1:{runtime.Host.Port}/overlay";
        var path = projectId + "/" + runtime.Document.ReadKey;
        return source == "wins" ? origin + "/wins/" + path + "/wins.html"
            : IsScreen(source) ? $"{origin}/actions/{path}/{source}.html"
            : LiveOverlayWidgets.IsKnown(source) ? $"{origin}/live/{path}/{source}.html"
            : null;
    }

    /// <summary>Names only the same bounded URLs the preview can embed.</summary>
    public static string? Identify(StudioRuntime runtime, string pasted)
    {
        var value = pasted.Trim();
        // Trimmed input longer than 1500 characters is rejected before any URL is built.
        if (value.Length > 1500) return null;
        foreach (var key in LiveOverlayWidgets.All.Append("countdown").Append("wins"))
            if (value == Link(runtime, key)) return key;
        for (var screen = 1; screen <= 5; screen++)
        {
            var key = "screen-" + screen;
            var directory = $"http://127.0.0.1:{runtime.Host.Port}/overlay/actions/{runtime.ActiveProjectId}/{runtime.Document.ReadKey}/screen-{screen}.html";
            var legacy = $"http://127.0.0.1:{runtime.Host.Port}/overlay/actions?key={runtime.Document.ReadKey}&screen={screen}&profile={runtime.ActiveProjectId}&view=.html";
            // A screen matches in any of three forms: Link's URL, the directory-style path or the
            // query-string form.
            if (value == Link(runtime, key) || value == legacy || value == directory) return key;
        }
        return null;
    }

    /// <summary>Adds copies in distinct cells because overlays have no falsely shared geometry.</summary>
    public static RehearsalLayer PlaceNew(string source, int existingCopies)
    {
        var (x, y, width, height) = source switch
        {
            "jar" => (.03, .59, .62, .38),
            "likes-top" or "gifts-top" or "dual-ranks" => (.45, .03, .52, .40),
            "top-gifter" => (.04, .03, .38, .30),
            "gift-board" => (.62, .41, .34, .54),
            "chat-feed" => (.04, .60, .60, .33),
            "latest-gift" => (.12, .32, .74, .29),
            "countdown" or "wins" => (.28, .03, .44, .14),
            _ => (0.0, 0.0, 1.0, 1.0)
        };
        // Copies step diagonally and wrap every four: with 5 existing copies the offset is 1 ×
        // .035, so "jar" moves to x .065, while y .625 is capped at 1 − .38 = .62.
        var offset = existingCopies % 4 * .035;
        // A full-frame default has 1 − width = 0, so unknown sources never move from the origin.
        return new RehearsalLayer { Source = source, X = Math.Min(1 - width, x + offset), Y = Math.Min(1 - height, y + offset), Width = width, Height = height };
    }

    public RehearsalLayout Clean(StudioRuntime runtime)
    {
        var clean = new RehearsalLayout { Landscape = Landscape };
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Take runs before validation, so rejected rows still use up the twelve-layer limit.
        foreach (var layer in (Layers ?? []).Take(MaxLayers))
        {
            double Finite(double value, double fallback) => double.IsFinite(value) ? value : fallback;
            // Rows are skipped if they are null, lack an "N"-form GUID id, repeat an earlier id,
            // or have a source that Link cannot resolve.
            if (layer is null || !Guid.TryParseExact(layer.Id, "N", out _) || !ids.Add(layer.Id) ||
                string.IsNullOrEmpty(layer.Source) || Link(runtime, layer.Source) is null) continue;
            // Non-finite sizes fall back to the layer defaults before clamping, so NaN width
            // becomes .76.
            var width = Math.Clamp(Finite(layer.Width, .76), .08, 1);
            var height = Math.Clamp(Finite(layer.Height, .45), .06, 1);
            clean.Layers.Add(new RehearsalLayer
            {
                Id = layer.Id,
                Source = layer.Source,
                Visible = layer.Visible,
                Width = width,
                Height = height,
                X = Math.Clamp(Finite(layer.X, 0), 0.0, 1 - width),
                Y = Math.Clamp(Finite(layer.Y, 0), 0.0, 1 - height)
            });
        }
        return clean;
    }
}

public sealed class RehearsalLayer
{
    /// <summary>
    /// Each new layer gets its own id, which Clean requires in this "N" form.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Source { get; set; } = "";
    public bool Visible { get; set; } = true;
    public double X { get; set; } = .12;
    public double Y { get; set; } = .12;
    public double Width { get; set; } = .76;
    public double Height { get; set; } = .45;
}
