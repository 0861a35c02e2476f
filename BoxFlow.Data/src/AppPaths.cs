/*
 * Resolves once per process where the database and logs live, using an environment override or the
 * per-user local application data folder.
 */
namespace BoxFlow.Data;

using System;
using System.IO;

public static class AppPaths
{
    public static string DataDir { get; }

    public static string DatabaseFile => Path.Combine(DataDir, "boxflow.db");

    public static string LogsDir => Path.Combine(DataDir, "logs");

    static AppPaths()
    {
        var env = Environment.GetEnvironmentVariable("BOXFLOW_DATA_DIR");
        // An unset or empty variable falls back to LocalApplicationData/BoxFlow; nothing here
        // creates the folder.
        DataDir = (env != null && env.Length > 0) ? env : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BoxFlow");
    }
}
