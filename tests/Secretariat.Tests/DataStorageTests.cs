/*
 * Checks the storage directly against the shared program fixture: forms and their fields, records
 * and their trait values, lookup of records by hash, child and related forms, and saved settings.
 * Each test builds its own forms through NewForm and its own records through NewRecord, then reads
 * them back through the same IDataStorage, so one test covers both the write and the query it
 * names. Form names get a random six-character suffix, and assertions look only for this test's
 * own ids or names. Other tests in the shared storage have left data there, so a bare count would
 * not be reliable.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Secretariat.Core.Model;
using Secretariat.Shared.Model;
using Xunit;

/// <summary>
/// Every class in the "Program" collection gets the same ProgramFixture and so the same storage,
/// and xUnit runs the tests of one collection one after another rather than in parallel.
/// </summary>
[Collection("Program")]
public class DataStorageTests
{
    readonly IDataStorage _storage;

    /// <summary>
    /// The storage belongs to the fixture and lives across tests, so nothing here is cleaned up and
    /// no assertion may assume an empty table.
    /// </summary>
    public DataStorageTests(ProgramFixture program) => _storage = program.Storage;

    /// <summary>
    /// Returns a form with one required summary field, Name, at sort order 0, together with that
    /// field and its trait. The form and trait are inserted before the field that is built from
    /// both of them.
    /// </summary>
    async Task<(Form, FormTrait, Trait)> NewForm(string name, string parentId = null)
    {
        // The "N" Guid format has no hyphens, so the first six characters are hex digits, for
        // example "Horse " followed by six of them.
        var form = Form.New(name + " " + Guid.NewGuid().ToString("N").Substring(0, 6), parentId: parentId);
        var nameTrait = Trait.New("Name", DataType.String);
        var nameField = FormTrait.New(nameTrait, form, required: true, isSummaryItem: true, sortOrder: 0);
        await _storage.Insert(form);
        await _storage.Insert(nameTrait);
        await _storage.Insert(nameField);
        return (form, nameField, nameTrait);
    }

    /// <summary>
    /// Stores a record named after value, then a StringTraitData holding the same value and
    /// pointing at trait and at that record. The record is inserted before the value that links to
    /// it.
    /// </summary>
    async Task<FormData> NewRecord(Form form, Trait trait, string value)
    {
        var record = FormData.New(form, value);
        await _storage.Insert(record);
        var data = StringTraitData.New(value);
        data.Trait = trait;
        data.FormData = record;
        await _storage.Insert(data);
        return record;
    }

    [Fact]
    public async Task FormWithFields_IsStoredPushedAndReadBack()
    {
        var (form, _, _) = await NewForm("Horse");
        var age = Trait.New("Age", DataType.Number);
        await _storage.Insert(age);
        await _storage.Insert(FormTrait.New(age, form, sortOrder: 1));

        // The names are sorted before comparing, so the order in which GetTraits returns the
        // traits doesn't matter.
        Assert.Equal(new[] { "Age", "Name" }, (await _storage.GetTraits(form)).Select(t => t.Name).OrderBy(n => n));
        Assert.Contains(await _storage.GetRootForms(), f => f.Id == form.Id);
        // No sync operations may be left pending after the inserts, which is the "pushed" part of
        // the test name.
        Assert.Equal(0, _storage.PendingSyncOperations);
    }

    [Fact]
    public async Task Records_AreInsertedUpdatedAndFoundAgainByHash()
    {
        var (form, nameField, nameTrait) = await NewForm("Mare");
        var record = await NewRecord(form, nameTrait, "Mr. Ed");
        var value = await _storage.GetTraitData(nameTrait, record);
        // The hash is built from pairs of field and value plus the form's name, and it reaches
        // storage together with the rename in the single Update below.
        record.Hash = new[] { (nameField, value) }.GenerateFormDataHash(_storage, form.Name);
        record.Name = "Mr. Ed (bay)";
        await _storage.Update(record);

        var stored = await _storage.LookupAsync<FormData>(record.Id);
        Assert.Equal("Mr. Ed (bay)", stored.Name);
        Assert.Equal("Mr. Ed", ((StringTraitData)value).Value);
        // The same name typed in capitals must find the stored record, so the hash is expected to
        // ignore case. A different name, Trigger, must find nothing.
        var typedAgain = new[] { (nameField, (TraitData)StringTraitData.New("MR. ED")) }.GenerateFormDataHash(_storage, form.Name);
        Assert.Equal(record.Id, Assert.Single(await _storage.FindMatchingFormData(typedAgain)).Id);
        var other = new[] { (nameField, (TraitData)StringTraitData.New("Trigger")) }.GenerateFormDataHash(_storage, form.Name);
        Assert.Empty(await _storage.FindMatchingFormData(other));
    }

    [Fact]
    public async Task ChildFormsAndRelatedRecords_AreFound()
    {
        var (animal, _, _) = await NewForm("Animal");
        var (horse, _, horseName) = await NewForm("Horse", animal.Id);
        var (exam, _, _) = await NewForm("Exam");
        // The link trait's metadata names Animal, yet GetRelatedForms(horse) below must list Exam,
        // so a link to a parent form also counts for its child Horse.
        var examAnimal = Trait.New("Animal", DataType.FormData);
        examAnimal.MetaData.AddFormId(animal.Id);
        await _storage.Insert(examAnimal);
        await _storage.Insert(FormTrait.New(examAnimal, exam));
        var horseRecord = await NewRecord(horse, horseName, "Trigger");
        var examRecord = FormData.New(exam, "Pregnancy check");
        await _storage.Insert(examRecord);
        var link = DataObject.New<FormDataTraitData>();
        link.Trait = examAnimal;
        link.FormData = examRecord;
        // The link's Value is the horse record itself, and ValueId below must come out as that
        // record's id.
        link.Value = horseRecord;
        await _storage.Insert(link);

        Assert.Equal(horse.Id, Assert.Single(await _storage.GetChildForms(animal)).Id);
        Assert.Empty(await _storage.GetChildForms(horse));
        Assert.Contains(await _storage.GetRelatedForms(horse), f => f.Id == exam.Id);
        // A query with two form filters returns records of both forms. Both id lists are sorted,
        // so the order of the results doesn't matter.
        var both = await _storage.SearchFormData(new FormDataQuery { FormFilters = new[] { horse, exam } });
        Assert.Equal(new[] { horseRecord.Id, examRecord.Id }.OrderBy(i => i), both.Select(r => r.FormDataId).OrderBy(i => i));
        var linked = Assert.IsType<FormDataTraitData>(Assert.Single(await _storage.GetTraitData(examRecord)));
        Assert.Equal(horseRecord.Id, linked.ValueId);
    }

    [Fact]
    public async Task Settings_AreSavedAndReadBack()
    {
        // A fresh Guid as the secondary key keeps this filter apart from any saved earlier in the
        // shared storage.
        var name = "Mares " + Guid.NewGuid().ToString("N");
        var filter = new QuickFilter { Query = new FormDataQuery { SearchString = "mare", SortOption = SortOption.Created } };
        await _storage.SaveSettingAsync("Filter", name, filter);
        // Save and Get are synchronous and take a single key, unlike the two-part keys of the
        // setting calls around them.
        _storage.Save("LastImportCount", 42);

        // GetSettingsAsync returns every setting under Filter, so the test picks out its own by
        // SecondaryKey.
        var saved = (await _storage.GetSettingsAsync<QuickFilter>("Filter")).Single(s => s.SecondaryKey == name);
        Assert.Equal("mare", saved.Value.Query.SearchString);
        Assert.Equal(SortOption.Created, saved.Value.Query.SortOption);
        Assert.Equal(name, (await _storage.GetSettingAsync<QuickFilter>("Filter", name)).SecondaryKey);
        // An unknown secondary key yields null rather than an exception.
        Assert.Null(await _storage.GetSettingAsync<QuickFilter>("Filter", "No such filter"));
        Assert.Equal(42, _storage.Get<int>("LastImportCount"));
    }
}
