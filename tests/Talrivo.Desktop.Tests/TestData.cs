using System;
using System.IO;
using System.Runtime.CompilerServices;
using Talrivo.Desktop.Data;
using Xunit;

// The program's classes keep their state in statics (database path, settings), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talrivo.Desktop.Tests;

/// <summary>Points the program's data folder at a temporary folder and hands out fresh databases.</summary>
internal static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "talrivo-tests-" + Guid.NewGuid().ToString("N"));

    // LocalApplicationData is XDG_DATA_HOME on Linux: the licence file and the default database land here.
    [ModuleInitializer]
    internal static void UseTemporaryProfile()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    /// <summary>An empty database in a folder of its own, migrated and in use.</summary>
    public static string FreshDb()
    {
        var path = Path.Combine(Root, Guid.NewGuid().ToString("N"), "talrivo.db");
        Db.UseFile(path);
        Db.Initialize();
        return path;
    }
}
