/*
 * Drives the drop sensor settings screen: it loads the machine's selections and each one's drop
 * sensor mode from the UCB monitor service, shows which of modes 0 to 6 are in use, lets the
 * operator set a mode on one selection, its row or all selections, and writes the result back.
 * LoadContent must run first, since it creates DropSensors and starts the load that fills it. Mode
 * changes happen in memory on the shared DropSensorItem objects, and SaveChanges sends them to the
 * service before returning to the hub view. The count, total and progress fields are shared by the
 * loading and saving methods.
 */
using System.Collections.Generic;
using System.Timers;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System;
using System.Linq;
using System.Windows.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using MiddlewareService;
using Bririlix.Configuration;
using Bririlix.Extensions;
using UCBMonitorService;

namespace Bririlix.ViewModels
{
    public partial class DropSensorViewModel : ObservableObject, iViewModel
    {
        private static NLog.Logger logger = NLog.LogManager.GetLogger("VENTURE");
        [ObservableProperty]
        private List<DropSensorItem>? dropSensors;

        /// <summary>
        /// Each ModeNVisible and TextNVisible pair is kept opposite: ShowModes turns ModeN on and
        /// TextN off once any item has mode N, and ResetModes turns all of them back.
        /// </summary>
        [ObservableProperty]
        private bool mode0Visible;
        [ObservableProperty]
        private bool mode1Visible;
        [ObservableProperty]
        private bool mode2Visible;
        [ObservableProperty]
        private bool mode3Visible;
        [ObservableProperty]
        private bool mode4Visible;
        [ObservableProperty]
        private bool mode5Visible;
        [ObservableProperty]
        private bool mode6Visible;
        [ObservableProperty]
        private bool text0Visible;
        [ObservableProperty]
        private bool text1Visible;
        [ObservableProperty]
        private bool text2Visible;
        [ObservableProperty]
        private bool text3Visible;
        [ObservableProperty]
        private bool text4Visible;
        [ObservableProperty]
        private bool text5Visible;
        [ObservableProperty]
        private bool text6Visible;

        [ObservableProperty]
        private bool selectionsVisible;
        [ObservableProperty]
        private bool selectModeVisible;

        [ObservableProperty]
        private IBrush? saveChangesColor;
        [ObservableProperty]
        private IBrush? saveChangesForground;
        [ObservableProperty]
        private IBrush? saveModeColor;
        [ObservableProperty]
        private IBrush? saveModeForground;

        /// <summary>
        /// Set to 12 by LoadContent, then replaced by GetSensors with 10, or with 12 on a
        /// triple-lane machine whose list holds both "101" and "112".
        /// </summary>
        [ObservableProperty]
        private int columnCount;
        /// <summary>
        /// Holds 10 when no mode is chosen; valid modes are 0 to 6, and Save refuses anything above
        /// 6.
        /// </summary>
        [ObservableProperty]
        private int selectedMode;
        /// <summary>
        /// Holds 10 when no scope is chosen; Save acts on 1 (same position), 2 (same row) and 3
        /// (all selections), and refuses anything above 3.
        /// </summary>
        [ObservableProperty]
        private int applicationMode;

        [ObservableProperty]
        private int mode0Count;
        [ObservableProperty]
        private int mode1Count;
        [ObservableProperty]
        private int mode2Count;
        [ObservableProperty]
        private int mode3Count;
        [ObservableProperty]
        private int mode4Count;
        [ObservableProperty]
        private int mode5Count;
        [ObservableProperty]
        private int mode6Count;

        public ICommand ViewSelectionsCommand { get; private set; }
        public ICommand SaveChangesCommand { get; private set; }
        public ICommand ResetAllCommand { get; private set; }
        public ICommand CancelMainCommand { get; private set; }
        public ICommand GoBackCommand { get; private set; }
        public ICommand ModeSelectCommand { get; private set; }
        public ICommand ApplyToModeSelectCommand { get; private set; }
        public ICommand SaveCommand { get; private set; }
        public ICommand CancelModeSelectCommand { get; private set; }

        /// <summary>
        /// Set by SetCurrentSelection; the Save cases for same position and same row read its
        /// Selection, so a selection must be chosen before those scopes.
        /// </summary>
        private DropSensorItem? currentSelection;
        private List<DropSensorItem>? loadedSelections;
        private Dictionary<string, int>? selDict;
        /// <summary>
        /// Working fields shared by the async methods: mode and modeIndex receive TryParse results,
        /// and count, total and progress are reused by both GetSensors and SaveChanges.
        /// </summary>
        private int mode, changed, modeIndex, count, colCount, total;
        private double progress;
        private string? result;
        private string? selection;
        private string[]? dsSelections;
        private string[]? allSelections;
        private ProcessingDialogViewModel? procVM;
        private iUCBMonitorService? ucbMonitorService;
        private BririlixConfiguration ventureConfig;

        /// <summary>
        /// ModeSelect and ApplyToModeSelect take their command parameter as a string and parse it
        /// to an int.
        /// </summary>
        public DropSensorViewModel(iUCBMonitorService ucb, BririlixConfiguration config)
        {
            ucbMonitorService = ucb;
            ventureConfig = config;
            ViewSelectionsCommand = new RelayCommand(ViewSelections);
            SaveChangesCommand = new RelayCommand(SaveChanges);
            ResetAllCommand = new RelayCommand(ResetAll);
            CancelMainCommand = new RelayCommand(CancelMain);
            GoBackCommand = new RelayCommand(GoBack);
            ModeSelectCommand = new RelayCommand<string>(ModeSelect);
            ApplyToModeSelectCommand = new RelayCommand<string>(ApplyToModeSelect);
            SaveCommand = new RelayCommand(Save);
            CancelModeSelectCommand = new RelayCommand(CancelModeSelect);
        }

        /// <summary>
        /// Grays both save buttons and sets mode and scope to the "none chosen" value 10 before
        /// loading. GetSensors is async void, so this returns before the sensor list is filled.
        /// </summary>
        public void LoadContent()
        {
            DropSensors = new List<DropSensorItem>();
            ResetModes();
            SaveChangesColor = App.GrayBrush;
            SaveChangesForground = App.LightGrayBrush;
            SaveModeColor = App.GrayBrush;
            SaveModeForground = App.LightGrayBrush;
            ColumnCount = 12;
            SelectedMode = 10;
            ApplicationMode = 10;
            GetSensors();
        }

        /// <summary>
        /// Makes two calls to the service on the thread pool: the first reply lists the selections
        /// separated by ';' and seeds each with mode 0, and the second gives the "ds." settings
        /// whose modes overwrite those zeros. Both phases report progress through the processing
        /// dialog, which has a 60 second timeout. If the selection reply is empty or any step
        /// throws, a failure message is shown and DropSensors stays empty.
        /// </summary>
        private async void GetSensors()
        {
            procVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();
            procVM.SetDialog("Loading Selections" + Environment.NewLine + "Please Wait . . .", 0.0, false, false);
            this.ShowDialog(procVM, 60000);
            await Task.Delay(1000);
            try
            {
                loadedSelections = new List<DropSensorItem>();
                await System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    result = ucbMonitorService.GetSelections();
                });
                count = 0;
                selDict = new Dictionary<string, int>();
                if (!string.IsNullOrEmpty(result))
                {
                    // Entries shorter than three characters, such as the empty string after a
                    // trailing ';', are skipped below.
                    allSelections = result.Split(';');
                    colCount = 10;
                    if (ventureConfig.MachineMode == UCBMachineMode.TripleLaneType &&
                        allSelections.Contains("101") &&
                        allSelections.Contains("112"))
                    {
                        colCount = 12;
                    }
                    // Dividing by Length - 1 makes the last entry reach 100; with 5 entries, count
                    // runs 0 to 4 and progress is 0, 25, 50, 75 and 100.
                    total = allSelections.Length - 1;
                    count = 0;
                    foreach (string selection in allSelections)
                    {
                        progress = ((double)count++ / (double)total) * 100.0;
                        if (selection.Length >= 3) 
                        {
                            // A duplicate selection is listed once.
                            selDict.TryAdd(selection, 0);
                            procVM.SetDialog("Loading Selections" + Environment.NewLine + "Please Wait . . .", progress, false, false);
                            await Task.Delay(25);
                        }
                    }
                    await System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        result = ucbMonitorService.GetSettingElement("ds.");
                    });
                    if (!string.IsNullOrEmpty(result))
                    {
                        if (result.Length > result.LastIndexOf(","))
                        {
                            // One setting per line. For a line such as "ds.101;3", the three
                            // characters after the first '.' give "101" and the text after the
                            // last ';' gives mode 3; lines of 6 characters or fewer are skipped.
                            dsSelections = result.Split('\r');
                            if (dsSelections != null && dsSelections.Length > 0)
                            {
                                total = dsSelections.Length - 1;
                                count = 0;
                                foreach (string dsSelection in dsSelections)
                                {
                                    progress = ((double)count++ / (double)total) * 100.0;
                                    if (!string.IsNullOrEmpty(dsSelection) && dsSelection.Length > 6)
                                    {
                                        selection = dsSelection.Substring(dsSelection.IndexOf('.') + 1, 3);
                                        if (int.TryParse(dsSelection.Substring(dsSelection.LastIndexOf(";") + 1), out mode))
                                        {
                                            // The indexer both updates and adds, so a setting for
                                            // a selection missing from the first list still
                                            // becomes an item.
                                            selDict[selection] = mode;
                                        }
                                    }
                                    procVM.SetDialog("Loading Drop Sensor Data" + Environment.NewLine + "Please Wait . . .", progress, false, false);
                                    // The dialog is updated for every line, including skipped
                                    // ones, with a 250 ms pause each.
                                    await Task.Delay(250);
                                }
                            }
                        }
                    }
                    // An empty settings reply leaves every selection at mode 0.
                    ColumnCount = colCount;
                    // Each dictionary entry becomes one item, built from its mode and its
                    // selection key.
                    foreach (KeyValuePair<string, int> kvp in selDict)
                    {
                        DropSensors.Add(new DropSensorItem(kvp.Value, kvp.Key));
                    }
                    ShowModes();
                    this.CloseDialog();
                } 
                else
                {
                    this.ShowDialog("Drop Sensor Load Failed!", 3000, MessageIcon.Error);
                }
            }
            catch (Exception error)
            {
                logger.Error(error, "Failed to load drop sensors");
                this.ShowDialog("Drop Sensor Load Failed!", 3000, MessageIcon.Error);
            }
        }

        private void GetSensorsTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            return;
        }

        public void UnloadContent()
        {
        }
        
        /// <summary>
        /// ResetModes runs first so counts start at zero each time; an item whose mode is outside 0
        /// to 6 matches no case and is neither shown nor counted.
        /// </summary>
        private void ShowModes()
        {
            ResetModes();
            if (DropSensors.Any())
            {
                foreach (DropSensorItem item in DropSensors)
                {
                    switch (item.DropSensorMode)
                    {
                        case 0: Mode0Visible = true; Text0Visible = false; Mode0Count++; break;
                        case 1: Mode1Visible = true; Text1Visible = false; Mode1Count++; break;
                        case 2: Mode2Visible = true; Text2Visible = false; Mode2Count++; break;
                        case 3: Mode3Visible = true; Text3Visible = false; Mode3Count++; break;
                        case 4: Mode4Visible = true; Text4Visible = false; Mode4Count++; break;
                        case 5: Mode5Visible = true; Text5Visible = false; Mode5Count++; break;
                        case 6: Mode6Visible = true; Text6Visible = false; Mode6Count++; break;
                    }
                }
            }
        }

        private void ResetModes()
        {
            Mode0Visible = false;
            Mode1Visible = false;
            Mode2Visible = false;
            Mode3Visible = false;
            Mode4Visible = false;
            Mode5Visible = false;
            Mode6Visible = false;
            Text0Visible = true;
            Text1Visible = true;
            Text2Visible = true;
            Text3Visible = true;
            Text4Visible = true;
            Text5Visible = true;
            Text6Visible = true;
            Mode0Count = 0;
            Mode1Count = 0;
            Mode2Count = 0;
            Mode3Count = 0;
            Mode4Count = 0;
            Mode5Count = 0;
            Mode6Count = 0;
        }

        /// <summary>
        /// Opens the selection and mode panels for the given item and puts mode and scope back to
        /// 10, so Save stays gray until both are chosen again.
        /// </summary>
        public void SetCurrentSelection(DropSensorItem item)
        {
            currentSelection = item;
            SelectionsVisible = true;
            SelectModeVisible = true;
            SaveModeColor = App.GrayBrush;
            SaveModeForground = App.LightGrayBrush;
            SelectedMode = 10;
            ApplicationMode = 10;
        }

        private void ViewSelections()
        {
            SelectionsVisible = true;
        }
        
        /// <summary>
        /// Writes sensors one at a time, in order, and waits for each call before the next. On
        /// success it sets the dialog to 100 and returns to the hub view.
        /// </summary>
        private async void SaveChanges()
        {
            procVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();
            procVM.SetDialog("Saving Changes" + Environment.NewLine + "Please Wait . . .", 0.0, false, false);
            this.ShowDialog(procVM, 3000);
            await Task.Delay(1000);
            total = DropSensors.Count;
            count = 0;
            try
            {
                foreach (DropSensorItem item in DropSensors)
                {
                    progress = ((double)count++ / (double)total) * 100.0;
                    // Skips only items that were 0 and are still 0; an item changed from 2 back to
                    // 0 is still written, as "0".
                    if (item.DropSensorMode != 0 || item.OriginalState != 0)
                    {
                        await System.Threading.Tasks.Task.Factory.StartNew(() =>
                        {
                            // Uses the same "ds." prefix that GetSensors reads, so the key matches
                            // the setting loaded for this selection.
                            ucbMonitorService.ChangeSetting("ds." + item.Selection, item.DropSensorMode.ToString());
                        });
                    }
                }
            }
            catch (Exception error)
            {
                // The screen stays, with the changes, so the operator can save again.
                logger.Error(error, "Failed to save drop sensors");
                this.ShowDialog("Drop Sensor Save Failed!", 3000, MessageIcon.Error);
                return;
            }
            procVM.SetDialog("Saving Changes" + Environment.NewLine + "Please Wait . . .", 100.0, false, false);
            await Task.Delay(1000);
            this.ChangeView(App.Current.IoC.GetService<UCBHubViewModel>());
        }

        /// <summary>
        /// Calls Reset on each item with a 50 ms pause between them, then grays both save buttons.
        /// </summary>
        private async void ResetAll()
        {
            SelectionsVisible = true;
            if (DropSensors.Any())
            {
                foreach (DropSensorItem item in DropSensors)
                {
                    item.Reset();
                    await Task.Delay(50);
                }
            }
            SaveChangesColor = App.GrayBrush;
            SaveChangesForground = App.LightGrayBrush;
            SaveModeColor = App.GrayBrush;
            SaveModeForground = App.LightGrayBrush;
        }

        /// <summary>
        /// Leaves without writing, so edits made with Save are not sent to the service.
        /// </summary>
        private void CancelMain()
        {
            this.ChangeView(App.Current.IoC.GetService<UCBHubViewModel>());
        }

        /// <summary>
        /// Recomputes the mode summary so that edits made with Save show up in the counts.
        /// </summary>
        private void GoBack()
        {
            SelectionsVisible = false;
            SelectModeVisible = false;
            ShowModes();
        }

        /// <summary>
        /// If the parameter does not parse, SelectedMode keeps its value. For example, after
        /// SetCurrentSelection both values are 10; pressing mode "3" gives SelectedMode 3 but the
        /// button stays gray until a scope such as "2" is chosen, and then it turns green.
        /// </summary>
        private void ModeSelect(string? mode)
        {
            if (int.TryParse(mode, out modeIndex))
            {
                SelectedMode = modeIndex;
            }
            if (SelectedMode < 7 &&
                ApplicationMode < 4)
            {
                SaveModeColor = App.Green;
                SaveModeForground = App.Black;
            }
        }

        /// <summary>
        /// Does the same as ModeSelect but for the scope, and enables the save-mode button with the
        /// same condition.
        /// </summary>
        private void ApplyToModeSelect(string? mode)
        {
            if (int.TryParse(mode, out modeIndex))
            {
                ApplicationMode = modeIndex;
            }
            if (SelectedMode < 7 && ApplicationMode < 4)
            {
                SaveModeColor = App.Green;
                SaveModeForground = App.Black;
            }
        }

        private async void Save()
        {
            // Save stays gray, and does nothing, until a mode and a scope are both chosen.
            if (SelectedMode > 6 || ApplicationMode > 3)
            {
                return;
            }
            SelectModeVisible = false;
            changed = 0;
            // This is the same list object as DropSensors, so the items below are changed in
            // place.
            List<DropSensorItem> itemsToChange = DropSensors;
            string row = string.Empty;
            
            await Task.Delay(250);
            switch (ApplicationMode) 
            {
                case 1: // Same Position
                    // Items are built from dictionary keys, so this matches only the item whose
                    // text equals the current selection.
                    foreach (DropSensorItem item in itemsToChange.Where(x => x.Selection == currentSelection.Selection))
                    {
                        await Task.Delay(50);
                        // Orange marks items changed since the load or the last reset.
                        item.SetColor(App.Orange);
                        item.DropSensorMode = SelectedMode;
                        changed++;
                    }
                    break;
                case 2: // Same Row 
                    // The row is the first two characters on a single-lane machine and the first
                    // one otherwise; for selection "112" that is "11" or "1", and every selection
                    // starting with it is changed.
                    if (ventureConfig.MachineMode == UCBMachineMode.SingleLaneType)
                    {
                        row = currentSelection.Selection.Substring(0, 2);
                    }
                    else
                    {
                        row = currentSelection.Selection.Substring(0, 1);
                    }
                    foreach (DropSensorItem item in itemsToChange.Where(x => x.Selection.StartsWith(row)))
                    {
                        await Task.Delay(50);
                        item.SetColor(App.Orange);
                        item.DropSensorMode = SelectedMode;
                        changed++;
                    }
                    break;
                case 3: // All Selections
                    foreach (DropSensorItem item in itemsToChange)
                    {
                        await Task.Delay(50);
                        item.SetColor(App.Orange);
                        item.DropSensorMode = SelectedMode;
                        changed++;
                    }
                    break;
            }
            // Save Changes turns green only if at least one item was changed; a scope of 0 matches
            // no case and leaves it as it was.
            if (changed > 0)
            {
                DropSensors = itemsToChange;
                SaveChangesColor = App.Green;
                SaveChangesForground = App.Black;
            }
        }

        /// <summary>
        /// Hides only the mode panel; SelectedMode and ApplicationMode keep their values until
        /// SetCurrentSelection resets them.
        /// </summary>
        private void CancelModeSelect()
        {
            SelectionsVisible = true;
            SelectModeVisible = false;
        }
    }
}
