/*
 * Finds every place a game project refers to a media file and lets one of those places, or every
 * place sharing the same file, point to a new file. References walks a project's action steps,
 * soundboard pads, gift sound rules and image draft layers. It records each hit as a MediaUse
 * holding the owner, slot and list index needed to find it again. List gathers these across
 * projects under the gameplay lock. Replace matches uses by file key, edits the projects returned
 * by GameProjects.Copy, swaps them into the document, saves, and restores the old state if saving
 * throws.
 */
using SOLLERIA.App.UI;
using SOLLERIA.Core;

namespace SOLLERIA.App.Services;

public sealed record MediaUse(string ProjectId, string ProjectName, MediaUseKind Kind, string Owner, string Slot, int Index, string Label, int Screen, string Reference)
{
    /// <summary>
    /// A reference that parses as a catalog entry shows its display name and matches by asset id.
    /// Any other string is treated as a plain path.
    /// </summary>
    public string FileName => MediaCatalog.TryParseReference(Reference, out MediaReference reference) ? reference.DisplayName : Path.GetFileName(Reference);
    public string Key => MediaCatalog.TryParseReference(Reference, out MediaReference reference) ? reference.AssetId : Reference;
    /// <summary>
    /// Label, screen and the reference itself are left out of this comparison. Two uses are the
    /// same place when they share project, kind, owner, slot and list position.
    /// </summary>
    public bool SameLocation(MediaUse other) => ProjectId == other.ProjectId && Kind == other.Kind && Owner == other.Owner && Slot == other.Slot && Index == other.Index;
    /// <summary>
    /// The extension is compared exactly, leading dot included. ActionImage and Art uses fall to
    /// the image list.
    /// </summary>
    public bool Accepts(string ext) => Kind switch
    {
        MediaUseKind.SoundPad or MediaUseKind.GiftSound => ext is ".wav" or ".mp3",
        MediaUseKind.ActionAudio => ext is ".wav" or ".mp3" or ".ogg",
        MediaUseKind.ActionVideo => ext is ".webm" or ".mp4",
        _ => ext is ".jpg" or ".jpeg" or ".png" or ".gif" or ".webp",
    };
}

public static class ProjectMedia
{
    /// <summary>The extensions the media library offers for a replacement: those every use accepts.</summary>
    public static IEnumerable<string> Offered(IEnumerable<MediaUse> uses) =>
        new[] { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".mp4", ".webm", ".mp3", ".wav", ".ogg" }
            .Where(e => uses.All(u => u.Accepts(e)));

    private static IEnumerable<MediaUse> References(GameProject project)
    {
        for (int a = 0; a < project.Configuration.Actions.Count; a++)
        {
            ActionDefinition action = project.Configuration.Actions[a];
            for (int s = 0; s < action.Steps.Count; s++)
            {
                ActionStep step = action.Steps[s];
                // Only non-blank paths on these three step kinds count. Image maps to
                // ActionImage, Audio to ActionAudio, and Video to ActionVideo.
                if (!string.IsNullOrWhiteSpace(step.MediaPath) && step.Kind is ActionKind.Image or ActionKind.Video or ActionKind.Audio)
                    yield return new(project.Id, project.Name, step.Kind == ActionKind.Image ? MediaUseKind.ActionImage : step.Kind == ActionKind.Audio ? MediaUseKind.ActionAudio : MediaUseKind.ActionVideo, action.Id, step.Id, s, action.Name, step.Screen, step.MediaPath);
            }
        }
        for (int p = 0; p < project.Soundboard.Pads.Count; p++)
        {
            SoundPad pad = project.Soundboard.Pads[p];
            // Pads are reported even when File is empty, and Index is the pad's list position,
            // which Replace uses to write back.
            yield return new(project.Id, project.Name, MediaUseKind.SoundPad, pad.Id, "", p, pad.Name, 0, pad.File);
        }
        List<GiftSoundRule>? sounds = project.GiftSounds?.Rules;
        if (sounds != null) for (int g = 0; g < sounds.Count; g++)
        {
            GiftSoundRule? rule = sounds[g];
            // Null rules are skipped, but g still counts raw list positions, so Index lines up
            // with Rules when Replace writes back.
            if (rule != null) yield return new(project.Id, project.Name, MediaUseKind.GiftSound, rule.Key, "", g, rule.Label, 0, rule.Media);
        }
        ImageDraft? draft = project.ImageDraft;
        if (draft == null) yield break;
        for (int i = 0; i < draft.Layers.Count; i++)
        {
            ImageDraftLayer layer = draft.Layers[i];
            // Art uses have empty owner and slot, so the layer index alone identifies them.
            if (layer.Kind != ImageLayerKind.Text && !string.IsNullOrEmpty(layer.Media)) yield return new(project.Id, project.Name, MediaUseKind.Art, "", "", i, layer.Name, 0, layer.Media);
        }
    }

    public static MediaUse[] List(StudioRuntime runtime)
    {
        MediaUse[] result = [];
        runtime.Gameplay.WithLock(() =>
        {
            GameProjects.Capture(runtime.Document);
            result = runtime.Projects.SelectMany(References).ToArray();
        });
        return result;
    }

    public static MediaUse[] Replace(StudioRuntime runtime, MediaUse selected, string file, bool all)
    {
        // The new file must parse as a catalog reference and have a preview in the Ready state;
        // otherwise nothing is touched.
        if (!MediaCatalog.TryParseReference(file, out MediaReference reference) || runtime.Media.InspectPreview(file).State != MediaPreviewState.Ready)
            throw new ArgumentException(nameof(file));
        MediaUse[] result = [];
        runtime.Gameplay.WithLock(() =>
        {
            ProfileDocument doc = runtime.Document;
            GameProjects.Capture(doc);
            MediaUse[] matches = doc.Projects.SelectMany(References).Where(r => string.Equals(r.Key, selected.Key, StringComparison.OrdinalIgnoreCase)).ToArray();
            // If the selected place no longer holds this file, the call returns an empty array and
            // saves nothing.
            if (!matches.Any(r => r.SameLocation(selected))) return;
            result = all ? matches : matches.Where(r => r.SameLocation(selected)).ToArray();
            // Every target is checked before any edit, so one unsuitable slot blocks the whole
            // replacement.
            if (result.Any(r => !r.Accepts(reference.Extension))) throw new ArgumentException(nameof(file));
            List<GameProject> next = doc.Projects.ToList();
            foreach (IGrouping<string, MediaUse> group in result.GroupBy(r => r.ProjectId))
            {
                int index = next.FindIndex(p => p.Id == group.Key);
                // Edits go to the project returned by GameProjects.Copy inside the new list, while
                // doc.Projects keeps the old list until the swap below.
                GameProject project = GameProjects.Copy(next[index]);
                next[index] = project;
                foreach (MediaUse use in group)
                {
                    if (use.Kind == MediaUseKind.SoundPad) project.Soundboard.Pads[use.Index] = project.Soundboard.Pads[use.Index] with { File = file };
                    else if (use.Kind == MediaUseKind.GiftSound) project.GiftSounds.Rules[use.Index] = project.GiftSounds.Rules[use.Index] with { Media = file, Sound = Path.GetFileNameWithoutExtension(reference.DisplayName), StartMs = 0, EndMs = 0 };
                    else if (use.Kind == MediaUseKind.Art) project.ImageDraft.Layers[use.Index].Media = file;
                    else
                    {
                        // This branch covers ActionImage, ActionAudio and ActionVideo. The step is
                        // found by owner action id, then by its index in Steps.
                        ActionStep action = project.Configuration.Actions.First(a => a.Id == use.Owner).Steps[use.Index];
                        action.MediaPath = file; action.AudioStartMs = action.AudioEndMs = 0;
                    }
                }
            }
            List<GameProject> previous = doc.Projects;
            StudioConfiguration oldConfiguration = doc.Configuration;
            doc.Projects = next;
            // When the active project changed, the document's live configuration is pointed at
            // that project's new configuration.
            if (result.Any(r => r.ProjectId == runtime.ActiveProjectId)) doc.Configuration = next.First(p => p.Id == runtime.ActiveProjectId).Configuration;
            try { runtime.Store.Save(doc); }
            catch { doc.Configuration = oldConfiguration; doc.Projects = previous; throw; }
            // The engine is reconfigured only when the active configuration was replaced and the
            // save succeeded.
            if (!ReferenceEquals(oldConfiguration, doc.Configuration)) runtime.Engine.Configure(doc.Configuration);
        });
        return result;
    }
}

/// <summary>
/// As a positional record, two instances with equal Id, Name and Delta compare equal.
/// </summary>
public sealed record WinGift(string Id, string Name, int Delta);
