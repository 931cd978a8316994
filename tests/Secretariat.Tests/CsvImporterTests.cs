using System;
using System.IO;
using System.Linq;
using System.Text;
using LorroMex.Core.Csv;
using Xunit;

public class CsvImporterTests
{
    [Fact]
    public void ReadRecords_JoinsQuotedFieldsSpanningLines()
    {
        var csv = "Name,Notes\n\"Smith, J\",\"line one\nline \"\"two\"\"\"\n,\nBob,plain\n";
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(csv));

        var rows = AsyncCsvImporter.ReadRecords(stream, ",").Select(r => r.ToArray()).ToArray();

        Assert.Equal(2, rows.Length);
        Assert.Equal(new[] { "Smith, J", $"line one{Environment.NewLine}line \"two\"" }, rows[0]);
        Assert.Equal(new[] { "Bob", "plain" }, rows[1]);
    }
}
