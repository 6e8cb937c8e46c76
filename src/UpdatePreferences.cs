using System.IO;
using System.Text.Json;

namespace Snapsave.Launcher;

/// <summary>
/// The user's update choices in update-preferences.json, which TryUpdate reads before every check
/// and the update dialog saves as soon as one changes.
/// </summary>
sealed class UpdatePreferences
{
    public bool AutoCheck { get; set; } = true;
    public string? SkippedVersion { get; set; }

    internal static UpdatePreferences Read(string path)
    {
        try
        {
            // A missing or broken file must not stop the update flow, so it gives the defaults.
            return JsonSerializer.Deserialize<UpdatePreferences>(File.ReadAllText(path)) ?? new UpdatePreferences();
        }
        catch
        {
            return new UpdatePreferences();
        }
    }

    internal void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this));
}
