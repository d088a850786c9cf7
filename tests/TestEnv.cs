global using Xunit;
using System.Runtime.CompilerServices;

// Api, Settings and AiStore are static: the tests share them, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalvaRel.Tests;

static class TestEnv
{
    public static readonly string Home = Directory.CreateTempSubdirectory("zalvarel-tests").FullName;

    /// Settings, Downloads and the download cache go to a temporary folder before anything touches them (../shared/NOTES.md).
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("TMPDIR", Home);
    }
}
