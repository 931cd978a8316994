/*
 * Parses delimited text into rows of string fields, from a file path or a stream, with blocking
 * wrappers over task-returning methods. Header methods read only the first record. Record methods
 * skip that first record, then lazily yield one task per record and drop records whose fields are
 * all null or empty. ReadCsvLine parses each record. It sends quoted fields to ReadQuotedValue,
 * which pulls further physical lines when a quoted field spans line breaks, and sends other fields
 * to ReadUnquotedValue. The delimiter defaults to the current culture's list separator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static System.String;

namespace LorroMex.Core.Csv
{
    public static class AsyncCsvImporter
    {
        #region Enumerable

        public static IEnumerable<string> ReadHeader(string filePath, string delimiter = null)
        {
            return ReadHeaderAsync(filePath, delimiter).Result;
        }

        public static IEnumerable<string> ReadHeader(Stream stream, string delimiter = null)
        {
            return ReadHeaderAsync(stream, delimiter).Result;
        }

        public static async Task<IEnumerable<string>> ReadHeaderAsync(string filePath, string delimiter = null)
        {
            // The file reader comes from ReadAsync, which passes the reader's Dispose to Cleanup
            // together with the parsed header.
            return await ReadAsync(filePath, async reader => await ReadCsvLine(reader, delimiter ?? CultureInfo.CurrentCulture.TextInfo.ListSeparator));
        }

        public static async Task<IEnumerable<string>> ReadHeaderAsync(Stream stream, string delimiter = null)
        {
            // Reads from the stream's current position, so the header is the first record found
            // after it.
            return await ReadCsvLine(new StreamReader(stream), delimiter ?? CultureInfo.CurrentCulture.TextInfo.ListSeparator);
        }

        public static IEnumerable<IEnumerable<string>> ReadRecords(string filePath, string delimiter = null)
        {
            // Each row's task is blocked on in turn as the sequence is enumerated, so rows arrive
            // in file order.
            return ReadRecordsAsync(filePath, delimiter).Select(row => row.Result);
        }

        public static IEnumerable<IEnumerable<string>> ReadRecords(Stream stream, string delimiter = null)
        {
            return ReadRecordsAsync(stream, delimiter).Select(row => row.Result);
        }

        public static IEnumerable<Task<IEnumerable<string>>> ReadRecordsAsync(string filePath, string delimiter = null)
        {
            // Read opens the file as soon as this is called, although records are read only during
            // enumeration.
            return Read<Task<IEnumerable<string>>>(
                filePath,
                reader => FilterReadRecordsAsync(reader, delimiter)
            );
        }

        private static IEnumerable<Task<IEnumerable<string>>> FilterReadRecordsAsync(StreamReader reader, string delimiter)
        {
            // Where blocks on each row's Result before asking for the next, so the shared reader
            // serves one read at a time.
            return ReadRecordsAsync(reader, delimiter).Where(
                // Filter out records not containing values in any columns.
                row => !row.Result.All(IsNullOrEmpty)
            );
        }

        public static IEnumerable<Task<IEnumerable<string>>> ReadRecordsAsync(Stream stream, string delimiter = null)
        {
            return FilterReadRecordsAsync(new StreamReader(stream), delimiter);
        }

        /// <summary>
        /// As an iterator, nothing runs, not even the header skip, until the first MoveNext.
        /// </summary>
        private static IEnumerable<Task<IEnumerable<string>>> ReadRecordsAsync(StreamReader reader, string delimiter = null)
        {
            delimiter = delimiter ?? CultureInfo.CurrentCulture.TextInfo.ListSeparator;

            // Skip the header line as we don't want to import it.
            ReadCsvLine(reader, delimiter).Wait();

            // EndOfStream is checked before each read. A record spanning lines consumes those
            // lines inside ReadCsvLine, so the next check sees only what remains.
            while (!reader.EndOfStream)
            {
                yield return ReadCsvLine(reader, delimiter);
            }
            yield break;
        }

        private static async Task<IEnumerable<string>> ReadCsvLine(StreamReader reader, string delimiter)
        {
            var line = await reader.ReadLineAsync();
            // At end of stream an empty list is returned instead of null.
            if (line == null) return new List<string>();

            // Appends a newline and the next physical line to the captured line, so both the outer
            // loop and ReadQuotedValue see the joined text. It throws when no line remains to
            // close a quoted field.
            async Task<string> ExtendLine()
            {
                if (reader.EndOfStream) throw new IOException("Unexpected end of stream.");
                var extendedLine = $"{line}{Environment.NewLine}{await reader.ReadLineAsync()}";
                line = extendedLine;
                return extendedLine;
            }

            var columns = new List<string>();
            // The loop bound is read each pass, so it covers the lengthened line after a quoted
            // field spanned several lines. A line ending right after a delimiter yields a
            // trailing empty field.
            for (var i = 0; i < line.Length || (i == line.Length && i > 0); i = SkipWhitespace(line, i))
            {
                // For the line a, "x""y",b with a comma delimiter: a ends at the comma at index 1,
                // and whitespace skipping moves from 2 to the quote at 3. ReadQuotedValue then
                // returns x""y with next 9, which becomes x"y, and i moves to 10 for b.
                var (value, next) = i == line.Length ? ("", i) :
                    line[i] == '"' ?
                    await ReadQuotedValue(line, i, ExtendLine) :
                    ReadUnquotedValue(line, i, delimiter);

                // Doubled quotes collapse to one in unquoted fields as well as quoted ones.
                columns.Add(value.Replace("\"\"", "\""));

                // Advance beyond the delimiter.
                i = next + delimiter.Length;
            }

            return columns;
        }

        private static async Task<(string, int)> ReadQuotedValue(string line, int i, Func<Task<string>> extendLine)
        {
            // Steps past the opening quote, so start marks the first character of the value.
            i++;
            var start = i;
            for (;;)
            {
                var next = line.IndexOf('"', i);
                if (next != -1)
                {
                    // A quote that is the last character of the current text counts as closing,
                    // since nothing follows it to pair with.
                    if (next < line.Length - 1 && line[next + 1] == '"')
                    {
                        // It's a quote char escaped by another quote char ("")
                        // move past the escaped quote char and find next
                        i = next + 2;
                        continue;
                    }

                    // We found the closing quote.
                    return (line.Substring(start, next - start), next + 1);
                }
                // Resumes searching at the old end. The extended text keeps the earlier
                // characters, so start stays valid.
                i = line.Length;

                // There were new lines w/in the quoted string,
                // so extend it (by a newline) until the closing quote is found.
                line = await extendLine();
            }
        }

        private static (string, int) ReadUnquotedValue(string line, int i, string delimiter)
        {
            // The match is ordinal, so a multi-character delimiter is found only as an exact
            // substring.
            var next = line.IndexOf(delimiter, i, StringComparison.Ordinal);
            if (next == -1)
            {
                next = line.Length;
            }

            // NOTE: Trim end only.
            var value = line.Substring(i, next - i);
            // The returned position uses the untrimmed length, so it points at the delimiter or at
            // the line end.
            return (value.TrimEnd(), i + value.Length);
        }

        private static int SkipWhitespace(string line, int i)
        {
            // Called only as the for-increment in ReadCsvLine, between fields, so the first field
            // of a record keeps its leading whitespace.
            for (; i < line.Length && char.IsWhiteSpace(line[i]); i++) ;
            return i;
        }

        #endregion


        private static async Task<IEnumerable<TOut>> ReadAsync<TOut>(string path, Func<StreamReader, Task<IEnumerable<TOut>>> action)
        {
            // The reader's Dispose is handed to Cleanup together with the action's awaited result.
            var reader = new StreamReader(File.OpenRead(path));
            return (await action(reader)).Cleanup(reader.Dispose);
        }

        private static IEnumerable<TOut> Read<TOut>(string path, Func<StreamReader, IEnumerable<TOut>> action)
        {
            var reader = new StreamReader(File.OpenRead(path));
            return action(reader).Cleanup(reader.Dispose);
        }
    }
}
