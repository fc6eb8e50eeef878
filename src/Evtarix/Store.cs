using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evtarix;

/// <summary>The saved session and the tunnel config, in the program's folder of local application data.</summary>
public static class Store
{
    public record Session(string? Token, string? DeviceId);

    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalvoLor");
    private static readonly string SessionFile = Path.Combine(Dir, "session.json");

    /// <summary>The tunnel config; its name gives the tunnel service's name.</summary>
    public static readonly string ConfigFile = Path.Combine(Dir, "RalvoLor.conf");

    public static bool HasConfig => File.Exists(ConfigFile);

    public static Session Load()
    {
        try { return JsonSerializer.Deserialize<Session>(File.ReadAllText(SessionFile)) ?? new Session(null, null); }
        catch (Exception e) when (e is IOException or JsonException) { return new Session(null, null); }
    }

    public static void Save(Session session)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(SessionFile, JsonSerializer.Serialize(session));
    }

    public static void ClearSession() => File.Delete(SessionFile);

    public static void WriteConfig(string text)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(ConfigFile, text);
    }

    public static void DeleteConfig() => File.Delete(ConfigFile);

    /// <summary>The WireGuard config for this device, from its private key and the service's "config".</summary>
    public static string BuildConfig(string privateKey, JsonObject config) =>
        $"""
        [Interface]
        PrivateKey = {privateKey}
        Address = {config["address"]}
        DNS = {config["dns"]}

        [Peer]
        PublicKey = {config["publicKey"]}
        AllowedIPs = {config["allowedIps"]}
        Endpoint = {config["endpoint"]}

        """;
}
