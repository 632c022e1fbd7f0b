/*
 * Tests that the licence manager rejects a damaged or absent blacklist file and refuses revoked,
 * malformed or incomplete keys, both at activation and when a saved licence is loaded. Each test
 * uses a fresh temp licence path, so runs do not share licence state.
 */
using NexusPacketSniffer;
using Xunit;

public class LicenseManagerTests
{
    // Revoked in the shipped netconfig.bin.
    const string RevokedKey = "vFZWJzaDGggcRZch1I+JwDyVPZFUBZfsfz+JqyD3FAW1AR2c59bsVAvNsQEW9hqTR+TTq7SkBZlMLVTxrADHIg==";
    static readonly string Shipped = Path.Combine(AppContext.BaseDirectory, "netconfig.bin");

    [Fact]
    public void BlacklistMustBePresentAndWellFormed()
    {
        string damaged = Path.GetTempFileName();
        // Dropping only the last byte means the validity check has to catch truncation, not just a
        // missing file.
        File.WriteAllBytes(damaged, File.ReadAllBytes(Shipped)[..^1]);
        string license = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        Assert.True(new LicenseManager(Shipped, license).IsBlacklistValid);
        Assert.False(new LicenseManager(damaged, license).IsBlacklistValid);
        // A missing blacklist file must report invalid rather than throw.
        Assert.False(new LicenseManager(damaged + ".missing", license).IsBlacklistValid);
    }

    [Fact]
    public void RevokedMadeUpAndIncompleteLicencesAreRefused()
    {
        string license = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "license.dat");
        var manager = new LicenseManager(Shipped, license);

        // Blacklisted despite the leading space means surrounding whitespace must not hide a
        // revoked key.
        Assert.Equal(LicenseResult.Blacklisted, manager.Activate("Ann", "ann@example.com", " " + RevokedKey));
        // Well-formed Base64 that was never issued must give Invalid, not Blacklisted.
        Assert.Equal(LicenseResult.Invalid, manager.Activate("Ann", "ann@example.com", Convert.ToBase64String(new byte[64])));
        Assert.Equal(LicenseResult.Invalid, manager.Activate("Ann", "ann@example.com", "not a key"));
        // An empty name takes precedence, giving Invalid even for a revoked key.
        Assert.Equal(LicenseResult.Invalid, manager.Activate("", "ann@example.com", RevokedKey));
        Assert.False(manager.IsLicensed);
        // None of the refused activations may leave a licence file behind.
        Assert.False(File.Exists(license));

        // A saved licence that is revoked does not count at the next start.
        Directory.CreateDirectory(Path.GetDirectoryName(license)!);
        File.WriteAllLines(license, new[] { "Ann", "ann@example.com", RevokedKey });
        Assert.False(new LicenseManager(Shipped, license).IsLicensed);
    }
}
