/*
 * Holds one registry value as a name, a kind and separate slots for text, number, bytes or lines;
 * each factory fills only the slot its kind uses.
 */
using System;

namespace MelleVel;

/// <summary>One registry value: name, kind and data.</summary>
public sealed class RegValue
{
    public string Name { get; set; } = "";
    public RegValueKind Kind { get; set; } = RegValueKind.String;
    public string? Text { get; set; }
    public long? Number { get; set; }
    public byte[]? Bytes { get; set; }

    public string[]? Lines { get; set; }

    public static RegValue Sz(string name, string text)
        => new() { Name = name, Kind = RegValueKind.String, Text = text };
    public static RegValue ExpandSz(string name, string text)
        => new() { Name = name, Kind = RegValueKind.ExpandString, Text = text };
    /// <summary>
    /// Number is a long even for a DWord, and this factory does not range-check it.
    /// </summary>
    public static RegValue DWord(string name, long number)
        => new() { Name = name, Kind = RegValueKind.DWord, Number = number };
}
