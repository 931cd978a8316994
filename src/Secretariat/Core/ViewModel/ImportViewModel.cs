/*
 * Runs a CSV import dialog in two stages: first it loads the root forms, keeps those whose
 * required traits (and at least one child form, if any) can be imported, and either sets up the
 * only candidate or asks the user to pick one. Setup caches the chosen form's importable traits in
 * _traits. When a file path is then set, a background task reads the CSV header, builds one
 * mapping view model per importable trait, and tries to auto-match columns by name and alias.
 * CanImport is re-raised whenever the path or any mapping changes, and Import hands the path,
 * form, header and mappings to a progress message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Helpers;
using Newtonsoft.Json;
using Secretariat.Core.Data;
using Secretariat.Core.Model;
using LorroMex;
using LorroMex.Core;
using LorroMex.Core.Csv;
using LorroMex.Logging;
using Mvvm.Core.Messaging;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;

namespace Secretariat.Core.ViewModel
{
    public class ImportViewModel : ScreenViewModel<ImportMessage>
    {
        /// <summary>
        /// Groups of equivalent column names. A trait whose name equals any entry in a group
        /// (ignoring case) gets every entry of that group as aliases for the lowest-scoring match
        /// tier.
        /// </summary>
        private static readonly string[][] AliasGroups =
        {
            new[]
            {
                "email", "e-mail", "e-mail address", "email address", "e-mail display name"
            },
            new[]
            {
                "zip", "postal code"
            },
            new[]
            {
                "phone", "business phone", "home phone", "mobile phone", "phone number", "company main phone", "primary phone"
            },
            new[]
            {
                "address", "business street", "home street"
            },
            new[]
            {
                "city", "business city", "home city"
            },
            new[]
            {
                "state", "business state", "home state"
            }
        };

        private readonly IDataStorage _dataStorage;
        private ICommand _closeCommand;
        private string _filePath;
        private Form _form;
        /// <summary>
        /// Header row of the current CSV, set by the background header read and passed unchanged to
        /// the progress message in Import.
        /// </summary>
        private string[] _header;
        private AppIcon _icon;
        private ICommand _importCommand;
        private bool _isColumnMappingsVisible;
        /// <summary>
        /// Message that opened this dialog; hiding it closes the import screen.
        /// </summary>
        private ImportMessage _message;
        private bool _showAdvancedOptionsHeader;
        private TraitMappingViewModel[] _traitMappingViewModels;
        /// <summary>
        /// Importable traits of _form, cached by Setup; ShowFormSelector resets it to null so that
        /// the next form choice reloads it.
        /// </summary>
        private IList<FormTrait> _traits;

        public ImportViewModel(IDataStorage dataStorage, ILogger logger, IApplication app)
        {
            Logger = logger;
            App = app;
            _dataStorage = dataStorage;
        }

        /// <summary>
        ///     Gets the logger
        /// </summary>
        public ILogger Logger { get; }

        /// <summary>
        ///     Gets the current running app
        /// </summary>
        public IApplication App { get; }

        /// <summary>
        ///     Gets a value indicating if the import command can execute
        /// </summary>
        public bool CanImport
        {
            // Import needs an existing file, at least one mapping marked for import, and a column
            // mapping for every trait that is included or required. When TraitMappingViewModels is
            // null, the first mapping check is skipped but the second one returns false.
            get
            {
                if (FilePath == null)
                    return false;

                if (!File.Exists(FilePath))
                    return false;

                if (TraitMappingViewModels?.All(vm => !vm.IncludeInImport) == true)
                    return false;

                // Each mapping passes if it is both excluded and optional, or if it already has a
                // column; a required trait that has no column blocks the import even when it is
                // not included.
                if (TraitMappingViewModels?.All(vm => (!vm.IncludeInImport && !vm.Required) || vm.HasMappings) != true)
                    return false;

                return true;
            }
        }

        /// <summary>
        ///     Gets or sets the path of the file to import
        /// </summary>
        public string FilePath
        {
            get => _filePath;
            set
            {
                // The header is reread only when the value actually changes and points to an
                // existing file; an empty or missing path still refreshes CanImport and
                // HasFilePath.
                if (Set(ref _filePath, value, false, "FilePath"))
                {
                    if (File.Exists(value))
                        BeginUpdateHeaderMapping();

                    RaisePropertyChanged(nameof(CanImport));
                    RaisePropertyChanged(() => HasFilePath);
                }
            }
        }

        /// <summary>
        ///     Gets or sets the trait mapping controls
        /// </summary>
        /// <value>The trait mapping controls.</value>
        public TraitMappingViewModel[] TraitMappingViewModels
        {
            get => _traitMappingViewModels;
            private set
            {
                // Handlers are moved from the old array to the new one so that a column change in
                // any mapping re-raises CanImport, and a replaced array no longer raises it.
                if (_traitMappingViewModels != null)
                    foreach (var vm in _traitMappingViewModels)
                        vm.PropertyChanged -= OnSelectedColumnChanged;

                Set(ref _traitMappingViewModels, value, false, "TraitMappingViewModels");

                foreach (var vm in value)
                    vm.PropertyChanged += OnSelectedColumnChanged;
            }
        }

        /// <summary>
        ///     Gets the import command
        /// </summary>
        public ICommand ImportCommand => _importCommand ?? (_importCommand = new RelayCommand(Import));

        /// <summary>
        ///     Gets the import form icon
        /// </summary>
        public AppIcon Icon
        {
            get => _icon;
            set
            {
                if (Set(ref _icon, value, false, "Icon"))
                {
                    // Color and FormName are read from _form, so they are refreshed here, after
                    // Setup has assigned _form and then Icon.
                    RaisePropertyChanged(() => Color);
                    RaisePropertyChanged(() => FormName);
                }
            }
        }

        /// <summary>
        ///     Gets the color
        /// </summary>
        public string Color => _form?.Color;

        /// <summary>
        ///     Gets the name of the form being imported
        /// </summary>
        public string FormName => _form?.Name;

        /// <summary>
        ///     Gets the close command
        /// </summary>
        public ICommand CloseCommand => _closeCommand ?? (_closeCommand = new RelayCommand(Close));

        /// <summary>
        ///     Gets a value indicating if a file path has been specified
        /// </summary>
        public bool HasFilePath => !string.IsNullOrEmpty(FilePath);

        /// <summary>
        ///     Gets or sets a value indicating if the column mappings are visible
        /// </summary>
        public bool IsColumnMappingsVisible
        {
            get => _isColumnMappingsVisible;
            set => Set(ref _isColumnMappingsVisible, value, false, "IsColumnMappingsVisible");
        }

        /// <summary>
        ///     Gets or sets a value indicating whether this <see cref="T:Secretariat.Core.ViewModel.ImportViewModel" />
        ///     should show advanced options header.
        /// </summary>
        /// <value><c>true</c> if show advanced options header; otherwise, <c>false</c>.</value>
        public bool ShowAdvancedOptionsHeader
        {
            get => _showAdvancedOptionsHeader;
            set => Set(ref _showAdvancedOptionsHeader, value, false, "ShowAdvancedOptionsHeader");
        }

        /// <summary>
        ///     Close the import dialog
        /// </summary>
        private void Close()
        {
            // Hiding the opening message is the only thing Close does.
            _message?.Hide();
        }

        private void OnSelectedColumnChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(CanImport));
        }

        /// <summary>
        ///     Begins the update header mapping.
        /// </summary>
        private void BeginUpdateHeaderMapping()
        {
            // The header is read on a worker thread. Any failure, including an empty header, ends
            // in the catch block, which logs the error, shows a toast and resets FilePath to null.
            Task.Run(async () =>
            {
                try
                {
                    // Each file path reads its own header.
                    _header = (await AsyncCsvImporter.ReadHeaderAsync(FilePath)).ToArray();
                    if (_header.Length == 0)
                        throw new Exception("Invalid header.");

                    // If traits list is null, then we haven't finished the last step above...
                    if (_traits == null)
                        Setup(_form).Wait();

                    // Only traits that CsvImporter considers importable get a mapping; each
                    // mapping is given the full header as its list of candidate columns.
                    TraitMappingViewModels = _traits.Where(t => CsvImporter.IsImportable(t.Trait))
                                                    .Select(trait => new TraitMappingViewModel(_header, trait, trait.Required, App))
                                                    .ToArray();

                    // The order of these calls is important - this sequence must be preserved
                    IsColumnMappingsVisible = !GenerateInferredHeaderMapping();
                    // When auto-matching succeeds, the column grid is hidden and only the advanced
                    // options header is shown, so the user can still open the mappings.
                    if (!IsColumnMappingsVisible)
                        ShowAdvancedOptionsHeader = true;

                    RaisePropertyChanged(() => CanImport);
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    ToastNotification.SendError($"An error occurred while reading the specified CSV file: {e.Message}.", "File Error");
                    // Setting the path to null also raises CanImport and HasFilePath, and because
                    // File.Exists fails for null it does not start another header read.
                    FilePath = null;
                }
            });
        }

        /// <summary>
        ///     Generates the inferred header mapping.
        /// </summary>
        /// <returns><c>true</c> if mapping was created, <c>false</c> otherwise.</returns>
        private bool GenerateInferredHeaderMapping()
        {
            // Each mapping with a named trait receives a score. The tiers are tried in order 4
            // (exact name), 3 and 2 (either string contains the other) and 1 (a column contains an
            // alias or an alias contains the column), and the first tier that matches any column
            // sets the score. A mapping with no match scores 0.
            var matches = TraitMappingViewModels.Where(v => v.FormTrait?.Trait?.Name != null)
                                                .Select(vm =>
                                                {
                                                    var traitName = vm.FormTrait.GetTraitName();
                                                    var columns = vm.AvailableColumns;
                                                    // For a trait named "Zip" the aliases are "zip" and
                                                    // "postal code", so a column "Postal Code" scores 1.
                                                    // For a trait named "Notes" no group matches, the
                                                    // alias list is empty, and tier 1 never matches.
                                                    var aliases = AliasGroups.Where(v => v.Any(v2 => traitName.EqualsIgnoreCase(v2))).SelectMany(v => v);

                                                    var match = new[]
                                                    {
                                                        new
                                                        {
                                                            score = 4,
                                                            func = (Predicate<string>)delegate(string c) { return traitName.EqualsIgnoreCase(c); }
                                                        },
                                                        new
                                                        {
                                                            score = 3,
                                                            func = (Predicate<string>)delegate(string c) { return traitName.ContainsIgnoreCase(c) || c.ContainsIgnoreCase(traitName); }
                                                        },
                                                        new
                                                        {
                                                            score = 2,
                                                            func = (Predicate<string>)delegate(string c) { return traitName.ContainsIgnoreCase(c) || c.ContainsIgnoreCase(traitName); }
                                                        },
                                                        new
                                                        {
                                                            score = 1,
                                                            func = (Predicate<string>)delegate(string c) { return aliases.Any(a => c.ContainsIgnoreCase(a) || a.ContainsIgnoreCase(c)); }
                                                        }
                                                    }.Select(s =>
                                                    {
                                                        // Columns are kept in header order, paired with the
                                                        // tier score. An empty list is turned into null so
                                                        // that FirstOrNullable moves on to the next tier,
                                                        // and Distinct drops repeated column names.
                                                        var columnMatches = columns.Where(c => s.func(c)).Select(c => (s.score, c)).ToList();
                                                        if (!columnMatches.Any())
                                                            columnMatches = null;

                                                        return (s.score, matches: columnMatches?.Distinct());
                                                    }).FirstOrNullable(pair => pair.matches != null) ?? (0, null);

                                                    if (match.matches == null)
                                                        return 0;

                                                    // The best column fills the first existing mapping
                                                    // slot. Each later non-empty match in the same tier
                                                    // becomes an extra mapping through AddMapping, so
                                                    // one trait can take several columns.
                                                    vm.ColumnMappings.First().SelectedColumn = match.matches.First().Item2;

                                                    var skippedFirst = false;
                                                    foreach (var columnMatch in match.matches)
                                                    {
                                                        if (!skippedFirst)
                                                        {
                                                            skippedFirst = true;
                                                            continue;
                                                        }

                                                        if (string.IsNullOrEmpty(columnMatch.Item2))
                                                            continue;

                                                        vm.AddMapping(columnMatch.Item2);
                                                    }

                                                    return match.score;
                                                })
                                                .ToArray();

            // Auto-matching counts as complete only if every trait matched and the integer average
            // score is at least 3. Scores 4, 4, 1 give 9 / 3 = 3, which is true; scores 4, 3, 1, 1
            // give 9 / 4 = 2, which is false, and the mappings stay visible.
            return matches.All(c => c != 0) && matches.Sum() / matches.Length >= 3;
        }

        /// <summary>
        ///     Import the data
        /// </summary>
        private void Import()
        {
            // The dialog closes before progress is shown. The import itself then runs from the
            // progress message, using the state captured here.
            _message.Hide();

            var progress = new ImportProgressMessage(FilePath, _form, _header, TraitMappingViewModels);
            progress.Show();
        }

        /// <summary>
        ///     Called when a new import is requested
        /// </summary>
        /// <param name="message">Message.</param>
        public override async void OnLoad(ImportMessage message)
        {
            _message = message;

            // Using an empty string instead of null resets HasFilePath to false without starting a
            // header read.
            FilePath = "";
            ShowFormSelector();
        }

        /// <summary>
        ///     Shows the form selector.
        /// </summary>
        private async void ShowFormSelector()
        {
            // Clearing the form and trait cache makes Setup reload traits for whichever form is
            // chosen next.
            _form = null;
            _traits = null;

            var msg = ProgressMessage.Show(null, true);
            await Task.Run(async () =>
            {
                var forms = await _dataStorage.GetRootForms();
                await FindImportableForms(forms, msg);
            });

            // FindImportableForms may already have hidden the progress message for some outcomes,
            // so it is hidden here only if no hide was requested yet.
            if (!msg.IsHideRequested)
                msg.Hide();
        }

        /// <summary>
        ///     Finds the importable forms and prompts the user to pick a form if more than one exists
        /// </summary>
        /// <returns>The importable forms.</returns>
        /// <param name="candidateForms">Candidate forms.</param>
        /// <param name="msg">Message.</param>
        private async Task FindImportableForms(IEnumerable<Form> candidateForms, ProgressMessage msg)
        {
            var importableForms = new List<Form>();
            foreach (var form in candidateForms)
            {
                // Forms are checked one at a time; each check may load traits and query child
                // forms.
                if (await CheckIfImportable(form))
                    importableForms.Add(form);
            }

            switch (importableForms.Count)
            {
                case 0:
                    // With nothing importable the warning is shown and the whole import dialog
                    // closes.
                    ToastNotification.SendWarning("No importable forms found. Edit your forms and try removing un-importable required fields.", "No Importable Forms Found");
                    _message?.Hide();
                    return;

                case 1:
                    // The progress indicator is hidden before setup or the selector, so the user
                    // sees the next step instead of a spinner.
                    msg.Hide();
                    await Setup(importableForms[0]);
                    break;

                default:
                    msg.Hide();
                    var message = new FormTypeSelectorMessage(importableForms.ToArray());
                    // The selection is read once the selector closes; a null selection means the
                    // user cancelled, which closes the import dialog.
                    message.Hidden += async delegate
                    {
                        var importForm = message.Selected;
                        if (importForm == null)
                        {
                            _message.Hide();
                            return;
                        }

                        await Setup(importForm);
                    };

                    // The selector is a UI element, and this method runs on a worker thread, so it
                    // is shown through the UI dispatcher.
                    App.BeginInvokeOnUI(() => message.Show());
                    break;
            }
        }


        /// <summary>
        ///     Checks if a form is importable
        /// </summary>
        /// <returns>True if importable, otherwise false.</returns>
        /// <param name="form">Form to check.</param>
        private async Task<bool> CheckIfImportable(Form form)
        {
            // Enumerate form traits and filter for importable ones
            var formTraits = (await _dataStorage.GetFormTraits(form)).ToArray();
            var isImportable = true;
            foreach (var formTrait in formTraits)
            {
                if (formTrait.Trait == null)
                {
                    // A trait that was not loaded with its form trait is looked up by id and
                    // stored on the form trait, so later checks reuse it.
                    formTrait.Trait = await _dataStorage.LookupAsync<Trait>(formTrait.TraitId);
                }

                // A single required trait that cannot be imported rules out the form, and its
                // children are then never checked.
                if (formTrait.Required && !CsvImporter.IsImportable(formTrait.Trait))
                {
                    isImportable = false;
                    break;
                }
            }

            if (!isImportable)
                return false;

            // If any recursively for children forms are importable...
            var childForms = await _dataStorage.GetChildForms(form, false);
            // A form without child forms is importable on its own traits alone.
            if (childForms == null || childForms.Count == 0)
                return true;

            // With child forms, at least one child must itself pass this check (depth-first,
            // stopping at the first match); if none passes, the parent is rejected too.
            foreach (var childForm in childForms)
            {
                if (await CheckIfImportable(childForm))
                    return true;
            }

            return false;
        }

        /// <summary>
        ///     Sets up the importer state with the provided form type
        /// </summary>
        /// <param name="importForm">Form.</param>
        private async Task Setup(Form importForm)
        {
            _form = importForm;

            // Setting Icon also raises Color and FormName, which now read from the form just
            // assigned.
            Icon = _form.GetIcon();

            // The cache is kept only if it belongs to this form, judged by the FormId of the first
            // trait; an empty cached list always reloads.
            if (_traits == null || _traits.FirstOrDefault()?.FormId != _form.Id)
            {
                await Task.Run(async () =>
                {
                    // Enumerate traits for form
                    var traits = (await _dataStorage.GetFormTraits(_form)).ToList();

                    // Enumerate form traits and filter for importable ones
                    foreach (var formTrait in traits.ToArray())
                    {
                        if (formTrait.Trait == null)
                        {
                            formTrait.Trait = await _dataStorage.LookupAsync<Trait>(formTrait.TraitId);
                        }

                        var isImportable = CsvImporter.IsImportable(formTrait.Trait);
                        if (formTrait.Required && !isImportable)
                        {
                            // A required trait that cannot be imported makes this form unusable
                            // for import, so the user is warned, the dialog is hidden and no more
                            // traits are checked.
                            UserNotification.SendWarning($"{FormName} data cannot be imported because it has required data '{formTrait.GetTraitName()}' that is not importable.\n\nMake this field un-required and attempt import again.", $"Cannot Import {FormName} Data");
                            _message.Hide();
                            break;
                        }

                        if (!isImportable)
                        {
                            Logger.Debug($"{formTrait.GetTraitName()} is not importable but not required. It will not be included in import mapping");
                            // Optional traits that cannot be imported are dropped here, so they
                            // never get a mapping and never count against CanImport.
                            traits.TryRemove(formTrait);
                        }
                    }
                    // The filtered list is cached for the header read, which rebuilds the mappings
                    // from it.
                    _traits = traits;
                });
            }
        }
    }
}
