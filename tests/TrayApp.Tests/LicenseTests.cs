/*
 * Runs LicenseManager.Instance against FakeBackend. Where a test needs a stored licence, it writes
 * license.json straight into the temp data folder, and it sets FakeBackend.Respond to script the
 * server's answer. The expected state and message of each outcome are asserted word for word.
 */
using System.Net;
using System.Text.Json;
using TrayApp.Core;

namespace TrayApp.Tests;

public sealed class LicenseTests : ConfigFolderTest
{
    /// <summary>
    /// The text has the dotted shape of a key, but the local check rejects its signature, as the
    /// second Activate row expects.
    /// </summary>
    private const string KeyShapedText = "FC2024A.eyJwbGFuIjoicHJvIn0.c2lnbmF0dXJl";

    [Fact]
    public async Task NoLicenseOnFile_LaunchIsUnlicensed_AndCheckInLocked()
    {
        Assert.Equal(LicenseState.Unlicensed, (await LicenseManager.Instance.EvaluateAtLaunchAsync()).State);
        Assert.Equal(LicenseState.Locked, (await LicenseManager.Instance.CheckInAsync()).State);
    }

    [Theory]
    [InlineData("not a license key", "That doesn't look like a valid Featherclip license key.")]
    [InlineData(KeyShapedText, "This key's signature doesn't check out - it may be corrupted or fake.")]
    public async Task Activate_IsRefusedByTheLocalCheck_BeforeAnyServer(string keyText, string reason)
    {
        // Counting requests shows that both keys are refused locally, because the responder would
        // accept any request that did reach it.
        int requests = 0;
        FakeBackend.Respond = context => { requests++; return FakeBackend.Reply(context, 200, "{}"); };

        (bool success, string message) = await LicenseManager.Instance.ActivateAsync(keyText);

        Assert.False(success);
        Assert.Equal(reason, message);
        Assert.Equal(0, requests);
    }

    /// <summary>
    /// An "active" answer still gives Unlicensed because the stored key's signature fails the local
    /// check, while "revoked" and "not_found" lock.
    /// </summary>
    [Theory]
    [InlineData("revoked", LicenseState.Locked, "This license has been revoked. Contact support if this seems wrong.")]
    [InlineData("not_found", LicenseState.Locked, "This license could not be found on the server. Contact support if this seems wrong.")]
    [InlineData("active", LicenseState.Unlicensed, "Stored license could not be verified. Please activate again.")]
    public async Task CheckIn_FollowsTheServersAnswer(string status, LicenseState state, string message)
    {
        // The tick baseline is the current tick count, so no restart is seen since the last
        // successful check-in.
        StoreLicense(lastTickCount: Environment.TickCount64);
        FakeBackend.Respond = context => FakeBackend.Reply(context, 200,
            $"{{\"status\":\"{status}\",\"server_time\":{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}}}");

        LicenseCheckResult result = await LicenseManager.Instance.CheckInAsync();

        Assert.Equal(new LicenseCheckResult(state, message), result);
    }

    [Fact]
    public async Task CheckIn_ServerUnreachable_WithNoTickBaseline_Locks()
    {
        // A baseline of 0 leaves the launch check unable to rule out a restart. With the server
        // answering 503, it locks.
        StoreLicense(lastTickCount: 0);
        FakeBackend.Respond = context => FakeBackend.Reply(context, (int)HttpStatusCode.ServiceUnavailable, "{}");

        LicenseCheckResult result = await LicenseManager.Instance.EvaluateAtLaunchAsync();

        Assert.Equal(LicenseState.Locked, result.State);
        Assert.StartsWith("Can't reach the license server, and this machine has restarted", result.Message);
    }

    /// <summary>
    /// The anonymous type's property names become the JSON keys, so they must match what
    /// LicenseManager reads from license.json.
    /// </summary>
    private void StoreLicense(long lastTickCount) =>
        File.WriteAllText(Path.Combine(FeatherclipConfig.GetFeatherclipFolder(), "license.json"), JsonSerializer.Serialize(new
        {
            LicenseKeyText = KeyShapedText,
            KeyId = "FC2024A",
            LastSuccessfulServerUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            LastSuccessfulTickCount64 = lastTickCount,
        }));
}
