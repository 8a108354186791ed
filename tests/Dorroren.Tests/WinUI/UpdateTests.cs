/*
 * Update checks: which versions count as newer, when the hourly timer really checks, how a
 * published manifest is read, and that an unset or unreachable manifest address gives "no answer".
 */
using Dorroren.WinUI.Updates;
using Xunit;

namespace Dorroren.Tests.WinUI;

/// <summary>
/// UpdateTests is in this collection because the last test changes a process-wide environment
/// variable.
/// </summary>
[Collection("DataFolder")]
public class UpdateTests
{
    [Fact]
    public void UpgradeComparesNumbersThenPreRelease()
    {
        // Components are compared as numbers, so 10 beats 9. The shorter "1.10" still counts as
        // newer.
        Assert.True(UpdatePolicy.IsUpgrade("1.9.3", "1.10"));
        // A leading "v" is accepted, and a release is newer than a pre-release of the same
        // numbers.
        Assert.True(UpdatePolicy.IsUpgrade("v2.0.0-beta1", "2.0.0"));
        Assert.False(UpdatePolicy.IsUpgrade("2.0.0", "2.0.0-rc1"));
        // The build suffix after "+" does not make the current version count as different.
        Assert.False(UpdatePolicy.IsUpgrade("1.4.2+abc", "1.4.2"));
        // A version that cannot be parsed is never an upgrade.
        Assert.False(UpdatePolicy.IsUpgrade("1.4.2", "latest"));
    }

    [Fact]
    public void AutoCheckRunsDailyForPublicReleasesOnly()
    {
        var now = new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
        // The arguments are three flags, the current version, the current time and the time of the
        // last check (null means never checked).
        Assert.True(UpdatePolicy.ShouldAutoCheck(true, false, true, "1.0.0", now, null));
        Assert.False(UpdatePolicy.ShouldAutoCheck(true, false, true, "1.0.0", now, now.AddHours(-23)));
        // Exactly 24 hours is enough, while 23 hours in the line above is not.
        Assert.True(UpdatePolicy.ShouldAutoCheck(true, false, true, "1.0.0", now, now.AddHours(-24)));
        Assert.True(UpdatePolicy.ShouldAutoCheck(true, false, true, "1.0.0", now, now.AddDays(3))); // clock went back
        // With the second flag set, or the third flag cleared on the next line, no automatic check
        // happens.
        Assert.False(UpdatePolicy.ShouldAutoCheck(true, true, true, "1.0.0", now, null));
        Assert.False(UpdatePolicy.ShouldAutoCheck(true, false, false, "1.0.0", now, null));
    }

    [Fact]
    public void ManifestResolvesInstallerBesideItAndRejectsIncompleteOnes()
    {
        var at = new Uri("https://updates.example/dorroren/manifest.json");
        var sha = new string('A', 64);
        // The "$$" raw string lets "{{sha}}" interpolate while single braces stay literal JSON.
        // The key "Version" is capitalised while the others are not, so key matching must ignore
        // case.
        var m = UpdateManifest.Parse($$"""{"Version":"1.5.0","notes":"Fixes","installerUrl":"setup-1.5.0.exe","sha256":"{{sha}}"}""", at);
        Assert.NotNull(m);
        Assert.Equal("1.5.0", m.Version);
        // The relative installerUrl is resolved against the manifest's own address.
        Assert.Equal("https://updates.example/dorroren/setup-1.5.0.exe", m.InstallerUrl.ToString());
        // The upper-case hash comes back in lower case.
        Assert.Equal(new string('a', 64), m.Sha256);

        // A manifest without sha256 is rejected. Input that is not JSON, on the next line, also
        // gives null rather than an exception.
        Assert.Null(UpdateManifest.Parse("""{"version":"1.5.0","installerUrl":"setup.exe"}""", at));
        Assert.Null(UpdateManifest.Parse("<html>maintenance</html>", at));
    }

    [Fact]
    public async Task CheckWithoutReachableManifestReturnsNull()
    {
        // The previous value is saved so the finally block can restore it for other tests.
        var previous = Environment.GetEnvironmentVariable(UpdateChecker.AddressVariable);
        try
        {
            Environment.SetEnvironmentVariable(UpdateChecker.AddressVariable, null);
            Assert.Null(await UpdateChecker.FetchManifestAsync());

            // Nothing is expected to answer on this local port, so the connection failure must
            // also give null.
            Environment.SetEnvironmentVariable(UpdateChecker.AddressVariable, "http://localhost:9/manifest.json");
            Assert.Null(await UpdateChecker.FetchManifestAsync());
        }
        finally
        {
            Environment.SetEnvironmentVariable(UpdateChecker.AddressVariable, previous);
        }
    }
}
