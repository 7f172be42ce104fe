/*
 * Drives the updater as the launcher composes it, routed through the in-memory UpdaterMirror
 * against a temporary client folder and app-data folder for each test instance. The tests cover
 * parsing options, a fresh install that resumes a leftover part file, mirror ranking and range
 * chunking, falling back to the second mirror, quick versus full verification, zip packages,
 * bandwidth limiting, retries, a full disk, integrity failures, rejected manifests, the
 * game-running guard, patch info and the manifest stamp, and sealing a support report. Each
 * UpdateAsync call composes fresh services, but they share AppData, so state written by one run is
 * visible to the next one.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using VelvaLin.Updater.Diagnostics;
using VelvaLin.Updater.Exceptions;
using VelvaLin.Updater.Manifest;
using VelvaLin.Updater.Models;
using VelvaLin.Updater.Options;
using VelvaLin.Updater.Patching;
using Xunit;

namespace VelvaLin.Tests;

public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// The two mirror bases differ in host and port. UpdaterMirror keys files by absolute URL, so
    /// each mirror is served and failed separately.
    /// </summary>
    private const string A = "http://127.0.0.1:8081/client/";
    private const string B = "http://localhost:8082/client/";

    /// <summary>
    /// Retry delays of 1 and 5 ms keep the retry and fallback tests fast.
    /// </summary>
    private const string TwoMirrors =
        "{\"manifestUrl\":\"manifest.json\",\"mirrors\":[{\"name\":\"a\",\"baseUrl\":\"" + A + "\"}," +
        "{\"name\":\"b\",\"baseUrl\":\"" + B + "\"}],\"retryBaseDelayMs\":1,\"retryMaxDelayMs\":5}";

    /// <summary>
    /// A new root is created for each test instance, and Dispose deletes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("velvalin-updater-").FullName;
    private readonly UpdaterMirror _mirror = new();

    private string Client => Path.Combine(_root, "client");

    private string AppData => Path.Combine(_root, "appdata");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// The same seed always gives the same bytes, and different seeds give different content of the
    /// same length. Integrity tests rely on this, for example seeds 13 and 14 at 1000 bytes.
    /// </summary>
    private static byte[] Bytes(int length, int seed)
    {
        var data = new byte[length];
        new Random(seed).NextBytes(data);
        return data;
    }

    /// <summary>
    /// The progress argument is null, and the services are rebuilt on every call with the same
    /// AppData.
    /// </summary>
    private Task<UpdateResult> UpdateAsync(string json = TwoMirrors, VerifyMode mode = VerifyMode.Full,
        bool download = true, bool gameRunning = false)
        => _mirror.Compose(json, AppData, gameRunning).Updater.UpdateAsync(
            new UpdateRequest { ClientDirectory = Client, Mode = mode, DownloadMismatches = download }, null,
            CancellationToken.None);

    [Fact]
    public void Options_load_with_defaults_and_name_the_bad_field()
    {
        // Fields that are not given fall back to defaults, such as four parallel downloads.
        var options = UpdaterOptionsLoader.Parse(TwoMirrors);
        Assert.Empty(options.Validate());
        Assert.Equal(4, options.MaxParallelDownloads);

        // Loading a file that does not exist does not throw; the missing manifestUrl shows up in
        // Validate instead.
        var missing = UpdaterOptionsLoader.Load(Path.Combine(_root, "none.json"));
        Assert.Contains(missing.Validate(), e => e.Contains("manifestUrl", StringComparison.OrdinalIgnoreCase));

        // A string where a number is expected throws, and the message names the offending field.
        var bad = Assert.Throws<UpdaterConfigurationException>(
            () => UpdaterOptionsLoader.Parse("{\"manifestUrl\":\"m.json\",\n\"maxParallelDownloads\":\"many\"}"));
        Assert.Contains("maxParallelDownloads", bad.Message, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task Install_an_empty_folder_resuming_a_part_then_report_up_to_date()
    {
        var files = new[] { ("system/l2.ini", Bytes(3000, 1)), ("data/big.bin", Bytes(200_000, 2)), ("readme.txt", Bytes(10, 3)) };
        _mirror.Serve(A + "manifest.json", UpdaterMirror.Manifest("1.0.0", files));
        foreach (var (path, data) in files)
            _mirror.Serve(A + path, data);

        // A partial download of the big file left by an earlier run.
        var options = UpdaterOptionsLoader.Parse(TwoMirrors);
        // This ManifestFile is built only to compute the same part-file path the updater will use
        // for data/big.bin.
        var big = new ManifestFile { LocalPath = "data/big.bin", RemotePath = "data/big.bin", Size = 200_000, Hash = UpdaterMirror.Crc(files[1].Item2) };
        var part = PartFileNaming.GetPartPath(PartFileNaming.GetTempDirectory(Path.GetFullPath(Client), options), big);
        Directory.CreateDirectory(Path.GetDirectoryName(part)!);
        // The first 50000 bytes of the real content are left as a part file, so the updater should
        // request the rest with a Range that starts at 50000.
        File.WriteAllBytes(part, files[1].Item2[..50_000]);

        var first = await UpdateAsync();

        Assert.Equal(UpdateOutcome.Updated, first.Outcome);
        foreach (var (path, data) in files)
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(Client, path)));
        Assert.Contains(_mirror.Requests, r => r.Url == A + "data/big.bin" && r.Range?.Ranges.First().From == 50_000);
        // After a successful install, the part file is gone.
        Assert.False(File.Exists(part));

        // The second run finds every file matching the manifest and reports UpToDate.
        var second = await UpdateAsync();
        Assert.Equal(UpdateOutcome.UpToDate, second.Outcome);
    }

    [Fact]
    public async Task Ranking_puts_a_cutting_mirror_last_and_reads_it_in_range_chunks()
    {
        // The manifest is padded with 300000 spaces so the read runs past the 8000-byte cut set on
        // mirror A.
        var manifest = UpdaterMirror.Manifest("1", ("a.bin", Bytes(10, 1))) + new string(' ', 300_000);
        _mirror.Serve(A + "manifest.json", manifest);
        _mirror.Serve(B + "manifest.json", manifest);
        _mirror.CutAfter(A + "manifest.json", 8_000);
        var services = _mirror.Compose(TwoMirrors, AppData);

        // Reranking probes both manifests. A breaks mid-body and is ranked after B, and a chunk
        // size is recorded for A.
        await services.MirrorRanking.RerankAsync(CancellationToken.None);

        Assert.Equal(["b", "a"], services.GetOrderedMirrors().Select(m => m.Name));
        var cut = Assert.Single(services.MirrorRanking.LastResults, r => r.Mirror.Name == "a");
        Assert.NotNull(cut.ChunkBytes);

        var data = Bytes(150_000, 7);
        _mirror.Serve(A + "big.bin", data);
        _mirror.CutAfter(A + "big.bin", 8_000);
        // Every request here must carry a closed range. UpdaterMirror applies a cut only to
        // requests without a Range, so reading in bounded chunks gets the whole 150000 bytes from
        // the cutting mirror.
        await using var content = await services.RemoteFiles.OpenReadAsync(new Uri(A + "big.bin"), 0, CancellationToken.None);
        using var copy = new MemoryStream();
        await content.Stream.CopyToAsync(copy);
        Assert.Equal(data, copy.ToArray());
        Assert.All(_mirror.Requests.Where(r => r.Url == A + "big.bin"), r => Assert.NotNull(r.Range?.Ranges.First().To));
    }

    [Fact]
    public async Task Manifest_comes_from_the_next_mirror_when_the_first_fails_and_reads_UpdateInfo_xml()
    {
        // Only B serves a manifest, so A's 404 forces the fallback. The body is UpdateInfo XML
        // with verifyHash="false", which must be read into the file entry.
        var data = Bytes(100, 5);
        _mirror.Serve(B + "manifest.json",
            $"<UpdateInfo version=\"7\"><Files><File path=\"game/x.dat\" size=\"100\" crc32=\"\" hash=\"{UpdaterMirror.Crc(data)}\" verifyHash=\"false\"/></Files></UpdateInfo>");

        // With downloads off and an empty client, the result is NeedsUpdate, and nothing is
        // fetched.
        var result = await UpdateAsync(download: false);

        Assert.Equal(UpdateOutcome.NeedsUpdate, result.Outcome);
        Assert.Equal("7", result.Manifest!.Version);
        var file = Assert.Single(result.Manifest.Files);
        Assert.False(file.VerifyHash);
        Assert.Contains(_mirror.Requests, r => r.Url == A + "manifest.json");
    }

    [Fact]
    public async Task Quick_check_trusts_the_verify_cache_and_a_full_check_rehashes()
    {
        var data = Bytes(5000, 9);
        _mirror.Serve(A + "manifest.json", UpdaterMirror.Manifest("1", ("l2.dat", data)));
        _mirror.Serve(A + "l2.dat", data);
        Assert.Equal(UpdateOutcome.Updated, (await UpdateAsync()).Outcome);

        // Same size and time, other content: only hashing can see it.
        var path = Path.Combine(Client, "l2.dat");
        // The file is rewritten with different bytes of the same size, and the old write time is
        // restored, so size and time still match the verify cache.
        var stamp = File.GetLastWriteTimeUtc(path);
        File.WriteAllBytes(path, Bytes(5000, 10));
        File.SetLastWriteTimeUtc(path, stamp);

        // Quick trusts the cache and reports UpToDate, while Full rehashes and finds the single
        // HashMismatch.
        Assert.Equal(UpdateOutcome.UpToDate, (await UpdateAsync(mode: VerifyMode.Quick, download: false)).Outcome);
        var full = await UpdateAsync(mode: VerifyMode.Full, download: false);
        Assert.Equal(MismatchReason.HashMismatch, Assert.Single(full.Verification!.Mismatches).Reason);
    }

    [Fact]
    public async Task Zip_packages_are_unpacked_and_checked()
    {
        // The zip holds one entry. The manifest gives the unpacked size and CRC plus packedSize
        // for the zip, and the mirror serves the zip bytes under the file's path.
        var data = Bytes(40_000, 4);
        using var zip = new MemoryStream();
        // Disposing the archive at the end of this block writes the zip's central directory before
        // ToArray copies the bytes.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        await using (var entry = archive.CreateEntry("l2.bin").Open())
            entry.Write(data);
        var packed = zip.ToArray();
        _mirror.Serve(A + "manifest.json",
            $"{{\"files\":[{{\"path\":\"system/l2.bin\",\"size\":{data.Length},\"crc32\":\"{UpdaterMirror.Crc(data)}\",\"packedSize\":{packed.Length}}}]}}");
        _mirror.Serve(A + "system/l2.bin", packed);

        // The Replace turns the first "}]," (the end of the mirrors array) into one that is
        // followed by "packageFormat":"Zip".
        var result = await UpdateAsync(TwoMirrors.Replace("}],", "}],\"packageFormat\":\"Zip\","));

        Assert.Equal(UpdateOutcome.Updated, result.Outcome);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(Client, "system/l2.bin")));
    }

    [Fact]
    public async Task Bandwidth_limit_slows_the_download()
    {
        // At 64 KiB/s, 192 KiB needs about 3 s. The 1.8 s bound is set below that to leave slack
        // for timing.
        var data = Bytes(192 * 1024, 6);
        _mirror.Serve(A + "manifest.json", UpdaterMirror.Manifest("1", ("x.bin", data)));
        _mirror.Serve(A + "x.bin", data);
        var services = _mirror.Compose(TwoMirrors, AppData);
        services.BandwidthLimiter.BytesPerSecond = 64 * 1024;

        var watch = System.Diagnostics.Stopwatch.StartNew();
        var result = await services.Updater.UpdateAsync(new UpdateRequest { ClientDirectory = Client }, null, default);

        Assert.Equal(UpdateOutcome.Updated, result.Outcome);
        Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(1.8), $"took {watch.Elapsed}");
    }

    [Fact]
    public async Task A_cut_connection_resumes_and_5xx_is_retried_then_the_next_mirror_serves()
    {
        // cut.bin breaks after 30000 bytes on A. refused.bin answers 503 fifty times on A but is
        // served normally by B.
        var cut = Bytes(100_000, 11);
        var refused = Bytes(2000, 12);
        _mirror.Serve(A + "manifest.json", UpdaterMirror.Manifest("1", ("cut.bin", cut), ("refused.bin", refused)));
        _mirror.Serve(A + "cut.bin", cut);
        _mirror.CutAfter(A + "cut.bin", 30_000);
        _mirror.Fail(A + "refused.bin", Enumerable.Repeat(HttpStatusCode.ServiceUnavailable, 50).ToArray());
        _mirror.Serve(B + "refused.bin", refused);

        var result = await UpdateAsync();

        Assert.Equal(UpdateOutcome.Updated, result.Outcome);
        Assert.Equal(cut, File.ReadAllBytes(Path.Combine(Client, "cut.bin")));
        // The cut download must resume on A from byte 30000 rather than restart.
        Assert.Contains(_mirror.Requests, r => r.Url == A + "cut.bin" && r.Range?.Ranges.First().From == 30_000);
        // Exactly three attempts go to A for refused.bin before the updater turns to B.
        Assert.Equal(3, _mirror.Requests.Count(r => r.Url == A + "refused.bin"));
        Assert.Contains(_mirror.Requests, r => r.Url == B + "refused.bin");
    }

    [Fact]
    public async Task A_full_disk_fails_the_file_at_once_and_blames_no_mirror()
    {
        // The test needs /dev/full, so it returns early on other systems.
        if (!OperatingSystem.IsLinux()) return;
        var data = Bytes(200_000, 15);
        _mirror.Serve(A + "manifest.json", UpdaterMirror.Manifest("1", ("full.bin", data)));
        _mirror.Serve(A + "full.bin", data);
        _mirror.Serve(B + "full.bin", data);
        var file = new ManifestFile { LocalPath = "full.bin", RemotePath = "full.bin", Size = 200_000, Hash = UpdaterMirror.Crc(data) };
        var part = PartFileNaming.GetPartPath(
            PartFileNaming.GetTempDirectory(Path.GetFullPath(Client), UpdaterOptionsLoader.Parse(TwoMirrors)), file);
        Directory.CreateDirectory(Path.GetDirectoryName(part)!);
        // Writes into the part path go to /dev/full, which fails every write with no space left.
        File.CreateSymbolicLink(part, "/dev/full");   // the part file sits on a disk with no space left

        var result = await UpdateAsync();

        Assert.Equal(UpdateOutcome.Failed, result.Outcome);
        // The failure message must not contain this phrase. Together with the single request to A
        // and none to B, this shows a write failure is not retried or moved to another mirror.
        Assert.DoesNotContain("Обрыв соединения", Assert.Single(result.FailedFiles).Error);
        Assert.Single(_mirror.Requests, r => r.Url == A + "full.bin");
        Assert.DoesNotContain(_mirror.Requests, r => r.Url == B + "full.bin");
    }

    [Fact]
    public async Task Wrong_content_fails_integrity_and_the_interrupted_download_is_recorded()
    {
        // The manifest lists the CRC of the seed-13 bytes, but the mirror serves seed-14 bytes, so
        // the check after download fails.
        var data = Bytes(1000, 13);
        _mirror.Serve(A + "manifest.json", UpdaterMirror.Manifest("2", ("bad.bin", data)));
        _mirror.Serve(A + "bad.bin", Bytes(1000, 14));

        var result = await UpdateAsync();

        Assert.Equal(UpdateOutcome.Failed, result.Outcome);
        Assert.Contains("bad.bin", Assert.Single(result.FailedFiles).Error);
        Assert.False(File.Exists(Path.Combine(Client, "bad.bin")));
        // A fresh composition reads the state file from the shared AppData, where the interrupted
        // download for manifest version 2 was recorded.
        var state = _mirror.Compose(TwoMirrors, AppData).StateStore.Load();
        Assert.Equal("2", state.InterruptedDownload?.ManifestVersion);
    }

    [Theory]
    [InlineData("{\"files\":[{\"path\":\"../evil.dll\",\"size\":1,\"crc32\":\"00000000\"}]}", typeof(UnsafePathException))]
    [InlineData("{\"files\":[{\"path\":\"a\",\"size\":1,\"crc32\":\"00000000\"},}", typeof(ManifestFormatException))]
    [InlineData("{\"files\":[{\"path\":\"huge.bin\",\"size\":999999999999999,\"crc32\":\"00000000\"}]}", typeof(InsufficientDiskSpaceException))]
    public async Task Unsafe_corrupt_or_too_large_manifests_fail(string manifest, Type expected)
    {
        // Only A serves each manifest: one with a path escaping the client folder, one with a
        // trailing comma, and one with a size far beyond any disk.
        _mirror.Serve(A + "manifest.json", manifest);

        var result = await UpdateAsync();

        Assert.Equal(UpdateOutcome.Failed, result.Outcome);
        // Flatten searches the whole exception tree, so the expected type may sit at any depth.
        Assert.Contains(Flatten(result.Error), expected.IsInstanceOfType);
        // A rejected manifest must leave no files in the client folder; a folder that was never
        // created counts as empty.
        Assert.Empty(Directory.Exists(Client) ? Directory.GetFiles(Client, "*", SearchOption.AllDirectories) : []);
    }

    /// <summary>
    /// An AggregateException yields itself followed by each inner exception flattened, and any
    /// other exception yields itself followed by its InnerException chain. For example,
    /// Aggregate(A(inner B)) gives Aggregate, A, B.
    /// </summary>
    private static IEnumerable<Exception> Flatten(Exception? error) => error switch
    {
        null => [],
        AggregateException all => [all, .. all.InnerExceptions.SelectMany(Flatten)],
        _ => [error, .. Flatten(error.InnerException)],
    };

    [Fact]
    public async Task No_update_while_the_game_runs()
    {
        // The guard fails the update with GameRunningException, and a.bin is never requested.
        _mirror.Serve(A + "manifest.json", UpdaterMirror.Manifest("1", ("a.bin", Bytes(10, 1))));

        var result = await UpdateAsync(gameRunning: true);

        Assert.Equal(UpdateOutcome.Failed, result.Outcome);
        Assert.IsType<GameRunningException>(result.Error);
        Assert.DoesNotContain(_mirror.Requests, r => r.Url == A + "a.bin");
    }

    [Fact]
    public async Task Patch_notes_and_manifest_stamp_come_from_the_first_mirror()
    {
        // The notes " Fixes " must come back trimmed to "Fixes".
        _mirror.Serve(A + "patch.json", "{\"version\":3,\"date\":\"2026-12-01T00:00:00Z\",\"notes\":\" Fixes \"}");
        _mirror.Serve(A + "manifest.json", "{}");
        var services = _mirror.Compose(TwoMirrors, AppData);
        // disposeHandler is false so disposing this client leaves the shared mirror handler
        // usable.
        using var http = new HttpClient(_mirror, disposeHandler: false);

        var patch = await PatchInfo.FetchAsync(http, services.Options, services.GetOrderedMirrors(), "install-1", default);
        var stamp = await ManifestStamp.FetchAsync(http, services.Options, services.GetOrderedMirrors(), default);

        Assert.Equal(new PatchInfo(3, DateTimeOffset.Parse("2026-12-01T00:00:00Z"), "Fixes"), patch);
        // The stamp joins with '|' the mirror name "a", a "-" field, the body length 2 of "{}",
        // and the quoted CRC ETag that UpdaterMirror sets.
        Assert.Equal($"a|-|2|\"{UpdaterMirror.Crc("{}"u8.ToArray())}\"", stamp);
        Assert.Contains(_mirror.Requests, r => r.Url == A + "patch.json");
    }

    [Fact]
    public void Support_report_is_sealed_into_a_file_that_opens_with_the_private_key()
    {
        using var rsa = RSA.Create(2048);
        var report = new SupportReport
        {
            ReportId = "r1",
            InstallId = "i1",
            LauncherVersion = "1.0.0",
            Kind = SupportReport.Manual,
            Reason = "download_failed",
            CreatedAt = DateTimeOffset.UnixEpoch,
            Diagnostic = new DiagnosticResult
            {
                StartedUtc = DateTimeOffset.UnixEpoch,
                DurationMs = 5,
                Verdict = ConnectionVerdict.Ok,
                Network = new NetworkEnvironment(),
                Checks = [],
            },
            System = new SupportSystemInfo { Os = "test" },
        };
        var code = SupportReportFile.NewCode();

        // Seal takes the code, key id, public key and report JSON; Open with the private key must
        // give back the same code and key id. The JSON must be byte-for-byte what ToJsonBytes
        // produced.
        var sealedText = SupportReportFile.Seal(code, "k1", rsa.ExportSubjectPublicKeyInfo(), report.ToJsonBytes());
        var opened = SupportReportFile.Open(sealedText, rsa);

        Assert.Equal((code, "k1"), (opened.Code, opened.KeyId));
        Assert.Equal(Encoding.UTF8.GetString(report.ToJsonBytes()), Encoding.UTF8.GetString(opened.Json));
    }
}
