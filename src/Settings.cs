using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyraLor;

/// <summary>What must survive restarts, per machine. Corruption is ignored and settings start empty.</summary>
internal sealed class Settings
{
    /// <summary>
    /// The file sits in the per-machine state directory.
    /// </summary>
    private static string FilePath => System.IO.Path.Combine(Program.StateDir, "settings.json");
    public long? ProjectId { get; set; }
    public string? ProjectEntryCode { get; set; }
    public int[]? Bounds { get; set; }
    public bool Maximized { get; set; }
    /// <summary>
    /// A file without Zoom keeps this default of 1.
    /// </summary>
    public double Zoom { get; set; } = 1;

    /// <summary>Последний успешный обмен с кабинетом — из него в офлайн-плашке пишется, как
    /// давно связи не было.</summary>
    public DateTime? LastOk { get; set; }

    /// <summary>Закрытие в трей объясняется подсказкой один раз.</summary>
    public bool TrayHintShown { get; set; }

    /// <summary>Автообновление; пока не выбрано явно, считается включённым.</summary>
    public bool? AutoUpdate { get; set; }
    /// <summary>
    /// Null means never chosen and counts as on. This derived flag is not written to the file.
    /// </summary>
    [JsonIgnore] public bool AutoUpdateOn => AutoUpdate ?? true;
    /// <summary>One sentence balloon per policy-off period, not one per check.</summary>
    public bool AutoUpdateNoticed { get; set; }
    /// <summary>The cabinet's sentence, kept for the tray menu line after a restart.</summary>
    public string? AutoUpdateOff { get; set; }
    /// <summary>Turns auto-update off, keeps the reason and forgets any update already found.</summary>
    public static void DisableAutoUpdate(string reason)
    {
        // This works on a fresh copy read from disk, not on any instance already in memory.
        var settings = Load();
        settings.AutoUpdate = false; settings.AutoUpdateOff = reason; settings.UpdateFound = null;
        settings.Save();
    }
    /// <summary>When the last check happened and what it has to say — drives the settings line and
    /// the tray badge after a restart.</summary>
    public DateTime? UpdateChecked { get; set; }
    public string? UpdateError { get; set; }
    /// <summary>A newer build found by the last check, used to surface "update available".</summary>
    public string? UpdateFound { get; set; }

    public static Settings Load()
    {
        // A missing, unreadable or corrupt file, or a literal null, all yield empty settings.
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        try
        {
            // On first run the state directory may not exist yet.
            Directory.CreateDirectory(Program.StateDir);
            // Writing to a temp file and moving it over means an interrupted write leaves the
            // previous file whole.
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch { /* the cabinet remains the source of truth */ }
    }
}
