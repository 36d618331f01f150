using System.Runtime.CompilerServices;
using Xunit;

// Program.language and LicenseService hold process-wide state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeskPet.Tests;

internal static class TestSetup
{
    /// <summary>Every test writes under its own temporary folder: on Linux LocalApplicationData follows XDG_DATA_HOME.</summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "deskpet-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    public static string NewFolder()
    {
        string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
