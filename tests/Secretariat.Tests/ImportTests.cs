/*
 * Drives the CSV import in two ways: through the import screen with its form picker and progress
 * dialog, and directly through CsvImporter for rows with blank cells. ImportTests derives from
 * ScreenJob, so the empty views declared here are found by name when these screens are shown. The
 * screen test listens on ScreenChangerHub to answer the form picker with its own form and to keep
 * the progress message. It unhooks that handler in finally, because the hub is static and later
 * tests would otherwise still receive it. Afterwards it checks the stored records, their hashes, a
 * quoted multi-line cell, a parsed number and the warning logged for a value that isn't a number.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Mvvm.Core;
using Secretariat.Core.Data;
using Secretariat.Core.Model;
using Secretariat.Core.ViewModel;
using Xunit;

namespace ImportJobViews
{
    /// <summary>
    /// These views have no behaviour: the presenter matches each one to its screen by name and sets
    /// only DataContext.
    /// </summary>
    public class ImportView : IView { public object DataContext { get; set; } }
    public class ImportProgressView : IView { public object DataContext { get; set; } }
    public class FormTypeSelectorView : IView { public object DataContext { get; set; } }
    public class ProgressView : IView { public object DataContext { get; set; } }
}

[Collection("Program")]
public class ImportTests : ScreenJob
{
    public ImportTests(ProgramFixture program) : base(program) { }

    /// <summary>
    /// The fields come back in sort order, so fields[0] is Name (required and the summary item),
    /// fields[1] is Age and fields[2] is Notes (multi-line text).
    /// </summary>
    async Task<(Form, FormTrait[])> NewForm()
    {
        var form = Form.New(Screens.Unique("Owner"));
        var traits = new[] { Trait.New("Name", DataType.String), Trait.New("Age", DataType.Number), Trait.New("Notes", DataType.String, (int)StringValueTypes.MultilineText) };
        var fields = traits.Select((t, i) => FormTrait.New(t, form, required: i == 0, isSummaryItem: i == 0, sortOrder: i)).ToArray();
        await _program.Storage.Insert(form);
        foreach (var t in traits) await _program.Storage.Insert(t);
        foreach (var f in fields) await _program.Storage.Insert(f);
        return (form, fields);
    }

    [Fact]
    public async Task ImportedCsv_RowsStoredWithHashes_BadValueLogged()
    {
        var storage = _program.Storage;
        var (form, fields) = await NewForm();
        var file = Path.Combine(_program.DataFolder, "owners.csv");
        // Smith's Notes cell is quoted and spans two lines, Jones's Age "old" is not a number, and
        // Brown is a plain row. The line break inside the quotes must stay part of the cell and
        // not start a new row.
        File.WriteAllText(file, "Name,Age,Notes\nSmith,42,\"line one\nline two\"\nJones,old,plain\nBrown,7,x\n");
        ImportProgressMessage progress = null;
        // Answers the form picker with this test's form and hides it. It also keeps the last
        // ImportProgressMessage shown, where ?? leaves the earlier one in place when some other
        // screen appears.
        EventHandler<ScreenRequest> onShow = (s, e) =>
        {
            if (e.Message is FormTypeSelectorMessage selector) { selector.Selected = form; selector.Hide(); }
            progress = e.Message as ImportProgressMessage ?? progress;
        };
        ScreenChangerHub.ShowScreenRequested += onShow;
        try
        {
            var import = new ImportMessage();
            import.Show();
            var vm = import.ViewModel;
            // The view model shows the form's name only once the picker has been answered, so no
            // file is chosen before that.
            await Screens.Until(() => vm.FormName == form.Name);
            var first = Path.Combine(_program.DataFolder, "colours.csv"); // chosen first, then another file
            File.WriteAllText(first, "Colour,Height\nBay,15\n");
            vm.FilePath = first;
            // The test waits for the first file's mappings to be built before it switches files,
            // so CanImport below has to come from the mappings for owners.csv.
            await Screens.Until(() => vm.TraitMappingViewModels != null);
            vm.FilePath = file;
            await Screens.Until(() => vm.CanImport);
            vm.ImportCommand.Execute(null);
            // The test takes an executable CloseCommand on the progress dialog as the sign that
            // the import has finished.
            await Screens.Until(() => progress?.ViewModel?.CloseCommand.CanExecute(null) == true);
        }
        finally
        {
            ScreenChangerHub.ShowScreenRequested -= onShow;
        }

        var records = (await storage.GetFormData(form)).OrderBy(r => r.Name).ToList();
        Assert.Equal(new[] { "Brown", "Jones", "Smith" }, records.Select(r => r.Name));
        foreach (var record in records)
            Assert.Equal(new[] { (fields[0], (TraitData)StringTraitData.New(record.Name)) }.GenerateFormDataHash(storage, form.Name), record.Hash);
        // The line break inside the quoted cell is stored as Environment.NewLine. After sorting by
        // name, records[2] is Smith.
        Assert.Equal($"line one{Environment.NewLine}line two", ((StringTraitData)await storage.GetTraitData(fields[2].Trait, records[2])).Value);
        Assert.Equal(42, ((NumberTraitData)await storage.GetTraitData(fields[1].Trait, records[2])).Value);
        // Jones's Age could not be parsed, so no value is stored for it, though the row itself is
        // still imported.
        Assert.Null(await storage.GetTraitData(fields[1].Trait, records[1]));
        // Row 2 is Jones, the second data row counted from 1 after the header, and this warning is
        // the only line in the log.
        Assert.Equal($"Row 2 (Warning): Failed to parse Age trait data with value 'old'{Environment.NewLine}", progress.ViewModel.Log);
        var closed = false;
        progress.Hidden += (s, e) => closed = true;
        progress.ViewModel.CloseCommand.Execute(null);
        Assert.True(closed);
    }

    [Fact]
    public async Task BlankCells_RowIsImportedWithItsOtherValues()
    {
        var (form, fields) = await NewForm();
        var app = _program.Ioc.Get<IApplication>();
        // The mappings pair each field with column indexes: Name reads column 0 and Notes reads
        // column 1.
        var importer = new CsvImporter(app, new[] { (fields[0], new[] { 0 }), (fields[2], new[] { 1 }) });
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes("Name,Notes\nSmith,\n"));

        // There is one data row, so exactly one record and its data are expected. The blank Notes
        // cell must add nothing to the log.
        var (record, data) = await importer.ImportData(stream, form).Single();

        Assert.Empty(importer.Log);
        Assert.Equal("Smith", record.Name);
        Assert.Equal("Smith", ((StringTraitData)data.First().Data.Single()).Value);

        // The first mapped field is blank: the later value is still imported, linked to its record.
        var notesFirst = new CsvImporter(app, new[] { (fields[2], new[] { 1 }), (fields[0], new[] { 0 }) });
        // Here Notes is mapped first, so the blank cell is met before the record has been given
        // its Name.
        using var again = new MemoryStream(Encoding.UTF8.GetBytes("Name,Notes\nJones,\n"));
        var (other, otherData) = await notesFirst.ImportData(again, form).Single();
        Assert.Empty(notesFirst.Log);
        // The data follows the mapping order, so Last is the Name value, and it must point at the
        // very record object returned for the row.
        Assert.Same(other, otherData.Last().Data.Single().FormData);
    }
}
