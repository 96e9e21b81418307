using System.Reflection;
using Tortarix.Audio.Vst3;

namespace Tortarix.Tests.Audio;

/// <summary>
/// A native host double that records every call. Init succeeds; the Load calls hand out ids from
/// 1 and remember the path of each; every other call returns its type's default.
/// </summary>
public class RecordingHost : DispatchProxy
{
    public List<(string Name, object?[] Args)> Calls { get; } = [];
    public List<string> Loaded { get; } = [];
    public bool Starts { get; set; } = true;

    public static (INativeHost Host, RecordingHost Record) Create(bool starts = true)
    {
        var host = DispatchProxy.Create<INativeHost, RecordingHost>();
        var record = (RecordingHost)(object)host;
        record.Starts = starts;
        return (host, record);
    }

    /// <summary>The arguments of each recorded call of this name, in order.</summary>
    public List<object?[]> Of(string name) => Calls.Where(c => c.Name == name).Select(c => c.Args).ToList();

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        args ??= [];
        lock (Calls) Calls.Add((method!.Name, (object?[])args.Clone()));
        switch (method.Name)
        {
            case "Init": return Starts;
            case "LoadSample" or "LoadClip" or "LoadPlugin":
                lock (Loaded) { Loaded.Add((string)args[0]!); return Loaded.Count; }
        }
        var type = method.ReturnType;
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}
