/*
 * Encrypts and decrypts module cache files with AES-GCM, using a 32-byte key from DeriveKey that
 * must be the same for EncryptToFile and DecryptFromFile. PRO keys depend on the licensed VIN or
 * device ID and other tiers on the machine and user name, each combined with the server URL, so a
 * file only decrypts when the same inputs are used. DecryptFromFile reads the binary layout
 * EncryptToFile writes, and also accepts a JSON object holding base64 nonce, ciphertext and tag.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CommunityPack.Installer.Models;

namespace CommunityPack.Installer.Services;

/// <summary>Шифрование локального кэша модулей (AES-GCM). Файл: magic + версия + nonce + tag + длина + ciphertext.</summary>
public static class ModuleCacheCrypto
{
    /// <summary>
    /// Written first and compared byte for byte on read to recognise the binary layout.
    /// </summary>
    private static readonly byte[] CacheMagic = "GCPCACHE1"u8.ToArray();
    private const string CacheKeySuffix = "GCP-MODULE-CACHE-v1";
    /// <summary>
    /// Authenticated but never stored in the file; any difference between writer and reader makes
    /// decryption fail.
    /// </summary>
    private const string CacheAad = "gcp-module-cache";

    /// <summary>Для PRO: нормализованный VIN или DeviceId.</summary>
    public static string? NormalizeProCacheIdentity(string? value)
    {
        // The VIN is tried first, matching LicenseService.NormalizeLicenseIdentifier.
        var vin = VinService.NormalizeVin(value);
        if (vin != null) return vin;

        var deviceId = DeviceIdService.Normalize(value);
        if (!DeviceIdService.IsValid(deviceId)) return null;
        return deviceId;
    }

    public static byte[] DeriveKey(string? licenseIdentity, string serverUrl, ModuleTier tier)
    {
        string seed;
        if (tier == ModuleTier.Pro)
        {
            // Without a usable identity a PRO key cannot be built, so the call throws instead of
            // falling back to the machine seed.
            seed = NormalizeProCacheIdentity(licenseIdentity)
                   ?? throw new InvalidOperationException("Для расшифровки PRO-модуля нужен ID устройства или VIN.");
        }
        else
        {
            seed = Environment.MachineName + "|" + Environment.UserName;
        }

        // Trimming and removing trailing '/' give the same key for a URL with or without a
        // trailing slash; SHA-256 then yields 32 bytes, an AES-256 key.
        var material = $"{seed}|{serverUrl.Trim().TrimEnd('/')}|{CacheKeySuffix}";
        return SHA256.HashData(Encoding.UTF8.GetBytes(material));
    }

    public static void EncryptToFile(byte[] plaintext, string destPath, byte[] key)
    {
        // A fresh random 12-byte nonce for each write, so files encrypted with the same key never
        // share a nonce.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];

        using (var aes = new AesGcm(key, 16))
            aes.Encrypt(nonce, plaintext, ciphertext, tag, Encoding.UTF8.GetBytes(CacheAad));

        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
        using var fs = File.Create(destPath);
        using var writer = new BinaryWriter(fs, Encoding.UTF8, leaveOpen: false);
        // Layout: magic, version byte 1, 12-byte nonce, 16-byte tag, 4-byte Int32 length,
        // ciphertext; a 100-byte plaintext gives CacheMagic.Length + 133 bytes.
        writer.Write(CacheMagic);
        writer.Write((byte)1);
        writer.Write(nonce);
        writer.Write(tag);
        writer.Write(ciphertext.Length);
        writer.Write(ciphertext);
    }

    public static byte[] DecryptFromFile(string path, byte[] key)
    {
        using var fs = File.OpenRead(path);
        // A file whose first byte is '{' is read as the JSON form.
        if (LooksLikeLegacyJson(fs))
            return DecryptLegacyJson(fs, key);

        using var reader = new BinaryReader(fs, Encoding.UTF8, leaveOpen: false);
        var magic = reader.ReadBytes(CacheMagic.Length);
        if (!magic.SequenceEqual(CacheMagic))
            throw new InvalidDataException("Неизвестный формат кэша модуля.");

        var version = reader.ReadByte();
        if (version != 1)
            throw new InvalidDataException($"Неподдерживаемая версия кэша модуля: {version}");

        var nonce = reader.ReadBytes(12);
        var tag = reader.ReadBytes(16);
        var length = reader.ReadInt32();
        // Negative or short lengths are rejected before any decryption is attempted.
        if (length < 0)
            throw new InvalidDataException("Неверная длина зашифрованного кэша.");

        var ciphertext = reader.ReadBytes(length);
        if (ciphertext.Length != length)
            throw new InvalidDataException("Зашифрованный кэш модуля обрезан.");

        var plaintext = new byte[ciphertext.Length];
        using var aes = new AesGcm(key, 16);
        // Throws a CryptographicException if the key, nonce, tag, AAD or data differ from what was
        // written, for example when a non-PRO cache is opened under another user name.
        aes.Decrypt(nonce, ciphertext, tag, plaintext, Encoding.UTF8.GetBytes(CacheAad));
        return plaintext;
    }

    private static bool LooksLikeLegacyJson(FileStream fs)
    {
        Span<byte> first = stackalloc byte[1];
        var read = fs.Read(first);
        // Rewinding lets the chosen reader start at byte 0; an empty file reads 0 bytes, goes to
        // the binary path and fails the magic check.
        fs.Position = 0;
        return read == 1 && first[0] == (byte)'{';
    }

    private static byte[] DecryptLegacyJson(FileStream fs, byte[] key)
    {
        using var reader = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: false);
        var json = reader.ReadToEnd();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing property throws, and malformed base64 throws FormatException.
        var nonce = Convert.FromBase64String(root.GetProperty("nonce").GetString()!);
        var ciphertext = Convert.FromBase64String(root.GetProperty("ciphertext").GetString()!);
        var tag = Convert.FromBase64String(root.GetProperty("tag").GetString()!);

        var plaintext = new byte[ciphertext.Length];
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(nonce, ciphertext, tag, plaintext, Encoding.UTF8.GetBytes(CacheAad));
        return plaintext;
    }
}
