/*
 * Decides whether this copy is licensed. A licence is a name, an email and a key; the key is an
 * ECDSA P-256 signature over the name and email, checked offline against the public key below.
 * netconfig.bin, beside the program, lists revoked keys: the four bytes "NXBL", a little-endian
 * 32-bit count, then that many SHA-256 digests of the revoked key texts. An accepted licence is
 * saved in the user's application-data folder and read back at each start, where it counts only
 * while it still verifies and is not revoked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NexusPacketSniffer;

public enum LicenseResult
{
    Invalid,
    Blacklisted,
    Success
}

public class LicenseManager
{
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYSi18HTRsYJaq0Lry/c3eclmPli1jR3pvLnpFgd3EQPnsk+vngCPlCw3uq+u4psE5KFk5AIXQxl7P9TedoQdJw==";
    private static readonly byte[] BlacklistMagic = Encoding.ASCII.GetBytes("NXBL");

    private readonly HashSet<string> _revoked = new();
    private readonly string _licensePath;

    public bool IsBlacklistValid { get; }
    public bool IsLicensed { get; private set; }
    public string LicenseName { get; private set; } = "";
    public string LicenseEmail { get; private set; } = "";

    /// <summary>
    /// Reads the blacklist and any saved licence; the program itself passes no paths and gets
    /// netconfig.bin beside it and license.dat in its application-data folder.
    /// </summary>
    public LicenseManager(string? blacklistPath = null, string? licensePath = null)
    {
        blacklistPath ??= Path.Combine(AppContext.BaseDirectory, "netconfig.bin");
        _licensePath = licensePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nexus Packet Sniffer", "license.dat");

        IsBlacklistValid = LoadBlacklist(blacklistPath);

        if (File.Exists(_licensePath))
        {
            var lines = File.ReadAllLines(_licensePath);
            if (lines.Length == 3 && Check(lines[0], lines[1], lines[2]) == LicenseResult.Success)
            {
                IsLicensed = true;
                LicenseName = lines[0];
                LicenseEmail = lines[1];
            }
        }
    }

    private bool LoadBlacklist(string path)
    {
        if (!File.Exists(path)) return false;
        byte[] data = File.ReadAllBytes(path);
        if (data.Length < 8 || !data.AsSpan(0, 4).SequenceEqual(BlacklistMagic)) return false;
        long count = BitConverter.ToUInt32(data, 4);
        if (data.Length != 8 + count * 32) return false;
        for (int i = 8; i < data.Length; i += 32)
        {
            _revoked.Add(Convert.ToHexString(data, i, 32));
        }
        return true;
    }

    /// <summary>
    /// Checks an entered licence; a good one is saved and counts from now on. An empty field is
    /// invalid, and the blacklist is checked before the signature.
    /// </summary>
    public LicenseResult Activate(string name, string email, string key)
    {
        name = name.Trim();
        email = email.Trim();
        key = key.Trim();
        var result = Check(name, email, key);
        if (result == LicenseResult.Success)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_licensePath)!);
            File.WriteAllLines(_licensePath, new[] { name, email, key });
            IsLicensed = true;
            LicenseName = name;
            LicenseEmail = email;
        }
        return result;
    }

    private LicenseResult Check(string name, string email, string key)
    {
        if (name.Length == 0 || email.Length == 0 || key.Length == 0) return LicenseResult.Invalid;
        if (_revoked.Contains(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))))
        {
            return LicenseResult.Blacklisted;
        }

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(key);
        }
        catch (FormatException)
        {
            return LicenseResult.Invalid;
        }
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        bool verified = ecdsa.VerifyData(Encoding.UTF8.GetBytes(name + "\n" + email), signature, HashAlgorithmName.SHA256);
        return verified ? LicenseResult.Success : LicenseResult.Invalid;
    }
}
