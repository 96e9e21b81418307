/*
 * Picks one SFZ file to treat as the root of each immediate subdirectory of an instruments root.
 * Scan walks the package directories, and FindRootSfz searches each one breadth-first, stopping at
 * the shallowest level that holds any .sfz files. SelectRoot breaks ties at that level by how many
 * "<master>" headers each file contains. Packages with no .sfz file anywhere are left out of the
 * result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Tortarix.FileFormats.Sfz;

/// <summary>
/// Discovers SFZ packages within InstrumentDatabase root.
/// </summary>
public static class SfzScanner
{
    public record PackageSfz(string PackageName, string RootSfzPath);

    public static IReadOnlyList<PackageSfz> Scan(string instrumentsRoot)
    {
        var results = new List<PackageSfz>();
        foreach (string packageDir in Directory.EnumerateDirectories(instrumentsRoot))
        {
            string packageName = Path.GetFileName(packageDir);
            string? root = FindRootSfz(packageDir);
            if (root != null)
                results.Add(new PackageSfz(packageName, root));
        }
        return results;
    }

    private static int CountMasterTokens(string path)
    {
        try
        {
            // A file that cannot be read counts as zero, so it loses ties instead of stopping the
            // scan.
            return File.ReadLines(path).Sum(line => CountOccurrences(line, "<master>"));
        }
        catch { return 0; }
    }

    private static int CountOccurrences(string text, string token)
    {
        int count = 0, lastIndex = 0;
        while ((lastIndex = text.IndexOf(token, lastIndex, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            count++;
            lastIndex += token.Length;
        }
        return count;
    }

    private static string? FindRootSfz(string dir)
    {
        var queue = new Queue<string>();
        queue.Enqueue(dir);
        while (queue.Count > 0)
        {
            var candidates = new List<string>();
            // Only the directories of the current depth are drained, so candidates holds files
            // from one level at a time.
            int levelSize = queue.Count;
            for (int i = 0; i < levelSize; i++)
            {
                string current = queue.Dequeue();
                candidates.AddRange(Directory.EnumerateFiles(current, "*.sfz", SearchOption.TopDirectoryOnly));
                foreach (string sub in Directory.EnumerateDirectories(current))
                    queue.Enqueue(sub);
            }
            if (candidates.Count > 0)
                return SelectRoot(candidates);
        }
        return null;
    }

    private static string SelectRoot(List<string> candidates)
    {
        if (candidates.Count == 1) return candidates[0];
        // OrderByDescending is stable, so among equal counts the first-enumerated candidate wins.
        return candidates.OrderByDescending(CountMasterTokens).First();
    }
}
