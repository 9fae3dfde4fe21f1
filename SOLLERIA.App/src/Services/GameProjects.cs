/*
 * Keeps a profile document's game projects consistent and fills them from its current settings.
 * Ensure guarantees at least one project and an active id that matches one. Capture relies on
 * that, then overwrites the active project's five sections with JSON round-trip copies, so later
 * edits to the document don't reach it.
 */
namespace SOLLERIA.App.Services
{
    public static class GameProjects
    {
        /// <summary>
        /// Round-trips through JSON with the store's options, so the copy holds only what those
        /// options serialise.
        /// </summary>
        public static T Copy<T>(T source) => System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(source, ProfileStore.JsonOptions), ProfileStore.JsonOptions)!;
        public static void Ensure(ProfileDocument document)
        {
            if (document.Projects.Count == 0)
            {
                // Seeds the project with the document's own section objects, without Copy.
                var project = new GameProject { Name = "SOLLERIA", Configuration = document.Configuration, Overlays = document.Overlays, LiveOverlays = document.LiveOverlays, Games = document.Games, GameConfigurations = document.GameConfigurations };
                document.Projects.Add(project); document.ActiveProjectId = project.Id;
            }
            // Falls back to the first project when the active id matches none; the list cannot be
            // empty here.
            if (!document.Projects.Any(p => p.Id == document.ActiveProjectId)) document.ActiveProjectId = document.Projects[0].Id;
        }
        public static void Capture(ProfileDocument document)
        {
            Ensure(document);
            var project = document.Projects.First(p => p.Id == document.ActiveProjectId);
            project.Configuration = Copy(document.Configuration);
            project.Overlays = Copy(document.Overlays);
            project.LiveOverlays = Copy(document.LiveOverlays);
            project.Games = Copy(document.Games);
            project.GameConfigurations = Copy(document.GameConfigurations);
        }
        public static string ValidName(string name)
        {
            var trimmed = (name ?? string.Empty).Trim();
            // For example, an all-space name trims to empty and throws, as does a control
            // character anywhere inside.
            if (trimmed.Length is < 1 or > 80 || trimmed.Any(char.IsControl)) throw new ArgumentException("Project name must be 1–80 characters.");
            return trimmed;
        }
    }
}
