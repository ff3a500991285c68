/*
 * Creates, deletes and empties directories on disk and computes a file path relative to a root
 * folder. Clean reuses DeleteIfExists, so emptying is a recursive delete followed by a fresh
 * create.
 */
using System;
using System.IO;

namespace Peldera.Infra;

public static class DirectoryUtils
{
    public static void CreateIfNotExists(string directoryPath)
    {
        Ensure.NotNullOrWhitespace(nameof(directoryPath), directoryPath);

        if (!Directory.Exists(directoryPath))
            Directory.CreateDirectory(directoryPath);
    }

    public static void DeleteIfExists(string directoryPath)
    {
        Ensure.NotNullOrWhitespace(nameof(directoryPath), directoryPath);

        // Deletion is recursive and removes all contents.
        if (Directory.Exists(directoryPath))
            Directory.Delete(directoryPath, true);
    }

    public static void Clean(string directoryPath)
    {
        Ensure.NotNullOrWhitespace(nameof(directoryPath), directoryPath);

        DeleteIfExists(directoryPath);
        Directory.CreateDirectory(directoryPath);
    }

    public static string GetRelativeFilePath(string filePath, string rootDirectory)
    {
        // Backslashes become slashes so that Windows-style and forward-slash paths compare alike.
        string rootNormalized = NormalizePath(rootDirectory);
        string pathNormalized = NormalizePath(filePath);

        int index = (pathNormalized + "/").IndexOf(rootNormalized.TrimEnd('/') + "/", StringComparison.InvariantCultureIgnoreCase);
        // Root must be a whole-folder prefix of the path, compared case-insensitively, or this fails.
        Ensure.That($"{nameof(rootDirectory)} must be at the start of {nameof(filePath)}", index == 0);

        // Example: root "C:\data" and file "C:\data\sub\a.txt" normalize to "C:/data" and
        // "C:/data/sub/a.txt"; cutting 7 characters and then the leading slash gives "sub/a.txt".
        return pathNormalized.Substring(rootNormalized.Length).TrimStart('/');
    }

    private static string NormalizePath(string path)
    {
        return path.Replace(@"\", "/").Replace("//", "/");
    }
}
