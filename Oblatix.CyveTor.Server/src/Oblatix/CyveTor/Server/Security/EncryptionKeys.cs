using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// Hands <see cref="TripleDesCipher"/> its key and IV: from Encryption:Key and Encryption:Iv (base64),
/// else from encryption.json in the data folder, generated the first time.
/// </summary>
public static class EncryptionKeys
{
    private record StoredKeys(string Key, string Iv);

    public static void Load(IConfiguration configuration, string dataFolder)
    {
        var keys = configuration["Encryption:Key"] is { } key && configuration["Encryption:Iv"] is { } iv
            ? new StoredKeys(key, iv)
            : ReadOrCreate(Path.Combine(dataFolder, "encryption.json"));
        TripleDesCipher.SetKey(Convert.FromBase64String(keys.Key));
        TripleDesCipher.SetIv(Convert.FromBase64String(keys.Iv));
    }

    private static StoredKeys ReadOrCreate(string path)
    {
        if (File.Exists(path))
            return JsonSerializer.Deserialize<StoredKeys>(File.ReadAllText(path))!;
        using var tripleDes = TripleDES.Create();
        var keys = new StoredKeys(Convert.ToBase64String(tripleDes.Key), Convert.ToBase64String(tripleDes.IV));
        File.WriteAllText(path, JsonSerializer.Serialize(keys));
        return keys;
    }
}
