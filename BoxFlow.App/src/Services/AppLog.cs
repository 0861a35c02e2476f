/*
 * Appends timestamped lines to per-day files in AppPaths.LogsDir, for example
 * "fbs-yyyy-MM-dd.log", so each kind of log gets a new file every day. Every write goes through
 * Write under one shared lock. IOException and UnauthorizedAccessException are swallowed, so a
 * failed log write never reaches the caller. DeleteOld prunes only the fbs and nomenclature files;
 * error logs are never deleted here.
 */
using System;
using System.IO;
using System.Linq;
using BoxFlow.Data;

namespace BoxFlow.App.Services;

/// <summary>Текстовые журналы на машине: диагностика не должна требовать базы.</summary>
public static class AppLog
{
    private static readonly object Lock = new();

    /// <summary>
    /// The exception's full ToString() is written, followed by a blank line that separates entries.
    /// </summary>
    public static void Error(Exception ex) =>
        Write($"error-{DateTime.Now:yyyy-MM-dd}.log", $"[{DateTime.Now:HH:mm:ss}] {ex}\n\n");

    public static void Fbs(string line) =>
        Write($"fbs-{DateTime.Now:yyyy-MM-dd}.log", $"[{DateTime.Now:HH:mm:ss}] {line}\n");

    /// <summary>Журнал номенклатуры.</summary>
    public static void Nomenclature(string line) =>
        Write($"nomenclature-{DateTime.Now:yyyy-MM-dd}.log", $"[{DateTime.Now:HH:mm:ss}] {line}\n");

    private static void Write(string file, string text)
    {
        try
        {
            // The lock serialises appends from threads in this process, so lines from concurrent
            // writers don't interleave.
            lock (Lock)
                File.AppendAllText(Path.Combine(AppPaths.LogsDir, file), text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Журналы FBS и номенклатуры старше 14 дней — не копятся вечно.</summary>
    public static void DeleteOld()
    {
        try
        {
            foreach (var f in Directory.GetFiles(AppPaths.LogsDir, "fbs-*.log")
                         .Concat(Directory.GetFiles(AppPaths.LogsDir, "nomenclature-*.log")))
                if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-14)) File.Delete(f);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
