using System.Text.Json;
using System.Text.Json.Serialization;

namespace VaLink.Core;

/// <summary>The user's settings, kept as JSON in <see cref="DataDir"/>.</summary>
public sealed class Settings
{
    public static string DataDir
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VaLink");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string FilePath => Path.Combine(DataDir, "settings.json");

    public string Username { get; set; } = "";
    /// <summary>The session token; only written to disk with "stay signed in".</summary>
    [JsonIgnore] public string Token { get; set; } = "";
    [JsonPropertyName("Token")]
    public string SavedToken { get => AutoLogin ? Token : ""; set => Token = value; }
    /// <summary>Language code, or "" to follow the system.</summary>
    public string Language { get; set; } = "";
    public string Theme { get; set; } = "system";
    public bool AutoLogin { get; set; }
    public bool RememberAccount { get; set; }
    public string CentralFingerprint { get; set; } = "";
    /// <summary>The servers of the last sync.</summary>
    public List<ServerProfile> Servers { get; set; } = [];
    public List<string> HiddenServers { get; set; } = [];
    public string ActiveServerId { get; set; } = "";

    [JsonIgnore]
    public List<ServerProfile> VisibleServers => Servers.Where(s => !HiddenServers.Contains(s.Id)).ToList();

    [JsonIgnore]
    public ServerProfile? ActiveServer => VisibleServers.FirstOrDefault(s => s.Id == ActiveServerId);

    /// <summary>Hides or restores a server; a hidden active server gives way to the first visible one.</summary>
    public void SetHidden(string id, bool hidden)
    {
        HiddenServers.Remove(id);
        if (hidden) HiddenServers.Add(id);
        if (ActiveServer == null) ActiveServerId = VisibleServers.FirstOrDefault()?.Id ?? "";
        Save();
    }

    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        }
        catch { /* an unreadable file starts afresh */ }
        return new Settings();
    }

    public void Save()
    {
        lock (this)
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
