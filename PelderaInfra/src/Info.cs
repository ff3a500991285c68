/*
 * Exposes facts about the running process, each read once on first use of the class and then
 * cached. ProcessFilePath and Version can be null when no main module or entry assembly is found.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace Peldera.Infra;

public static class Info
{
    public static string ProcessDirectoryPath { get; } =
        AppDomain.CurrentDomain.BaseDirectory;

    public static string ProcessFilePath { get; } =
        Process.GetCurrentProcess().MainModule?.FileName;

    public static int ProcessId { get; } =
        Process.GetCurrentProcess().Id;

    public static string ProcessName { get; } =
        Process.GetCurrentProcess().ProcessName;

    public static Version Version { get; } =
        Assembly.GetEntryAssembly()?.GetName().Version;
}
