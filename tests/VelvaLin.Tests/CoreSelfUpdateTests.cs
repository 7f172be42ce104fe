/*
 * Builds a SelfUpdater over UpdaterMirror, which serves two mirrors, a and b, from memory. Each
 * has launcher/version.json (version, size, SHA-256) and launcher/VelvaLin.exe. The running
 * version is 1.0.0 and the exe lies in a TempDir. The first test takes the update from b while a
 * is down: it replaces the exe, keeps the old one as .old, then cleans up. The second test checks
 * that the same version, or a download whose hash is wrong, leaves the exe as it was.
 */
using System.Security.Cryptography;
using System.Text;
using VelvaLin.Core.Services.SelfUpdater;
using Xunit;

namespace VelvaLin.Tests;

/// <summary>
/// Launcher self-update over the updater's own remote-file client and mirror order, as AppServices
/// hands them to SelfUpdater; the mirrors are an in-memory handler.
/// </summary>
public sealed class CoreSelfUpdateTests
{
    private static readonly byte[] OldExe = Encoding.ASCII.GetBytes("old launcher");
    /// <summary>
    /// Random bytes, so only this exact content matches the SHA-256 in the descriptor.
    /// </summary>
    private static readonly byte[] NewExe = RandomNumberGenerator.GetBytes(300_000);

    [Fact]
    public async Task CheckDownloadApply_ThenCleanUp()
    {
        using var dir = new TempDir();
        var exe = Path.Combine(dir.Path, "VelvaLin.exe");
        File.WriteAllBytes(exe, OldExe);
        var updater = Create(dir, Descriptor("2.1.0", NewExe), NewExe, exe, firstMirrorDown: true);
        var progress = new List<SelfUpdateProgress>();

        // 2.1.0 is newer than the running 1.0.0, so CheckAsync returns it.
        Assert.Equal(new Version(2, 1, 0), await updater.CheckAsync());
        Assert.True(await updater.CheckAndApplyAsync(new SyncProgress(progress.Add)));

        Assert.Equal(NewExe, File.ReadAllBytes(exe));
        Assert.Equal(OldExe, File.ReadAllBytes(exe + ".old"));
        // The first report carries no percentage, the last one 100, and every report names 2.1.0.
        Assert.Null(progress[0].Percent);
        Assert.Equal(100, progress[^1].Percent);
        Assert.All(progress, p => Assert.Equal(new Version(2, 1, 0), p.Version));

        updater.CleanupAfterUpdate();
        // After cleanup the .old copy is gone and only VelvaLin.exe matches the pattern.
        Assert.Equal([exe], Directory.GetFiles(dir.Path, "VelvaLin.exe*"));
    }

    [Theory]
    [InlineData("1.0.0", false)] // same version as running: nothing to do
    [InlineData("2.1.0", true)]  // the downloaded exe does not match its SHA-256
    public async Task NoUpdate_OrCorruptDownload_LeavesTheExeAlone(string version, bool corrupt)
    {
        using var dir = new TempDir();
        var exe = Path.Combine(dir.Path, "VelvaLin.exe");
        File.WriteAllBytes(exe, OldExe);
        // Reversed bytes keep the size but change the SHA-256, so only the hash check can reject
        // them.
        var served = corrupt ? NewExe.Reverse().ToArray() : NewExe;
        var updater = Create(dir, Descriptor(version, NewExe), served, exe, firstMirrorDown: false);
        var progress = new List<SelfUpdateProgress>();

        Assert.False(await updater.CheckAndApplyAsync(new SyncProgress(progress.Add)));

        Assert.Equal(OldExe, File.ReadAllBytes(exe));
        Assert.Equal([exe], Directory.GetFiles(dir.Path, "VelvaLin.exe*"));
        // Progress is reported only when a download started: not for the same version, but for the
        // corrupt one.
        Assert.Equal(corrupt, progress.Count > 0);
    }

    // Mirror a serves nothing when it is down; b always serves the descriptor and the exe.
    private static SelfUpdater Create(TempDir dir, string descriptor, byte[] served, string exe, bool firstMirrorDown)
    {
        const string root = "http://127.0.0.1:5098/";
        var mirror = new UpdaterMirror();
        // When a is down, nothing is served under its URLs, so every request to a fails.
        foreach (var name in firstMirrorDown ? ["b"] : new[] { "a", "b" })
        {
            mirror.Serve(root + name + "/launcher/version.json", descriptor);
            mirror.Serve(root + name + "/launcher/VelvaLin.exe", served);
        }
        // The updater config lists mirror a before b. Compose returns the services whose mirror
        // order and remote-file client are given to SelfUpdater.
        var services = mirror.Compose(
            "{\"manifestUrl\":\"manifest.json\",\"mirrors\":[{\"name\":\"a\",\"baseUrl\":\"" + root + "a/\"}," +
            "{\"name\":\"b\",\"baseUrl\":\"" + root + "b/\"}]}", dir.Path);
        // Arguments: the mirror base URLs as strings, the remote-file client, the running version
        // 1.0.0 and the exe path.
        return new SelfUpdater(
            () => services.GetOrderedMirrors().Select(m => m.BaseUri.ToString()).ToList(),
            services.RemoteFiles, new Version(1, 0, 0), () => exe);
    }

    private static string Descriptor(string version, byte[] exe) =>
        $$"""{"version":"{{version}}","size":{{exe.Length}},"sha256":"{{Convert.ToHexStringLower(SHA256.HashData(exe))}}"}""";

    private sealed class SyncProgress(Action<SelfUpdateProgress> report) : IProgress<SelfUpdateProgress>
    {
        public void Report(SelfUpdateProgress value) => report(value);
    }
}
