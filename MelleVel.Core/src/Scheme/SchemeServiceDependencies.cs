/*
 * Groups the scheme service's collaborators as settable properties. They start as null! and
 * nothing here checks that they are set. DataRootMatcher decides whether a path held in a registry
 * value names a file strictly inside the data root or inside a given folder. It does this by
 * normalizing both sides the same way and then comparing them with an ordinal prefix check that
 * ends in a backslash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelleVel.Core.Library;

namespace MelleVel.Core.Scheme;

public sealed class SchemeServiceDependencies
{
    public IUserRegistry Registry { get; set; } = null!;
    public IMachineRegistryReader MachineRegistry { get; set; } = null!;
    public ISystemCursorReloader Reloader { get; set; } = null!;
    public ICursorFileVerifier Verifier { get; set; } = null!;
    public IEffectiveCursorProbe Probe { get; set; } = null!;
    public ICursorFileBuilder Builder { get; set; } = null!;
    public IPngCodec Png { get; set; } = null!;
    public IAppPaths Paths { get; set; } = null!;
    public IClock Clock { get; set; } = null!;
    public LibraryStore Library { get; set; } = null!;
    public ISchemeMutationLock MutationLock { get; set; } = null!;
    public Func<string, string>? ExpandEnvironment { get; set; }
    public Func<string>? RandomSuffix { get; set; }
}

internal sealed class DataRootMatcher
{
    private readonly Func<string, string> _expandEnvironment;
    private readonly string _rootPrefix;

    public DataRootMatcher(string dataRoot, Func<string, string>? expandEnvironment = null)
    {
        if (dataRoot is null)
            throw new ArgumentNullException(nameof(dataRoot));
        // When no expander is supplied, Environment.ExpandEnvironmentVariables is used.
        _expandEnvironment = expandEnvironment ?? Environment.ExpandEnvironmentVariables;
        var normalizedRoot = Normalize(dataRoot);
        if (normalizedRoot is null)
            throw new ArgumentException("The data root must be an absolute path.", nameof(dataRoot));
        // The trailing backslash keeps C:\DATA from matching C:\DATABASE\X.CUR.
        _rootPrefix = normalizedRoot.EndsWith("\\", StringComparison.Ordinal)
            ? normalizedRoot
            : normalizedRoot + "\\";
    }

    public bool IsInside(string? registryText) => IsInsideFolder(registryText, _rootPrefix);

    /// <summary>
    /// True when the registry value addresses a file strictly inside `folder`.
    /// </summary>
    public bool IsInside(string? registryText, string folder)
    {
        var normalizedFolder = Normalize(folder);
        if (normalizedFolder is null)
            return false;
        var folderPrefix = normalizedFolder.EndsWith("\\", StringComparison.Ordinal)
            ? normalizedFolder
            : normalizedFolder + "\\";
        return IsInsideFolder(registryText, folderPrefix);
    }

    private bool IsInsideFolder(string? registryText, string folderPrefix)
    {
        var value = Normalize(registryText);
        // The length test excludes the folder itself: C:\DATA and C:\DATA\ both normalize to
        // C:\DATA, which is shorter than the prefix C:\DATA\.
        return value is not null
            && value.Length > folderPrefix.Length
            && value.StartsWith(folderPrefix, StringComparison.Ordinal);
    }

    internal string? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        var path = raw!.Replace("\"", "").Trim();
        // If the expander returns null, the unexpanded text is kept.
        if (path.IndexOf('%') >= 0)
            path = _expandEnvironment(path) ?? path;
        path = path.Replace('/', '\\');
        // \\?\UNC\server\share becomes \\server\share by dropping the 8-character prefix and
        // adding back two backslashes.
        if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            path = @"\\" + path.Substring(8);
        else if (path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\??\", StringComparison.Ordinal))
            path = path.Substring(4);

        string root;
        string rest;
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            root = @"\\";
            rest = path.Substring(2);
        }
        else if (path.Length >= 3 && IsDriveLetter(path[0]) && path[1] == ':' && path[2] == '\\')
        {
            root = path.Substring(0, 3);
            rest = path.Substring(3);
        }
        else if (path.StartsWith(@"\", StringComparison.Ordinal))
        {
            root = @"\";
            rest = path.Substring(1);
        }
        else
        {
            // Relative forms such as a\b or C:a have no recognizable root, so they normalize to
            // null and never count as inside.
            return null;
        }

        var stack = new List<string>();
        foreach (var segment in rest.Split('\\'))
        {
            // A .. segment above the root is dropped rather than escaping it, so C:\..\X becomes
            // C:\X.
            if (segment == "..")
            {
                if (stack.Count > 0)
                    stack.RemoveAt(stack.Count - 1);
                continue;
            }
            // Trailing spaces and dots are trimmed, so a lone . segment becomes empty and is
            // skipped along with doubled separators.
            var cleaned = segment.TrimEnd(' ', '.');
            if (cleaned.Length == 0)
                continue;
            stack.Add(cleaned);
        }
        // Uppercasing makes the later ordinal comparison case-insensitive. For example,
        // "c:/Data/sub/../a.cur" loses its quotes, has its slashes flipped and its sub segment
        // popped, and ends as C:\DATA\A.CUR.
        return (root + string.Join("\\", stack)).ToUpperInvariant();
    }

    private static bool IsDriveLetter(char c) => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
}
