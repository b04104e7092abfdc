using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CloudBridgeClient.Models;

namespace CloudBridgeClient.Services;

/// <summary>
/// Loads and saves <see cref="ClientSettings"/> as JSON under %APPDATA%\Danline\CloudBridge.
/// The API key is protected with Windows DPAPI (per-user) before it touches disk.
/// </summary>
public static class SettingsStore
{
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixnomex", "CloudBridge");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>Constant DPAPI entropy so another process running as the same user cannot
    /// decrypt the key by calling Unprotect without knowing this application's scheme.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Ixnomex.CloudBridgeClient.v1");

    public static ClientSettings Load()
    {
        try
        {
            // A missing file, unreadable JSON or a null result all lead to fresh defaults with a
            // new identifier, and that identifier is not saved here.
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                var settings = JsonSerializer.Deserialize<ClientSettings>(json);
                if (settings != null)
                {
                    // The identifier must exist before the first connection attempt; generate one
                    // if it is missing so that the user does not have to fill it in manually.
                    if (string.IsNullOrWhiteSpace(settings.Identifier))
                    {
                        settings.Identifier = NewIdentifier();
                        // Saving immediately keeps the generated identifier stable across
                        // restarts.
                        Save(settings);
                    }
                    return settings;
                }
            }
        }
        catch (Exception ex)
        {
            FileLogger.Error("Failed to load settings", ex);
        }

        return new ClientSettings { Identifier = NewIdentifier() };
    }

    public static void Save(ClientSettings settings)
    {
        Directory.CreateDirectory(Folder);
        var options = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, options));
    }

    /// <summary>
    /// Example: machine "DESK01" gives "DESK01-3f2a9c1b", the first eight hex characters of a new
    /// GUID.
    /// </summary>
    private static string NewIdentifier() => Environment.MachineName + "-" + Guid.NewGuid().ToString()[..8];

    public static string? UnprotectApiKey(ClientSettings settings)
    {
        // A missing key and a key that fails to decrypt both return null, so callers cannot tell
        // them apart.
        if (string.IsNullOrWhiteSpace(settings.ProtectedApiKey)) return null;
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(settings.ProtectedApiKey),
                                                Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex)
        {
            FileLogger.Error("Failed to decrypt API key", ex);
            // The failure is logged and the caller sees no key rather than an exception.
            return null;
        }
    }

    public static void SetApiKey(ClientSettings settings, string apiKey)
    {
        // Blank input clears the stored key instead of protecting an empty string.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            settings.ProtectedApiKey = null;
            return;
        }
        // The key is trimmed, so pasted surrounding whitespace is never stored.
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(apiKey.Trim()),
                                          Entropy, DataProtectionScope.CurrentUser);
        settings.ProtectedApiKey = Convert.ToBase64String(bytes);
    }
}
