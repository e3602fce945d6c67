using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnotro.Connector.Settings;

/// <summary>
/// The connector's own settings, kept as <c>settings.json</c> beside its other files in
/// %LOCALAPPDATA%\BelnotroConnector. <see cref="ApiBaseUrl"/> points the connector at a server
/// (null: the hub client's default); <see cref="AccountId"/> is the signed-in account's id, the
/// hint for a silent sign-in at the next start.
/// </summary>
internal sealed class ConnectorSettings
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Where the settings live.</summary>
    internal static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BelnotroConnector", "settings.json");

    /// <summary>The server's base address, e.g. <c>https://app.example</c>; null for the default.</summary>
    public string? ApiBaseUrl { get; set; }

    /// <summary>The signed-in account's id (MSAL's HomeAccountId); null when signed out.</summary>
    public string? AccountId { get; set; }

    /// <summary>The saved settings; defaults when there is no file or it cannot be read.</summary>
    public static ConnectorSettings Load()
    {
        try
        {
            var path = FilePath;
            if (!File.Exists(path)) return new ConnectorSettings();
            return JsonSerializer.Deserialize<ConnectorSettings>(File.ReadAllText(path), Json) ?? new ConnectorSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new ConnectorSettings();
        }
    }

    /// <summary>Writes the settings, replacing the file whole.</summary>
    public void Save()
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
        if (File.Exists(path)) File.Delete(path);
        File.Move(temp, path);
    }
}
