/*
 * Runs GameLauncher and GameProcessDetector against a FakeBackend and a client folder built at run
 * time. The tests then check the arguments the script wrote to system/args.txt, the body of the
 * login-token request, and whether the running process is seen. KillUnder in the finally block
 * ends the started process even when an assert fails. The second test checks that a missing l2.exe
 * throws FileNotFoundException before any backend request.
 */
using System.Diagnostics;
using System.Net;
using VelvaLin.Core.Services;
using VelvaLin.Core.Services.ConfigStore;
using VelvaLin.Game.Services;
using Xunit;

namespace VelvaLin.Tests;

/// <summary>
/// Game launch through GameLauncher. The client is a stand-in: <c>system/l2.exe</c> is a shell
/// script that writes its arguments down and then becomes a copy of <c>sleep</c> kept in the same
/// folder, so a process whose image lies under the client folder really runs. Linux/macOS only.
/// </summary>
public sealed class CoreGameTests
{
    [Fact]
    public async Task Launch_WithAndWithoutAccount_AndTellItRuns()
    {
        // Returns at once on Windows, so the test passes there without running; the shell script
        // and Unix file mode need Linux or macOS.
        if (OperatingSystem.IsWindows()) return;
        using var dir = new TempDir();
        var client = FakeClient(dir.Path);
        var config = new ConfigStore(Path.Combine(dir.Path, "settings.json"));
        config.Settings.GameClientPath = client;
        config.Settings.GameLanguage = "ru";
        // The token fields game_login, game_pass, login_server_host and port come back as the
        // account=, password=, ip= and port= arguments in the expected lines.
        var backend = new FakeBackend().On("POST /api/game/login-token", HttpStatusCode.OK, new
        {
            game_login = "hero", game_pass = "one-time", login_server_host = "127.0.0.1", port = 2106,
        });
        var launcher = new GameLauncher(backend.Client(), config);
        var detector = new GameProcessDetector(launcher);
        var args = Path.Combine(client, "system", "args.txt");

        try
        {
            Assert.False(launcher.IsClientRunning());

            await launcher.LaunchAsync("hero");
            // The launch call returns before the script has written args.txt, so the test polls.
            Assert.True(await TestSupport.EventuallyAsync(() => File.Exists(args) && launcher.IsClientRunning()));
            Assert.Equal(["account=hero", "password=one-time", "ip=127.0.0.1", "port=2106", "lang=ru"], File.ReadAllLines(args));
            // Single also proves that exactly one backend request was sent.
            Assert.Contains("\"game_account\":\"hero\"", backend.Requests.Single().Body);
            Assert.Contains("\"strict\":", backend.Requests.Single().Body);
            Assert.True(detector.IsGameRunning(client));

            KillUnder(client);
            Assert.True(await TestSupport.EventuallyAsync(() => !launcher.IsClientRunning()));
            // Deleting args.txt means the next check can only see the file written by the second
            // launch.
            File.Delete(args);

            await launcher.LaunchClientAsync(applyAfterLaunchBehavior: false);
            Assert.True(await TestSupport.EventuallyAsync(() => File.Exists(args) && launcher.IsClientRunning(client)));
            // Without an account no token is asked for, so only the language from the settings is
            // passed.
            Assert.Equal(["lang=ru"], File.ReadAllLines(args));
        }
        finally
        {
            KillUnder(client);
        }
    }

    [Fact]
    public async Task Launch_WithoutClient_FailsBeforeAskingForALoginToken()
    {
        using var dir = new TempDir();
        var config = new ConfigStore(Path.Combine(dir.Path, "settings.json"));
        config.Settings.GameClientPath = dir.Path; // no system/l2.exe there
        var backend = new FakeBackend();
        var launcher = new GameLauncher(backend.Client(), config);

        await Assert.ThrowsAsync<FileNotFoundException>(() => launcher.LaunchAsync("hero"));
        await Assert.ThrowsAsync<FileNotFoundException>(() => launcher.LaunchClientAsync());
        Assert.Empty(backend.Requests);
        Assert.False(launcher.IsClientRunning(dir.Path));
        // An empty path and a path with a NUL character must give false, not throw.
        Assert.False(launcher.IsClientRunning(""));
        Assert.False(launcher.IsClientRunning("\0bad"));
    }

    private static string FakeClient(string root)
    {
        var client = Path.Combine(root, "client");
        var system = Directory.CreateDirectory(Path.Combine(client, "system")).FullName;
        // A copy of sleep inside system/ means the running process's image lies under the client
        // folder, which is what KillUnder matches on.
        File.Copy(Which("sleep"), Path.Combine(system, "l2bin"));
        var exe = Path.Combine(system, "l2.exe");
        // The script prints each argument on its own line into args.txt in its working folder. The
        // test expects the file in system/, so the launch must run there. exec then replaces the
        // shell with l2bin 60, which sleeps for 60 seconds.
        File.WriteAllText(exe, "#!/bin/sh\nprintf '%s\\n' \"$@\" > args.txt\nexec ./l2bin 60\n");
        // Mode 0700 makes the script runnable by its owner.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return client;
    }

    /// <summary>
    /// Takes /bin/sleep, else /usr/bin/sleep. First throws if neither exists.
    /// </summary>
    private static string Which(string tool) =>
        new[] { "/bin", "/usr/bin" }.Select(d => Path.Combine(d, tool)).First(File.Exists);

    // Ends only the stand-in processes this test started: those whose image is in its own temp folder.
    private static void KillUnder(string client)
    {
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // Adding the separator keeps a sibling folder such as "client2" from matching.
                    // Reading MainModule can throw for processes of other users; the catch skips
                    // them.
                    if (process.MainModule?.FileName?.StartsWith(client + Path.DirectorySeparatorChar) == true)
                        process.Kill();
                }
                catch (Exception) { }
            }
        }
    }
}
