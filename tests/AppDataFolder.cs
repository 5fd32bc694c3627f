using Xunit;

// The tests share the process environment (XDG_CONFIG_HOME), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeleprompterApp.Tests;

/// <summary>
/// Points .NET's ApplicationData folder (on Linux, $XDG_CONFIG_HOME) at a fresh temporary folder
/// for one test, so no test reads another's files or the user's.
/// </summary>
public abstract class AppDataFolder : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    protected readonly string Root = Directory.CreateTempSubdirectory("teleprompter-tests-").FullName;

    /// <summary>%APPDATA%\Teleprompter, where the app keeps its files.</summary>
    protected string AppFolder => Path.Combine(Root, "Teleprompter");

    protected AppDataFolder() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
        Directory.Delete(Root, true);
    }
}
