/*
 * Provides test doubles: a temp folder removed on Dispose, an in-memory registry, and an HTTP
 * fetcher that answers only from a prepared table. The registry serves both the user and machine
 * registry interfaces and can be made to refuse a chosen write. It keeps each key under its full
 * backslash path in one flat dictionary and hands copies out, so tests cannot alter stored values
 * through what they read.
 */
using MelleVel.Core.Api;

namespace MelleVel.Tests;

/// <summary>A new folder under the temp path, deleted with everything in it on Dispose.</summary>
internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// The folder is only named here, not created. The "N" GUID format gives 32 hex digits, so each
    /// instance gets its own path.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mellevel-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // A folder that was never created is not an error; other delete failures propagate.
        try { Directory.Delete(Path, true); } catch (DirectoryNotFoundException) { }
    }
}

/// <summary>A registry hive in memory: case-insensitive keys and names, parents created on write, copies out.</summary>
internal sealed class MemoryRegistry : IUserRegistry, IMachineRegistryReader
{
    /// <summary>
    /// Maps each key path to its values by name, with both compared ignoring case.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, RegValue>> _keys = new(StringComparer.OrdinalIgnoreCase);

    public int Writes { get; private set; }
    /// <summary>
    /// Zero never matches, because Writes is at least 1 when compared.
    /// </summary>
    public int FailAtWrite { get; set; }

    public bool KeyExists(string subKey) => _keys.ContainsKey(subKey);

    public IReadOnlyList<RegValue> ReadValues(string subKey) =>
        _keys.TryGetValue(subKey, out var values) ? values.Values.Select(Copy).ToList() : new List<RegValue>();

    public RegValue ReadValue(string subKey, string name) =>
        _keys.TryGetValue(subKey, out var values) && values.TryGetValue(name, out var value) ? Copy(value) : null;

    public void SetValue(string subKey, RegValue value)
    {
        // The counter rises before the check, so FailAtWrite = Writes + 2 refuses the second write
        // from now. The refused write changes nothing.
        if (++Writes == FailAtWrite) throw new UnauthorizedAccessException("write refused");
        // Walks up by cutting off the last segment, so "A\B\C" also creates "A\B" and "A", and
        // KeyExists holds for them.
        for (string key = subKey; key.Length > 0; key = key.Contains('\\') ? key.Substring(0, key.LastIndexOf('\\')) : "")
            if (!_keys.ContainsKey(key)) _keys[key] = new Dictionary<string, RegValue>(StringComparer.OrdinalIgnoreCase);
        _keys[subKey][value.Name] = Copy(value);
    }

    public void DeleteValue(string subKey, string name)
    {
        if (_keys.TryGetValue(subKey, out var values)) values.Remove(name);
    }

    public void DeleteKeyTree(string subKey)
    {
        // The trailing backslash keeps a sibling such as "Cursors2" from matching. ToList
        // snapshots the keys because removing entries while enumerating the dictionary throws.
        foreach (var key in _keys.Keys.Where(k => k.Equals(subKey, StringComparison.OrdinalIgnoreCase)
                     || k.StartsWith(subKey + "\\", StringComparison.OrdinalIgnoreCase)).ToList())
            _keys.Remove(key);
    }

    /// <summary>
    /// Unlike the readers, this hands out the stored instances rather than copies.
    /// </summary>
    public IEnumerable<RegValue> AllValues() => _keys.Values.SelectMany(v => v.Values);

    /// <summary>
    /// Keys and values are sorted, so two dumps of equal contents give equal strings whatever the
    /// write order.
    /// </summary>
    public string Dump() => string.Join("\n", _keys.OrderBy(k => k.Key).SelectMany(k =>
        new[] { "[" + k.Key + "]" }.Concat(k.Value.Values.OrderBy(v => v.Name).Select(v => v.Name + "=" + v.Kind + ":" + v.Text + v.Number))));

    /// <summary>
    /// Arrays are cloned; a null array stays null.
    /// </summary>
    private static RegValue Copy(RegValue v) => new()
    {
        Name = v.Name, Kind = v.Kind, Text = v.Text, Number = v.Number,
        Bytes = (byte[])v.Bytes?.Clone(), Lines = (string[])v.Lines?.Clone(),
    };
}

/// <summary>Answers the URLs it was given; any other fails as if there were no network.</summary>
internal sealed class FakeFetcher : IHttpFetcher
{
    public Dictionary<string, HttpFetchResult> Responses { get; } = new Dictionary<string, HttpFetchResult>();

    /// <summary>
    /// Any URI not in Responses completes at once with a Network failure.
    /// </summary>
    public Task<HttpFetchResult> GetAsync(HttpFetchRequest request, CancellationToken cancellationToken)
        => Task.FromResult(Responses.TryGetValue(request.Uri.AbsoluteUri, out var result)
            ? result
            : HttpFetchResult.Failure(HttpFetchError.Network, "offline"));

    public void Dispose() { }
}
