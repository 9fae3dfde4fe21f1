/*
 * Loads and saves the studio profile as a single file in a per-user directory, running the JSON
 * through WindowsProtection before it touches disk. When no file exists, Load falls back to
 * CreateDefault, which builds an empty profile or one seeded with sample actions and rules. Save
 * calls GameProjects.Capture on the document before serializing it, and both directions share one
 * set of JSON options.
 */
using SOLLERIA.Core;
using System.Security.Cryptography;
using System.Text.Json;

namespace SOLLERIA.App.Services;

public sealed class ProfileStore
{
    private readonly string _file;

    public ProfileStore(string? directory = null)
    {
        // With no directory given, the profile lives under the user's local application data
        // folder; CreateDirectory does nothing if the folder already exists.
        DirectoryPath = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLLERIA");
        Directory.CreateDirectory(DirectoryPath);
        _file = Path.Combine(DirectoryPath, "studio.dpapi");
    }

    public string DirectoryPath { get; }
    internal bool HasSavedDocument => File.Exists(_file);

    public ProfileDocument Load()
    {
        // A first run has no file yet, so it gets the plain default without examples.
        if (!File.Exists(_file)) return CreateDefault();
        byte[] protectedBytes = File.ReadAllBytes(_file);
        byte[] bytes = WindowsProtection.Unprotect(protectedBytes);
        ProfileDocument? result = JsonSerializer.Deserialize<ProfileDocument>(bytes, JsonOptions) ?? throw new InvalidDataException("The saved profile is empty.");
        // Each key must be exactly 64 characters and the two must differ, so a file that decrypts
        // but holds damaged or swapped keys is refused.
        if (result.WriteKey.Length != 64 || result.ReadKey.Length != 64 || result.WriteKey == result.ReadKey)
            throw new InvalidDataException("The saved integration keys are invalid.");
        return result;
    }

    public void Save(ProfileDocument document)
    {
        GameProjects.Capture(document);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
        try
        {
            // The new content goes to a side file first and is then moved over the real one, so a
            // failed write leaves the previous profile in place.
            string pending = _file + ".new";
            File.WriteAllBytes(pending, WindowsProtection.Protect(bytes));
            File.Move(pending, _file, true);
        }
        finally
        {
            // The plaintext JSON buffer is wiped even when writing or moving throws.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public static ProfileDocument CreateDefault(bool includeExamples = false)
    {
        // All three sample actions are built every time, but they are only stored when
        // includeExamples is true.
        ProfileDocument result = new();
        ActionDefinition addBlock = new()
        {
            Name = "เพิ่มบล็อก",
            Steps = [new()
            {
                Kind = ActionKind.Webhook,
                Url = "http://127.0.0.1:47865/harness/action",
                BodyJson = "{\"action\":\"add-block\",\"count\":1,\"sender\":{\"userId\":\"{{userId}}\",\"displayName\":\"{{displayName}}\",\"avatarUrl\":\"{{avatarUrl}}\"}}"
            }]
        };
        ActionDefinition jump = new()
        {
            Name = "กระโดด",
            Steps = [new()
            {
                Kind = ActionKind.Keypress,
                TargetProcess = "SOLLERIA.Harness",
                Keys = "SPACE"
            }]
        };
        ActionDefinition thanks = new()
        {
            Name = "แจ้งเตือนผู้ติดตาม",
            Steps = [new()
            {
                Kind = ActionKind.TextToSpeech,
                Text = "ขอบคุณ {{user}}",
                DurationSeconds = 3
            }]
        };
        result.Configuration.Actions = includeExamples ? [addBlock, jump, thanks] : [];
        // Each sample rule links to an action through that action's Id, so the rules point at the
        // same objects placed in Actions just above.
        result.Configuration.Rules = includeExamples ? [
            new() { Name = "ได้รับกุหลาบ", Trigger = TriggerKind.Gift, GiftName = "Rose", ActionId = addBlock.Id },
            new() { Name = "ทุก 100 หัวใจ", Trigger = TriggerKind.Like, Threshold = 100, ActionId = jump.Id },
            new() { Name = "มีผู้ติดตามใหม่", Trigger = TriggerKind.Follow, ActionId = thanks.Id },
            new() { Name = "!block", Trigger = TriggerKind.Chat, CommandText = "!block", ActionId = addBlock.Id },
            new() { Name = "!jump", Trigger = TriggerKind.Chat, CommandText = "!jump", ActionId = jump.Id }
        ] : [];
        // Each of these seven overlay ids gets a fresh preference object, and assigning through
        // the indexer replaces any entry already there.
        foreach (string id in new[] { "likes", "coins", "latest", "supporters", "points", "chat", "actions" }) result.Overlays[id] = new OverlayPreference();
        return result;
    }

    /// <summary>
    /// Case-insensitive names let saved JSON load even when its property casing differs from the C#
    /// names.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
}
