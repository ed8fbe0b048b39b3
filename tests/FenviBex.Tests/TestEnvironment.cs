using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenviBex.Tests;

/// <summary>Points the program's data root and secret vault at folders of this test run.</summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "fenvibex-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("PDV_DATA_ROOT", Root);
        Environment.SetEnvironmentVariable("PDV_SECURE_DIR", Path.Combine(Root, "secure"));
    }
}
