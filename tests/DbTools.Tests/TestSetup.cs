using System.Runtime.CompilerServices;

namespace DbTools.Tests;

internal static class TestSetup
{
    /// <summary>Code of the program that runs inside the test process keeps its data in a temp folder.</summary>
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("POLYSTUDIO_DATA_DIR", Directory.CreateTempSubdirectory("dbtools-inproc-").FullName);
}
