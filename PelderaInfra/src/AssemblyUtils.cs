/*
 * Reads embedded resources and assembly-level attributes from the assembly that calls these
 * methods, not from this library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Peldera.Infra;

public static class AssemblyUtils
{
    public static Stream GetEmbeddedResource(string relativePath)
    {
        Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);

        var assembly = Assembly.GetCallingAssembly();

        // Resource names use dots for folders, so "Data\a.json" matches a name such as
        // "My.App.Data.a.json"; the first suffix match wins, and when nothing matches a
        // FileNotFoundException is thrown.
        return assembly.GetManifestResourceNames()
            .Where(s => s.EndsWith(relativePath.Replace('\\', '.')))
            .FirstOrNone()
            .Case(
                s => assembly.GetManifestResourceStream(s),
                () => throw new
                    FileNotFoundException(
                        $"{nameof(GetEmbeddedResource)} failed [{nameof(relativePath)}={relativePath}]"));
    }

    public static IReadOnlyCollection<T>
        GetCustomAssemblyAttribute<T>() =>
        Assembly.GetCallingAssembly().GetCustomAttributes(typeof(T), false).Cast<T>().ToList();
}
