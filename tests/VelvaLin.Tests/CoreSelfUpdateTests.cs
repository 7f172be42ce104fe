using System.Net;
using System.Security.Cryptography;
using System.Text;
using VelvaLin.Core.Services.SelfUpdater;
using VelvaLin.Updater.Composition;
using VelvaLin.Updater.Options;
using Xunit;

namespace VelvaLin.Tests;

/// <summary>
/// Launcher self-update over the updater's own remote-file client and mirror order, as AppServices
/// hands them to SelfUpdater; the mirrors are an in-memory handler.
/// </summary>
public sealed class CoreSelfUpdateTests
{
    private static readonly byte[] OldExe = Encoding.ASCII.GetBytes("old launcher");
    private static readonly byte[] NewExe = RandomNumberGenerator.GetBytes(300_000);

    [Fact]
    public async Task CheckDownloadApply_ThenCleanUp()
    {
        using var dir = new TempDir();
        var exe = Path.Combine(dir.Path, "VelvaLin.exe");
        File.WriteAllBytes(exe, OldExe);
        var mirrors = new Mirrors(Descriptor("2.1.0", NewExe), NewExe, firstMirrorDown: true);
        var updater = Create(dir, mirrors, exe);
        var progress = new List<SelfUpdateProgress>();

        Assert.Equal(new Version(2, 1, 0), await updater.CheckAsync());
        Assert.True(await updater.CheckAndApplyAsync(new SyncProgress(progress.Add)));

        Assert.Equal(NewExe, File.ReadAllBytes(exe));
        Assert.Equal(OldExe, File.ReadAllBytes(exe + ".old"));
        Assert.Null(progress[0].Percent);
        Assert.Equal(100, progress[^1].Percent);
        Assert.All(progress, p => Assert.Equal(new Version(2, 1, 0), p.Version));

        updater.CleanupAfterUpdate();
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
        var served = corrupt ? NewExe.Reverse().ToArray() : NewExe;
        var updater = Create(dir, new Mirrors(Descriptor(version, NewExe), served, firstMirrorDown: false), exe);
        var progress = new List<SelfUpdateProgress>();

        Assert.False(await updater.CheckAndApplyAsync(new SyncProgress(progress.Add)));

        Assert.Equal(OldExe, File.ReadAllBytes(exe));
        Assert.Equal([exe], Directory.GetFiles(dir.Path, "VelvaLin.exe*"));
        Assert.Equal(corrupt, progress.Count > 0);
    }

    private static SelfUpdater Create(TempDir dir, Mirrors handler, string exe)
    {
        var options = new UpdaterOptions
        {
            ManifestUrl = "manifest.json",
            Mirrors =
            {
                new MirrorOptions { Name = "a", BaseUrl = "http://127.0.0.1:5098/a/" },
                new MirrorOptions { Name = "b", BaseUrl = "http://127.0.0.1:5098/b/" },
            },
        };
        var services = UpdaterComposition.Create(options, new UpdaterPaths(dir.Path), innerHandler: handler);
        return new SelfUpdater(
            () => services.GetOrderedMirrors().Select(m => m.BaseUri.ToString()).ToList(),
            services.RemoteFiles, new Version(1, 0, 0), () => exe);
    }

    private static string Descriptor(string version, byte[] exe) =>
        $$"""{"version":"{{version}}","size":{{exe.Length}},"sha256":"{{Convert.ToHexStringLower(SHA256.HashData(exe))}}"}""";

    private sealed class Mirrors(string descriptor, byte[] exe, bool firstMirrorDown) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath;
            if (firstMirrorDown && path.StartsWith("/a/"))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
            HttpContent? content = path.EndsWith("/launcher/version.json") ? new StringContent(descriptor)
                : path.EndsWith("/launcher/VelvaLin.exe") ? new ByteArrayContent(exe)
                : null;
            return Task.FromResult(content is null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
        }
    }

    private sealed class SyncProgress(Action<SelfUpdateProgress> report) : IProgress<SelfUpdateProgress>
    {
        public void Report(SelfUpdateProgress value) => report(value);
    }
}
