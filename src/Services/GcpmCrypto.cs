/*
 * Checks downloads against the server's hash and opens module envelopes. DecryptEnvelopeFromFile
 * rejects a wrong algorithm name or a key other than 32 bytes before reading the file. It then
 * checks the magic and the version byte, takes the 16-byte tag after them and treats the rest as
 * ciphertext.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CommunityPack.Installer.Models;

namespace CommunityPack.Installer.Services;

/// <summary>
/// Конверт модуля с сервера (AES-256-GCM). Файл: magic "GCPM" + версия + tag + ciphertext; ключ, nonce
/// и AAD приходят отдельно в ModuleDecryptionInfo, так что файл сам по себе не расшифровать.
/// </summary>
public static class GcpmCrypto
{
    private static readonly byte[] EnvelopeMagic = "GCPM"u8.ToArray();
    private const string Algorithm = "AES-256-GCM";
    private const int TagSize = 16;

    /// <summary>Lowercase hex, the form the server's sha256 field is compared against.</summary>
    public static string ComputeSha256HexFile(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    public static byte[] DecryptEnvelopeFromFile(string path, ModuleDecryptionInfo info)
    {
        if (!string.Equals(info.Algorithm?.Trim(), Algorithm, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Неподдерживаемый алгоритм шифрования модуля: {info.Algorithm}");

        var key = Convert.FromBase64String(info.SessionKey);
        if (key.Length != 32)
            throw new InvalidDataException("Неверная длина ключа модуля.");
        var nonce = Convert.FromBase64String(info.Nonce);
        // Blank AAD becomes empty bytes, and it must match what the envelope was sealed with.
        var aad = string.IsNullOrWhiteSpace(info.Aad) ? [] : Encoding.UTF8.GetBytes(info.Aad);

        var data = File.ReadAllBytes(path);
        // Magic 4 + version 1 + tag 16 = 21 bytes, so a file of exactly 21 bytes holds empty
        // ciphertext.
        var headerLength = EnvelopeMagic.Length + 1 + TagSize;
        if (data.Length < headerLength || !data.AsSpan(0, EnvelopeMagic.Length).SequenceEqual(EnvelopeMagic))
            throw new InvalidDataException("Неизвестный формат пакета модуля.");

        var version = data[EnvelopeMagic.Length];
        if (version != 1)
            throw new InvalidDataException($"Неподдерживаемая версия пакета модуля: {version}");

        var tag = data.AsSpan(EnvelopeMagic.Length + 1, TagSize);
        var ciphertext = data.AsSpan(headerLength);
        // GCM adds no padding, so the plaintext is exactly as long as the ciphertext.
        var plaintext = new byte[ciphertext.Length];
        using var aes = new AesGcm(key, TagSize);
        // A changed byte or a wrong key, nonce or AAD fails tag verification and throws instead of
        // returning data.
        aes.Decrypt(nonce, ciphertext, tag, plaintext, aad);
        return plaintext;
    }
}
