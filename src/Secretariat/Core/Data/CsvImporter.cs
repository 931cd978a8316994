/*
 * Turns CSV records read from a stream into a new FormData plus per-trait TraitData, one task per
 * record. Each record's continuation runs CreateFormDataFromRow under a shared lock. That method
 * maps cells to traits through ColumnMapping, parses them by the trait's data type, hashes and
 * names the FormData, and attaches the parsed items to it. A cell that fails to parse becomes a
 * warning, and a missing required value fails the whole row with an error. Both kinds of entry go
 * to the log, are raised through LogAdded, and carry the ImportCount of their row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LorroMex;
using LorroMex.Core.Csv;
using Mvvm.Core.Notification;
using Secretariat.Core.Model;
using Secretariat.Core.Util;

namespace Secretariat.Core.Data
{
    public class CsvImporter
    {
        /// <summary>
        /// Each mapping pairs a trait with candidate column indices, which ParseRow tries in order
        /// until one yields a value.
        /// </summary>
        public CsvImporter(IApplication app, IEnumerable<(FormTrait Trait, int[] ColumnIndices)> columnMapping)
        {
            App = app;
            ColumnMapping = columnMapping;
            LogEntries = new ObservableCollection<CsvImportLog>();
        }

        public IApplication App { get; }
        private const char ListDelimiter = ';';

        public IEnumerable<(FormTrait Trait, int[] ColumnIndices)> ColumnMapping { get; }
        public IReadOnlyCollection<CsvImportLog> Log => LogEntries;
        /// <summary>
        /// Backing store for Log; only the instance ImportData overload clears it, so the static
        /// overloads keep adding to it.
        /// </summary>
        private ObservableCollection<CsvImportLog> LogEntries { get; }
        /// <summary>
        /// Continuations for different records may run concurrently, and ImportCount and LogEntries
        /// are otherwise unsynchronized, so all row processing is serialized on this lock.
        /// </summary>
        private readonly object rowLock = new object();

        /// <summary>
        /// Incremented once per processed row, failed rows included, so the first row handled is
        /// numbered 1 in log entries.
        /// </summary>
        public long ImportCount { get; private set; }
        private void AddLog(CsvImportLog log)
        {
            LogEntries.Add(log);
            // Handlers run synchronously on the thread adding the entry; during an import that
            // thread holds rowLock.
            RaiseLogAdded(log);
        }

        public event EventHandler<CsvImportLog> LogAdded;

        /// <summary>
        /// Builds a fresh importer per call, so its log and counter are not reachable by the caller
        /// afterwards.
        /// </summary>
        public static IEnumerable<Task<(FormData FormData, IEnumerable<(FormTrait Trait, IEnumerable<TraitData> Data)> TraitData)>> ImportData(Stream stream, Form form, IEnumerable<(FormTrait Trait, int[] ColumnIndices)> columnMapping, IApplication application)
        {
            return ImportData(stream, form, new CsvImporter(application, columnMapping));
        }

        public static IEnumerable<Task<(FormData FormData, IEnumerable<(FormTrait Trait, IEnumerable<TraitData> Data)> TraitData)>> ImportData(Stream stream, Form form, CsvImporter importer)
        {

            // The Select is lazy: nothing is converted until the caller enumerates the tasks.
            return AsyncCsvImporter.ReadRecordsAsync(stream).Select(task => task.ContinueWith(rowTask =>
             {
                 // A failed read rethrows here (wrapped by Result), faulting this continuation
                 // instead of producing a log entry.
                 var row = rowTask.Result;
                 lock (importer.rowLock)
                 {
                     return importer.CreateFormDataFromRow(form, row, importer.App);
                 }
             }));
        }

        private (FormData FormData, IEnumerable<(FormTrait Trait, IEnumerable<TraitData> Data)> TraitData) CreateFormDataFromRow(Form form, IEnumerable<string> row, IApplication app)
        {
            // Counted before the try so that errors logged below still carry this row's number.
            ImportCount++;
            try
            {
                var rowArray = row.ToArray();
                // ToArray forces the lazy ParseRow inside this try, so a missing required field
                // thrown there is caught below, and each cell is parsed once.
                var traitDataEnumerable = ParseRow(rowArray).ToArray();
                // The hash uses only the first item of each trait, or null for a trait with no
                // data.
                var hash = ReservedFormTrait.GenerateFormDataHash(traitDataEnumerable.Select(p => (p.Trait, p.Data.FirstOrDefault())), app.Ioc.Get<IDataStorage>(), form.Name);
                var formData = FormData.New(form, form.GetFormDataName(traitDataEnumerable, App), hash);

                // A row is reported as having no data only when no mapped trait holds a value.
                if (!traitDataEnumerable.Any(p => p.Data.Any()))
                {
                    var recString = new StringBuilder();
                    foreach (var cell in rowArray)
                    {
                        recString.Append(cell + ", ");
                    }
                    AddLog(new CsvImportLog("No data found to import in row " + recString, NotificationSeverity.Warning, ImportCount));
                    // Nothing to attach, so the items are returned as is with the FormData.
                    return (formData, traitDataEnumerable);
                }
                // Also lazy: each item's FormData is set only when the caller enumerates Data.
                var traitData = traitDataEnumerable.Select(traitPair => (traitPair.Trait, Data: traitPair.Data.Select(item =>
                {
                    item.FormData = formData; return item;
                })));

                return (formData, traitData);
            }
            catch (Exception ex)
            {
                AddLog(new CsvImportLog(ex.Message, NotificationSeverity.Error, ImportCount, ex));
                // The caller receives a tuple whose FormData and TraitData are both null for a
                // failed row.
                return default;
            }
        }

        private IEnumerable<(FormTrait Trait, IEnumerable<TraitData> Data)> ParseRow(IReadOnlyList<string> row)
        {
            // Evaluated lazily, one result per mapping, when CreateFormDataFromRow materializes
            // it.
            return ColumnMapping.Select(mapping =>
            {
                foreach (var column in mapping.ColumnIndices)
                {
                    // Blank cells are skipped, so a later mapped column can supply the value; the
                    // first column that parses wins and the rest are ignored. A row ending in blank
                    // cells is read shorter than the header.
                    if (column >= row.Count || string.IsNullOrEmpty(row[column])) continue;

                    try
                    {
                        // Throws on unparseable text or an unsupported type; the catch logs a
                        // warning and the next candidate column is tried.
                        var traitData = ParseTraitData(mapping.Trait.Trait,
                            row[column]);
                        return (Trait: mapping.Trait, Data: traitData);
                    }
                    catch (Exception ex)
                    {
                        AddLog(new CsvImportLog($"Failed to parse {mapping.Trait.Trait.Name} trait data with value '{row[column]}'", NotificationSeverity.Warning, ImportCount, ex));
                    }
                }

                // Thrown from inside the lazy Select, so it surfaces at ToArray in
                // CreateFormDataFromRow and fails the whole row.
                if (mapping.Trait.Required) throw new Exception($"Missing data for required field {mapping.Trait.Trait.Name}.");
                // return empty enumerable if not required
                return (Trait: mapping.Trait, Data: Enumerable.Empty<TraitData>());
            });

        }

        private static IEnumerable<TraitData> ParseTraitData(Trait trait, string val)
        {
            // The five scalar types are parsed; other known types throw NotSupportedException and
            // unknown values ArgumentOutOfRangeException, and ParseRow logs either as a warning.
            switch (trait.DataType)
            {
                case DataType.String:
                    return ParseTyped<StringTraitData, StringValueTypes>(val, trait, ParseString);
                case DataType.Number:
                    return ParseTyped<NumberTraitData, NumberValueTypes>(val, trait, ParseNumber);
                case DataType.Decimal:
                    return ParseTyped<DecimalTraitData, DecimalValueTypes>(val, trait, ParseDecimal);
                case DataType.Bool:
                    return ParseTyped<BoolTraitData, BoolValueTypes>(val, trait, (v, type) => ParseBool(v, type, GetBoolValueNames(trait)));
                case DataType.DateTime:
                    return ParseTyped<DateTimeTraitData, DateValueTypes>(val, trait, ParseDateTime);
                case DataType.Form:
                case DataType.FormData:
                case DataType.TraitGroup:
                case DataType.Blob:
                    throw new NotSupportedException();
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Matches exactly the data types ParseTraitData can parse without throwing.
        /// </summary>
        public static bool IsImportable(Trait trait) => trait.DataType is DataType.String or DataType.Number or DataType.Decimal or DataType.Bool or DataType.DateTime;

        private static IEnumerable<TData> ParseTyped<TData, TValueType>(string val, Trait trait, Func<string, TValueType?, IEnumerable<TData>> parseFunc)
           where TData : TraitData
         where TValueType : struct
        {
            // The trait's value type is cast through object to the enum the parser expects; Trait
            // and TraitId are set on each item as it is enumerated.
            return parseFunc(val, trait.ValueType.Map(v => (TValueType)(object)v)).Select(traitData =>
            {
                traitData.Trait = trait;
                traitData.TraitId = trait.Id;
                return traitData;
            });
        }

        private static IEnumerable<StringTraitData> ParseString(string val, StringValueTypes? type)
        {
            // A null value type is treated as the enum's zero value.
            switch (type ?? 0)
            {
                case StringValueTypes.Default:
                case StringValueTypes.FileLocation:
                case StringValueTypes.MultilineText:
                case StringValueTypes.Url:
                case StringValueTypes.ReadonlyText:
                    return new[] { StringTraitData.New(val) }.CreateEnumerable();
                case StringValueTypes.List:
                    // Splits on semicolons, drops empty parts and duplicates, so "a;b;;a" yields
                    // linked items "a" then "b".
                    return BuildList(val.Split(new[] { ListDelimiter }, StringSplitOptions.RemoveEmptyEntries).Distinct(), StringTraitData.New);
                case StringValueTypes.ImageAssetLocation:
                case StringValueTypes.ImageAssetList:
                case StringValueTypes.PickList:
                case StringValueTypes.MultiSelectPickList:
                case StringValueTypes.Combobox:
                case StringValueTypes.Checkboxes:
                    throw new NotSupportedException();
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        private static IEnumerable<NumberTraitData> ParseNumber(string val, NumberValueTypes? type)
        {
            // Parsed with the current culture after trimming; the value type is not used.
            return new[] { NumberTraitData.New(long.Parse(val.Trim())) }.CreateEnumerable();
        }

        private static IEnumerable<DecimalTraitData> ParseDecimal(string val, DecimalValueTypes? type)
        {
            return new[] { DecimalTraitData.New(double.Parse(val.Trim())) }.CreateEnumerable();
        }

        private static IEnumerable<BoolTraitData> ParseBool(string val, BoolValueTypes? type, (string TrueValue, string FalseValue) boolValueNames)
        {
            // With names ("Yes", "No"), "yes" gives true and " NO " gives false. Any other text
            // falls back to Convert.ToBoolean, so "true" gives true and "maybe" throws.
            return new[] {
                BoolTraitData.New(string.Compare(val.Trim(), boolValueNames.TrueValue, StringComparison.OrdinalIgnoreCase) switch
                {
                    0 => true,
                    _ => string.Compare(val.Trim(), boolValueNames.FalseValue, StringComparison.OrdinalIgnoreCase) != 0 && Convert.ToBoolean(val)
                }) }.CreateEnumerable();
        }

        private static IEnumerable<DateTimeTraitData> ParseDateTime(string val, DateValueTypes? type)
        {
            switch (type ?? 0)
            {
                case DateValueTypes.Default:
                    return new[] { DateTimeTraitData.New(DateTimeOffset.Parse(val)) }.CreateEnumerable();
                case DateValueTypes.List:
                case DateValueTypes.DatePicker:
                case DateValueTypes.DateRange:
                case DateValueTypes.Timespan:
                case DateValueTypes.Stopwatch:
                case DateValueTypes.Alarm:
                    throw new NotSupportedException();
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        private static (string TrueValue, string FalseValue) GetBoolValueNames(Trait boolTrait)
        {
            var values = ReservedMetaData.GetSelectableValues(boolTrait);
            // Index 1 holds the true label and index 0 the false label, so ["No","Yes"] gives
            // ("Yes","No"). A missing list or missing entry falls back to "True" or "False".
            var trueVal = values?.ElementAtOrDefault(1) ?? "True";
            var falseVal = values?.ElementAtOrDefault(0) ?? "False";

            return (trueVal, falseVal);

        }

        private static IEnumerable<TTraitData> BuildList<TTraitData, TData>(IEnumerable<TData> values, Func<TData, TTraitData> traitDataBuilder)
            where TTraitData : TraitData
        {
            var traitData = values.Select(traitDataBuilder);
            Func<TTraitData, TTraitData, (TTraitData, TTraitData)> func = (traitData, last) =>
            {
                // With the null seed, the first item is marked IsFirst, and each previous item
                // gets the next one's Id as its LinkedDataId, chaining [a,b,c] as a→b→c.
                traitData.IsFirst = last == null;
                if (last != null) last.LinkedDataId = traitData.Id;
                return (traitData, traitData);
            };
            return traitData.Scan(func, default(TTraitData));
        }


        public IEnumerable<Task<(FormData FormData, IEnumerable<(FormTrait Trait, IEnumerable<TraitData> Data)> TraitData)>> ImportData(Stream stream, Form form)
        {
            // Clearing first makes Log reflect only this import; ImportCount is not reset.
            LogEntries.Clear();
            return ImportData(stream, form, this);
        }

        protected virtual void RaiseLogAdded(CsvImportLog e) => LogAdded?.Invoke(this, e);
    }
}
