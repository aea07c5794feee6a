/*
 * Tests UpdateManager's required-version gate, the UpdateDownloader's fetch and checks,
 * UpdateVerifier and UpdateApplier, all against FakeBackend. Downloads are expected to land in
 * UpdatePaths.UpdatesDirectory, which the tests search to prove that failed attempts leave no
 * file. Tests that use AppContext.BaseDirectory create or delete updater and .old files beside the
 * test binaries and remove what they create.
 */
using System.Net;
using System.Text;
using TrayApp.Core;

namespace TrayApp.Tests;

/// <summary>
/// The update jobs against the native core's stand-in and the tests' fake server. The artifact is
/// signed with the stand-in's update key (stubs/core/update_private.pem).
/// </summary>
public sealed class UpdateTests : ConfigFolderTest
{
    /// <summary>
    /// The test release is a fixed 31-byte ASCII text. ArtifactSha256 is the hash the downloader is
    /// expected to report for it, and ArtifactSignature is the signature the verifier must accept.
    /// </summary>
    private static readonly byte[] Artifact = Encoding.ASCII.GetBytes("Featherclip test release 2.0.0\n");
    private const string ArtifactSignature =
        "EIdsqsr3mNz/tAoqmuKZt9bqNNVppAzTgoEwyySZwIPBPP75FCGhtxDs57HV9BJj+iQfIIg2ZFHnhdy5KC1fAw==";
    private const string ArtifactSha256 = "66ec28c18bd4cdcd2605cf625d65e4f856f53ef713e4492443381555bfba023b";

    /// <summary>
    /// Passing null for sha256 builds a release with no recorded hash; the ! only silences the
    /// nullable warning.
    /// </summary>
    private static AppReleaseInfo Release(string? sha256 = ArtifactSha256) =>
        new("2.0.0", FakeBackend.Url + "/app.zip?download", ArtifactSignature, sha256!);

    /// <summary>
    /// No status code is set, so HttpListener answers 200; the length is set before the body is
    /// written.
    /// </summary>
    private static void ServeArtifact(byte[] bytes) => FakeBackend.Respond = async context =>
    {
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    };

    /// <summary>UpdateManager is one per process and trips its gate once, so its checks run in order here.</summary>
    [Fact]
    public async Task RequiredVersion_TripsTheGateOnce_AndTheLaunchCheckCachesTheRelease()
    {
        // The handler is added to the shared instance, so the count covers only what happens after
        // this line.
        int raised = 0;
        UpdateManager.Instance.UpdateRequiredDetected += () => raised++;

        // Neither the current version nor 0.9.0 requires an update, so the current version must be
        // at least 0.9.0 and below 1.9.0. Then 1.9.0 trips the gate and raises the event once, and
        // 1.9.1 only moves RequiredVersion.
        UpdateManager.Instance.ApplyRequiredVersion(AppVersion.Current);
        UpdateManager.Instance.ApplyRequiredVersion("0.9.0");
        Assert.False(UpdateManager.Instance.IsUpdateRequired);
        UpdateManager.Instance.ApplyRequiredVersion("1.9.0");
        UpdateManager.Instance.ApplyRequiredVersion("1.9.1");
        Assert.Equal(1, raised);
        Assert.Equal("1.9.1", UpdateManager.Instance.RequiredVersion);

        // The launch check takes the app version from this answer as RequiredVersion. Record
        // equality on the release below checks that the URL, signature and hash are kept field for
        // field.
        FakeBackend.Respond = context => FakeBackend.Reply(context, 200,
            $"{{\"app\":{{\"version\":\"2.0.0\",\"download_url\":\"{Release().DownloadUrl}\",\"signature\":\"{ArtifactSignature}\",\"sha256\":\"{ArtifactSha256}\"}},\"server_time\":1}}");
        Assert.True(await UpdateManager.Instance.CheckAtLaunchAsync());
        Assert.Equal("2.0.0", UpdateManager.Instance.RequiredVersion);
        Assert.Equal(Release(), await UpdateManager.Instance.GetAppReleaseForDownloadAsync());
    }

    [Fact]
    public async Task Download_SignedArtifact_IsVerified()
    {
        ServeArtifact(Artifact);

        // The download must be written to a file, verified, and report the artifact's hash; the
        // test deletes that file afterwards.
        DownloadResult result = await new UpdateDownloader().DownloadAndVerifyAsync(Release());

        Assert.Equal(DownloadOutcome.Success, result.Outcome);
        Assert.Equal(Artifact, File.ReadAllBytes(result.VerifiedFilePath!));
        Assert.Equal(ArtifactSha256, result.Sha256Hex);
        File.Delete(result.VerifiedFilePath!);
    }

    [Fact]
    public async Task Download_ThatStalls_ResumesOnTheNextAttempt()
    {
        // The first answer promises all 31 bytes, sends 10 and leaves the response open, so the
        // downloader has to give up on the read itself. The second answer sends bytes 10 to 30 as
        // a 206 whatever the request asked for, so success needs the downloader to keep the first
        // ten bytes.
        int requests = 0;
        FakeBackend.Respond = async context =>
        {
            if (++requests == 1)
            {
                // The first ten bytes, then nothing more: the read stalls.
                context.Response.ContentLength64 = Artifact.Length;
                await context.Response.OutputStream.WriteAsync(Artifact.AsMemory(0, 10));
                await context.Response.OutputStream.FlushAsync();
                return;
            }
            context.Response.StatusCode = 206;
            context.Response.AddHeader("Content-Range", $"bytes 10-{Artifact.Length - 1}/{Artifact.Length}");
            context.Response.ContentLength64 = Artifact.Length - 10;
            await context.Response.OutputStream.WriteAsync(Artifact.AsMemory(10));
            context.Response.Close();
        };

        DownloadResult result = await new UpdateDownloader().DownloadAndVerifyAsync(Release());

        Assert.Equal(DownloadOutcome.Success, result.Outcome);
        // Exactly two requests: one stalled attempt and one resume.
        Assert.Equal(2, requests);
        File.Delete(result.VerifiedFilePath!);
    }

    [Fact]
    public async Task Download_ErrorStatus_IsANetworkError_AndLeavesNoFile()
    {
        // A 500 must be reported as a network error, and no file named from the first 16 hex
        // digits of the hash may remain.
        FakeBackend.Respond = context => FakeBackend.Reply(context, 500, "{}");

        DownloadResult result = await new UpdateDownloader().DownloadAndVerifyAsync(Release());

        Assert.Equal(DownloadOutcome.NetworkError, result.Outcome);
        Assert.Empty(Directory.EnumerateFiles(UpdatePaths.UpdatesDirectory, "app-66ec28c18bd4cdcd.*"));
    }

    [Fact]
    public async Task Download_RedirectedToPlainHttpOnAnotherHost_IsRefused()
    {
        // The machine's own name is not loopback to Uri, though the fake answers on it too.
        string plainHttpUrl = new UriBuilder(Release().DownloadUrl) { Host = Dns.GetHostName() }.Uri.ToString();
        FakeBackend.Respond = context =>
        {
            if (context.Request.Url!.Host != "127.0.0.1")
                return FakeBackend.Reply(context, 200, "{}");
            context.Response.Redirect(plainHttpUrl);
            context.Response.Close();
            return Task.CompletedTask;
        };

        DownloadResult result = await new UpdateDownloader().DownloadAndVerifyAsync(Release());

        Assert.Equal(DownloadOutcome.InvalidAppDownloadUrl, result.Outcome);
    }

    [Fact]
    public async Task Download_TamperedArtifact_FailsVerification_AndLeavesNoFile()
    {
        // The served bytes differ from the signed ones and no hash is recorded, so the signature
        // check alone must reject them. No file named after the version may remain.
        ServeArtifact(Encoding.ASCII.GetBytes("Featherclip test release 6.6.6\n"));

        DownloadResult result = await new UpdateDownloader().DownloadAndVerifyAsync(Release(sha256: null));

        Assert.Equal(DownloadOutcome.VerificationFailed, result.Outcome);
        Assert.Empty(Directory.EnumerateFiles(UpdatePaths.UpdatesDirectory, "app-2.0.0.*"));
    }

    [Fact]
    public async Task Download_PlainHttpToARemoteHost_IsRefused()
    {
        // The with expression copies the release and changes only its URL to plain http on a
        // remote host.
        DownloadResult result = await new UpdateDownloader().DownloadAndVerifyAsync(
            Release() with { DownloadUrl = "http://updates.example.com/app.zip" });

        Assert.Equal(DownloadOutcome.InvalidAppDownloadUrl, result.Outcome);
    }

    [Fact]
    public async Task Download_OverTheSizeCap_IsRefused()
    {
        FakeBackend.Respond = async context =>
        {
            // The declared length is 200 MiB plus one byte, but only one byte is sent before the
            // abort, so TooLarge has to come from the declared length.
            context.Response.ContentLength64 = 200L * 1024 * 1024 + 1;
            await context.Response.OutputStream.WriteAsync(new byte[1]);
            context.Response.Abort();
        };

        DownloadResult result = await new UpdateDownloader().DownloadAndVerifyAsync(Release());

        Assert.Equal(DownloadOutcome.TooLarge, result.Outcome);
    }

    /// <summary>
    /// "AAAA" is valid base64 yet still an encoding failure, so more than the base64 alphabet is
    /// checked. The third row keeps the correct signature but changes the first byte of the
    /// recorded hash, so the file is also checked against the recorded hash.
    /// </summary>
    [Theory]
    [InlineData("not base64!", null, UpdateVerifyOutcome.BadSignatureEncoding)]
    [InlineData("AAAA", null, UpdateVerifyOutcome.BadSignatureEncoding)]
    [InlineData(ArtifactSignature, "00" + "ec28c18bd4cdcd2605cf625d65e4f856f53ef713e4492443381555bfba023b", UpdateVerifyOutcome.Sha256Mismatch)]
    public void VerifyFile_RejectsBadSignaturesAndHashes(string signature, string? recordedSha256, UpdateVerifyOutcome expected)
    {
        // The file is written into the temp data folder so nothing outside the test's folder is
        // touched.
        string file = Path.Combine(FeatherclipConfig.GetFeatherclipFolder(), "app.zip");
        File.WriteAllBytes(file, Artifact);

        Assert.Equal(expected, UpdateVerifier.VerifyFile(file, signature, recordedSha256));
    }

    [Fact]
    public void LaunchApply_WithNoUpdaterBesideTheApp_IsMissingUpdater_EachTime()
    {
        // Any updater beside the test binaries is removed. The second call shows that the first
        // left no state that changes the outcome.
        File.Delete(Path.Combine(AppContext.BaseDirectory, "featherclip_updater.exe"));

        for (int call = 0; call < 2; call++)
            Assert.Equal(ApplyOutcome.MissingUpdater,
                UpdateApplier.LaunchApply("app.zip", ArtifactSignature, ArtifactSha256, () => { }).Outcome);
    }

    [Fact]
    public void LaunchApply_MalformedSignature_IsRefused_WithoutShuttingDown()
    {
        // An empty updater file lets the check for the updater pass, so the malformed signature is
        // what gets refused. The shutdown callback must not run, and the file is deleted so later
        // tests find no updater.
        string updater = Path.Combine(AppContext.BaseDirectory, "featherclip_updater.exe");
        File.WriteAllText(updater, "");
        bool shutdown = false;
        try
        {
            Assert.Equal(ApplyOutcome.BadSignature,
                UpdateApplier.LaunchApply("app.zip", "AAAA", ArtifactSha256, () => shutdown = true).Outcome);
            Assert.False(shutdown);
        }
        finally { File.Delete(updater); }
    }

    [Fact]
    public void Reconcile_WithNoMarker_SweepsOldFiles()
    {
        // With no update marker, reconciling reports nothing to do but must still delete the
        // leftover .old file.
        string old = Path.Combine(AppContext.BaseDirectory, "Featherclip.exe.old");
        File.WriteAllText(old, "");

        Assert.Equal(StartupReconcile.None, UpdateApplier.ReconcileInterruptedUpdate());
        Assert.False(File.Exists(old));
    }
}
