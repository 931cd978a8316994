/*
 * Loading the screen resets the log and progress, disables Close and starts Import on the thread
 * pool without awaiting it. Import keeps only the column mappings of included traits, then reads
 * rows one at a time from the chosen file. It stores each form record followed by its trait
 * records, and sets Progress from the stream position. Importer log events and any exception are
 * appended to Log. When the run ends either way, Progress becomes 100 and Close is enabled.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using LorroMex.Logging;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Data;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    /// <summary>
    /// Runs the import chosen on the import screen: every row CsvImporter reads is stored with its
    /// trait data, while progress and the importer's log are shown until the user closes the screen.
    /// </summary>
    public class ImportProgressViewModel : ScreenViewModel<ImportProgressMessage>
    {
        private int _progress;
        private string _status;
        private string _log;
        private bool _isComplete;
        private RelayCommand _closeCommand;

        public ImportProgressViewModel(IDataStorage storage, ILogger logger, IApplication app)
        {
            Storage = storage;
            Logger = logger;
            App = app;
        }

        public IDataStorage Storage { get; }
        public ILogger Logger { get; }
        public IApplication App { get; }

        public ImportProgressMessage Message { get; private set; }

        /// <summary>
        /// Created on first read, so SetComplete raises nothing before the view binds it; it can
        /// execute only once _isComplete is true.
        /// </summary>
        public RelayCommand CloseCommand => _closeCommand ?? (_closeCommand = new RelayCommand(() => Message?.Hide(), () => _isComplete));

        public int Progress
        {
            get => _progress;
            private set => Set(ref _progress, value);
        }

        public string Status
        {
            get => _status;
            private set => Set(ref _status, value);
        }

        public string Log
        {
            get => _log;
            private set => Set(ref _log, value);
        }

        public override void OnLoad(ImportProgressMessage message)
        {
            Message = message;
            Log = "";
            Progress = 0;
            SetComplete(false);
            // Message must be assigned first because Import reads it on the background thread.
            Task.Run(Import).DoNotAwait(Logger);
        }

        private void SetComplete(bool isComplete)
        {
            _isComplete = isComplete;
            // Import finishes on a worker thread, so the can-execute refresh is posted to the UI
            // thread.
            App.BeginInvokeOnUI(() => _closeCommand?.RaiseCanExecuteChanged());
        }

        /// <summary>
        /// Each entry is one line, for example "Row 3 (Error): text".
        /// </summary>
        private void AddLog(CsvImportLog log) => Log += $"Row {log.RecordNumber} ({log.Severity}): {log.Message}{Environment.NewLine}";

        private async Task Import()
        {
            var form = Message.Form;
            // Traits the user left out of the import keep their row in the mapping, so they are
            // dropped here.
            var importer = new CsvImporter(App, Message.ColumnMapping.Where((m, i) => Message.TraitMappings[i].IncludeInImport).ToArray());
            importer.LogAdded += (s, log) => AddLog(log);
            var imported = 0;
            Status = $"Importing {form.Name} data...";
            try
            {
                using (var stream = File.OpenRead(Message.FilePath))
                {
                    foreach (var row in importer.ImportData(stream, form))
                    {
                        // Each row is awaited before the next, so rows are stored in file order.
                        var (formData, traitData) = await row;
                        // For example, position 512 of a 2048-byte file gives 25; Math.Max avoids
                        // dividing by zero on an empty file.
                        Progress = (int)(stream.Position * 100 / Math.Max(stream.Length, 1));
                        // Failed rows and rows without data are already in the log.
                        if (formData == null || !traitData.Any(t => t.Data.Any()))
                            continue;

                        await Storage.Insert(formData);
                        foreach (var data in traitData.SelectMany(t => t.Data).ToList())
                            await Storage.Insert(data);
                        // Counts only rows actually stored.
                        imported++;
                    }
                }
                Status = $"Imported {imported} {form.Name} records.";
            }
            catch (Exception e)
            {
                Logger.Error(e.Message, e);
                Status = $"Import stopped after {imported} records: {e.Message}";
                // The importer's own count stands in for the row number of the failure.
                AddLog(new CsvImportLog(e.Message, NotificationSeverity.Error, importer.ImportCount, e));
            }

            // Reached after success and after a caught exception, so Close becomes usable in both
            // cases.
            Progress = 100;
            SetComplete(true);
        }
    }
}
