/*
 * Keeps two concurrent maps, one from instrument id to SFZ path and one from path to parsed
 * SfzFile, so a path is parsed on its first GetOrParse request and later requests reuse the
 * result. Parsing gets `Define` values from a nearby `*.bank.xml` file, found by LoadBankDefines.
 * The static helpers need no cache state: they list groups, pair groups with master opcodes, merge
 * CC maps and resolve sample paths.
 */
using System.Collections.Concurrent;
using System.Xml.Linq;
using Tortarix.FileFormats.Sfz;
using Tortarix.FileFormats.Sfz.DTO;

namespace Tortarix.Audio.Sfz.Cache;

internal sealed class SfzFileCache
{
    private readonly ConcurrentDictionary<string, string> _instrumentPaths = new();
    private readonly ConcurrentDictionary<string, SfzFile> _parsedFiles = new();

    public ICollection<string> InstrumentIds => _instrumentPaths.Keys;

    /// <summary>
    /// Yields top-level groups first, then each master's groups in master order.
    /// </summary>
    public static IEnumerable<SfzGroup> AllGroups(SfzFile sfz)
    {
        foreach (var group in sfz.Groups)
            yield return group;

        foreach (var master in sfz.Masters)
        foreach (var group in master.Groups)
            yield return group;
    }

    /// <summary>
    /// Ordinals run from 0 across the whole list, e.g. masters holding 2 and 1 groups give ordinals
    /// 0, 1, 2. If any master exists, top-level groups are not added.
    /// </summary>
    public static List<(IReadOnlyList<OpCode>? MasterOpcodes, SfzGroup Group, int Ordinal)> BuildGroupPairs(SfzFile sfz)
    {
        var pairs = new List<(IReadOnlyList<OpCode>?, SfzGroup, int)>();
        var ordinal = 0;

        if (sfz.Masters.Count > 0)
        {
            foreach (var master in sfz.Masters)
            foreach (var group in master.Groups)
                pairs.Add((master.Opcodes, group, ordinal++));
        }
        else
        {
            foreach (var group in sfz.Groups)
                pairs.Add((null, group, ordinal++));
        }

        return pairs;
    }

    public SfzFile GetOrParse(string path)
    {
        return _parsedFiles.GetOrAdd(path, p =>
        {
            var defines = LoadBankDefines(p);
            return new SfzParser().Parse(p, defines);
        });
    }

    public void LoadInstrument(string instrumentId, string sfzPath)
    {
        _instrumentPaths[instrumentId] = sfzPath;
    }

    /// <summary>
    /// Live values override defaults per CC, e.g. defaults {7: 0.8, 10: 0.5} and live {7: 0.3} give
    /// {7: 0.3, 10: 0.5}. If either map is null, the other instance is returned as is.
    /// </summary>
    public static IReadOnlyDictionary<int, float>? MergeCcState(
        IReadOnlyDictionary<int, float>? defaults,
        IReadOnlyDictionary<int, float>? live)
    {
        if (live == null) return defaults;
        if (defaults == null) return live;

        var merged = new Dictionary<int, float>(defaults);
        foreach (var (cc, value) in live) merged[cc] = value;
        return merged;
    }

    /// <summary>
    /// Both slash styles are mapped to the platform separator first. A rooted sample path is
    /// returned without GetFullPath. Otherwise, GetFullPath collapses segments such as ".." in the
    /// combined path.
    /// </summary>
    public static string ResolveSamplePath(string baseDir, string? defaultPath, string sample)
    {
        sample = sample.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(sample)) return sample;
        if (defaultPath == null) return Path.GetFullPath(Path.Combine(baseDir, sample));
        return Path.GetFullPath(Path.Combine(baseDir, defaultPath, sample));
    }

    public bool TryGetPath(string instrumentId, out string sfzPath)
    {
        // Returns false for a registered id whose file no longer exists on disk.
        return _instrumentPaths.TryGetValue(instrumentId, out sfzPath!) && File.Exists(sfzPath);
    }

    public void UnloadInstrument(string instrumentId)
    {
        _instrumentPaths.TryRemove(instrumentId, out _);
    }

    private static Dictionary<string, string>? LoadBankDefines(string sfzPath)
    {
        var dir = Path.GetDirectoryName(sfzPath);
        // Checks the SFZ's own folder and at most two parent folders. The first folder holding any
        // bank file ends the search, and only its first file is read.
        for (var depth = 0; depth < 3 && dir != null; dir = Path.GetDirectoryName(dir), depth++)
        {
            var bankFiles = Directory.GetFiles(dir, "*.bank.xml");
            if (bankFiles.Length == 0) continue;

            try
            {
                // XML declarations are removed and the text is wrapped in a root element, so
                // several top-level elements still parse as one document.
                var text = File.ReadAllText(bankFiles[0])
                    .Replace("<?xml version=\"1.0\" ?>", "")
                    .Replace("<?xml version=\"1.0\"?>", "");

                // Defines missing a name or value are skipped. A duplicate name makes ToDictionary
                // throw, which the catch turns into null.
                var defines = XDocument.Parse("<root>" + text + "</root>")
                    .Descendants("Define")
                    .Select(el => (name: el.Attribute("name")?.Value, value: el.Attribute("value")?.Value))
                    .Where(d => d.name != null && d.value != null)
                    .ToDictionary(d => d.name!, d => d.value!);

                return defines.Count > 0 ? defines : null;
            }
            catch
            {
                // A failed read or parse returns null and does not go on to search higher folders.
                return null;
            }
        }

        return null;
    }
}
