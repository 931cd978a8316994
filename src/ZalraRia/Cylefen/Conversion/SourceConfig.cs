/*
 * Turns raw .cfg text into an ordered list of section, key and value entries that the importer
 * maps to Cylefen settings. Repeated keys are all kept here, and the caller resolves them.
 */
using System.Collections.Generic;

namespace ZalraRia.Cylefen.Conversion;

public readonly struct SourceEntry
{
    public SourceEntry(string section, string key, string value)
    {
        Section = section;
        Key = key;
        Value = value;
    }

    public string Section { get; }
    public string Key { get; }
    public string Value { get; }
}

// Parses a source mod's .cfg leniently: section and key names with spaces, a first '='
// separator, '#' comments and lines without '=' ignored.
public static class SourceConfig
{
    public static IReadOnlyList<SourceEntry> Parse(string text)
    {
        var entries = new List<SourceEntry>();
        // Entries that come before any section header get an empty section.
        string section = "";
        // Splitting on '\n' alone still handles CRLF files, because Trim removes the trailing
        // '\r'.
        foreach (string raw in (text ?? "").Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }

            if (line[0] == '[' && line[line.Length - 1] == ']')
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }

            int separator = line.IndexOf('=');
            // Skips a line with no '=' (-1) or a leading '=' (0); the value keeps any later '=',
            // so "a = b = c" gives key "a" and value "b = c".
            if (separator <= 0)
            {
                continue;
            }

            string key = line.Substring(0, separator).Trim();
            if (key.Length == 0)
            {
                continue;
            }

            entries.Add(new SourceEntry(section, key, line.Substring(separator + 1).Trim()));
        }

        return entries;
    }
}
