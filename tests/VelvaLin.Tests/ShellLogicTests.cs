using VelvaLin.Updater.Install;
using Xunit;

namespace VelvaLin.Tests;

/// <summary>
/// Each test gets its own temp tree, built in the constructor and deleted in Dispose, because xUnit
/// creates a new instance for every test case.
/// </summary>
public sealed class ShellLogicTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per instance keeps parallel test cases from sharing folders.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "velvalin-shell-" + Guid.NewGuid().ToString("N"));

    public ShellLogicTests()
    {
        // games/
        //   client/system/        — an installed client
        //   two/a/system/, two/b/system/ — two clients side by side
        //   empty/                — a new folder to install into
        Directory.CreateDirectory(Path.Combine(_root, "games", "client", "system"));
        Directory.CreateDirectory(Path.Combine(_root, "two", "a", "system"));
        Directory.CreateDirectory(Path.Combine(_root, "two", "b", "system"));
        Directory.CreateDirectory(Path.Combine(_root, "empty"));
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Theory]
    [InlineData("games/client/system", "games/client")]   // picked the client's own system folder
    [InlineData("games/client", "games/client")]          // picked the client root
    [InlineData("games", "games/client")]                 // picked the folder around a single client
    [InlineData("two", "two")]                            // two clients around: no guessing
    [InlineData("empty", "empty")]                        // a new folder to install into
    [InlineData("missing/new", "missing/new")]            // a folder that does not exist yet
    public void ResolveFindsTheClientRoot(string picked, string expected)
    {
        // The trailing separator checks that Resolve trims it, since the expected path has none.
        var folder = Path.Combine(_root, picked.Replace('/', Path.DirectorySeparatorChar)) + Path.DirectorySeparatorChar;

        var resolved = ClientFolder.Resolve(folder);

        Assert.Equal(Path.Combine(_root, expected.Replace('/', Path.DirectorySeparatorChar)), resolved);
    }
}
