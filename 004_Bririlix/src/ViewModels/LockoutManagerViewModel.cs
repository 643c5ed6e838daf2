/*
 * Lets a user view, add, edit and delete the time-based lockouts held by the UCB monitor service,
 * then write them back. LoadContent resets the screen and starts LoadLockouts, which turns the td.
 * entries into Lockout objects and attaches selection lists from the selLock entries. Editing runs
 * through a chain of commands. AddNew and SelectType, or Modify, choose a lockout; GetSelections
 * and the lock-state panel mark selections; the day and time pickers end in SaveDateTime, which
 * changes only the in-memory Lockouts list. SaveChanges then rewrites every controller slot and
 * returns to the UCB hub. Scratch fields such as count, index, total, result and loadedSelections
 * are shared by these methods.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using UCBMonitorService;
using Bririlix.Configuration;
using Bririlix.Extensions;
using Bririlix.Views;

namespace Bririlix.ViewModels
{
    public partial class LockoutManagerViewModel : ObservableObject, iViewModel
    {
        private static readonly NLog.Logger Logger = LogManager.GetLogger("VENTURE");

        #region Commands Declarations

        /// <summary>
        /// Command properties bound from the view; the constructor assigns every one of them, so
        /// none is null after construction.
        /// </summary>
        public ICommand SaveChangesCommand { get; private set; }
        public ICommand AddNewCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand NextCommand { get; private set; }
        public ICommand ModifyLockoutCommand { get; private set; }
        public ICommand DeleteLockoutCommand { get; private set; }
        public ICommand SelectTypeCommand { get; private set; }
        public ICommand SelectLockCommand { get; private set; }
        public ICommand UnlockAllCommand { get; private set; }
        public ICommand LockAllCommand { get; private set; }
        public ICommand SetLockStateCommand { get; private set; }

        public ICommand SetApplicationStateCommand { get; private set; }

        public ICommand SaveLockStateCommand { get; private set; }
        public ICommand StartDayCommand { get; private set; }
        public ICommand EndDayCommand { get; private set; }
        public ICommand IncrementCommand { get; private set; }
        public ICommand DecrementCommand { get; private set; }
        public ICommand SaveDateTimeCommand { get; private set; }
        #endregion

        #region ObservableProperty Declarations

        /// <summary>
        /// Panel flags for the type picker, selection picker, date-time picker and lock-state
        /// panel; HideAll clears all four.
        /// </summary>
        [ObservableProperty]
        private bool selectTypeVisible;

        /// <summary>
        /// 0 while no type is picked, 1 after MACHINE and 2 after any other type string in
        /// SelectType; AddNew and Next("TYPE") reset it to 0.
        /// </summary>
        [ObservableProperty]
        private int lockoutMode;

        [ObservableProperty]
        private bool selectionPickerVisible;

        [ObservableProperty]
        private bool dateTimePickerVisible;

        [ObservableProperty]
        private bool setLockStateVisible;

        /// <summary>
        /// Starts at 12 in LoadContent; GetSelections sets 10, or 12 in SPECIAL machine mode when
        /// both 101 and 112 are among the selections.
        /// </summary>
        [ObservableProperty]
        private int columnCount;

        /// <summary>
        /// In SaveLockState, 1 locks and any other positive value unlocks; 0 means nothing has been
        /// chosen yet.
        /// </summary>
        [ObservableProperty]
        private int selectedMode;

        /// <summary>
        /// In SaveLockState, 1 applies the change to the chosen selection only, 2 to its row and 3
        /// to every selection; 0 means nothing chosen.
        /// </summary>
        [ObservableProperty]
        private int applicationMode;

        /// <summary>
        /// 99 means no day chosen; every enable check treats any value below 9 as a chosen day.
        /// </summary>
        [ObservableProperty]
        private int lockoutStartDay;

        [ObservableProperty]
        private int lockoutEndDay;

        /// <summary>
        /// Button brushes come in background and foreground pairs: App.Green with App.SystemBlack
        /// when that step can go ahead, App.LightGray with App.GrayBorder otherwise.
        /// </summary>
        [ObservableProperty]
        private IBrush nextColor;

        [ObservableProperty]
        private IBrush nextForegroundColor;

        [ObservableProperty]
        private IBrush saveChangesColor;

        [ObservableProperty]
        private IBrush saveChangesForground;
        [ObservableProperty]
        private IBrush saveModeColor;

        [ObservableProperty]
        private IBrush saveModeForground;
        [ObservableProperty]
        private IBrush saveTimeColor;

        [ObservableProperty]
        private IBrush saveTimeForground;

        /// <summary>
        /// The lockout being created or edited. Modify points it at an object already in Lockouts,
        /// while SelectType makes a new object that is not in the list yet.
        /// </summary>
        [ObservableProperty]
        private Lockout currentLockout;

        /// <summary>
        /// Selection picked in the picker; SaveLockState uses its code as the anchor for single and
        /// row changes.
        /// </summary>
        [ObservableProperty]
        private LockoutSelection currentLockoutSelection;

        [ObservableProperty]
        private ObservableCollection<Lockout> lockouts;

        /// <summary>
        /// The picker's items; methods replace the whole collection rather than editing it, so the
        /// binding sees a new value each time.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<LockoutSelection> lockoutSelections;

        /// <summary>
        /// Fields split from one controller line, reused for each line in turn.
        /// </summary>
        private string[] numbers;
        /// <summary>
        /// Raw text last returned by the monitor service; it is set inside background tasks and
        /// read only after they are awaited.
        /// </summary>
        private string result;

        private string enableLockout;
        private string disableLockout;

        /// <summary>
        /// progress, index, count, total and value are scratch values shared by the loading and
        /// saving methods.
        /// </summary>
        private double progress;
        private int index;
        private int count;
        private int total;

        private int value;

        private int modeIndex;

        /// <summary>
        /// True from AddNew until HideAll; tells SaveDateTime whether to append CurrentLockout or
        /// update the entry with its ID.
        /// </summary>
        private bool newLockoutStarted;

        /// <summary>
        /// Lockout being assembled in LoadLockouts: a td.disable line creates it and the following
        /// td.enable line completes it and adds it to the list.
        /// </summary>
        private Lockout lo;

        /// <summary>
        /// Working copy of a selection list. Besides scratch use, it carries the picker's list from
        /// GetSelections, SaveLockState, LockAll or UnlockAll into Next("SELECTIONS").
        /// </summary>
        private List<LockoutSelection> loadedSelections;
        private List<Lockout> loadedLockouts;
        /// <summary>
        /// Lines or items split from result, reused for the td., selLock and selection responses.
        /// </summary>
        private List<string> ucbLockouts;

        /// <summary>
        /// Every known selection code mapped to whether the current lockout locks it; built in
        /// GetSelections.
        /// </summary>
        private Dictionary<string, bool> selectionDict;

        private LockoutType loType;

        private Match enable;
        private Match disable;

        private GeneralDialogViewModel gdvm;
        private ProcessingDialogViewModel procVM;

        #endregion

        private readonly iUCBMonitorService ucbMonitorService;
        private readonly BririlixConfiguration ventureConfig;
        /// <summary>
        /// Takes the monitor service used for every controller read and write, and the
        /// configuration whose MachineMode sets the row length and column count.
        /// </summary>
        public LockoutManagerViewModel(iUCBMonitorService ucb, BririlixConfiguration config)
        {
            ucbMonitorService = ucb;
            ventureConfig = config;

            SaveChangesCommand = new RelayCommand(SaveChanges); 
            AddNewCommand = new RelayCommand(AddNew);
            CancelCommand = new RelayCommand<string>(Cancel);
            NextCommand = new RelayCommand<string>(Next);
            ModifyLockoutCommand = new RelayCommand<Lockout>(Modify);
            DeleteLockoutCommand = new RelayCommand<Lockout>(Delete);
            SelectTypeCommand = new RelayCommand<string>(SelectType);
            SelectLockCommand = new RelayCommand<LockoutSelection>(SelectLock);
            UnlockAllCommand = new RelayCommand(UnlockAll);
            LockAllCommand = new RelayCommand(LockAll);
            SetLockStateCommand = new RelayCommand<string>(SetLockState);
            SetApplicationStateCommand = new RelayCommand<string>(SetApplicationState);
            SaveLockStateCommand = new RelayCommand(SaveLockState);
            StartDayCommand = new RelayCommand<string>(SelectStartDay);
            EndDayCommand = new RelayCommand<string>(SelectEndDay);
            IncrementCommand = new RelayCommand<string>(IncrementValue);
            DecrementCommand = new RelayCommand<string>(DecrementValue);
            SaveDateTimeCommand = new RelayCommand(SaveDateTime);
            SaveChangesCommand = new RelayCommand(SaveChanges);
        }

        /// <summary>
        /// Resets every panel, button colour and choice to its starting state, then starts
        /// LoadLockouts without awaiting it, so the list fills after this method returns.
        /// </summary>
        public void LoadContent()
        {
            Lockouts = new ObservableCollection<Lockout>();
            CurrentLockout = null;
            CurrentLockoutSelection = null;
            SelectTypeVisible = false;
            SelectionPickerVisible = false;
            DateTimePickerVisible = false;
            SetLockStateVisible = false;
            newLockoutStarted = false;
            NextColor = App.LightGray;
            NextForegroundColor = App.GrayBorder;
            SaveChangesColor = App.LightGray;
            SaveChangesForground = App.GrayBorder;
            SaveModeColor = App.LightGray;
            SaveModeForground = App.GrayBorder;
            SaveTimeColor = App.LightGray;
            SaveTimeForground = App.GrayBorder;
            ColumnCount = 12;
            LockoutMode = 0;
            SelectedMode = 0;
            ApplicationMode = 0;
            LockoutStartDay = 99;
            LockoutEndDay = 99;
            LoadLockouts();
        }

        /// <summary>
        /// Reads the td. and selLock settings through the monitor service and turns them into the
        /// Lockouts list, updating the processing dialog as it goes. An exception is logged, and
        /// Lockouts keeps whatever it held before, since it is assigned only at the end.
        /// </summary>
        private async void LoadLockouts()
        {
            procVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();
            procVM.SetDialog("Loading Lockouts" + Environment.NewLine + "Please Wait ...", 0, false, false);
            this.ShowDialog(procVM, 60000);

            try
            {
                loadedLockouts = new List<Lockout>();

                // The service call runs on a worker task so the UI thread stays free; result is
                // read only after the await.
                await Task.Factory.StartNew(() =>
                {
                    result = ucbMonitorService.GetSettingElement("td.");
                });

                count = 0;
                index = 0;

                if (!string.IsNullOrEmpty(result))
                {
                    // Lines are split on \r once \n is removed; the first line is dropped and
                    // never parsed.
                    ucbLockouts = result.Replace("\n", string.Empty).Split("\r").ToList();
                    ucbLockouts.RemoveAt(0);

                    // Progress is count / total * 100. With 21 remaining lines, total is 20 and
                    // the 11th non-empty line (count 10) shows 50%.
                    total = ucbLockouts.Count - 1;

                    foreach (var item in ucbLockouts)
                    {
                        if (item.Length > 0)
                        {
                            progress = (((double)count / (double)total) * 100);
                            procVM.SetDialog("Loading Lockouts" + Environment.NewLine + "Please Wait ...", progress, false, false);
                            await Task.Delay(25);

                            // Only entries for the current index can match. Index moves on after
                            // its enable line, or after a line that matches neither pattern, so a
                            // disable line followed by its enable line yields one lockout.
                            enable = Regex.Match(item, $@"\btd.enable.{index};\b");
                            disable = Regex.Match(item, $@"\btd.disable.{index};\b");

                            enableLockout = enable.Groups[0].Value;
                            disableLockout = disable.Groups[0].Value;

                            if (!string.IsNullOrEmpty(disableLockout))
                            {
                                // Indexes 0 to 4 are machine lockouts and 5 and up are selection
                                // lockouts, the same split SaveChanges uses when it writes the
                                // slots.
                                loType = index > 4 ? LockoutType.SELECTIONS : LockoutType.MACHINE;
                                lo = new Lockout(loType, index);

                                // The fields come after the first ';' and are separated by commas.
                                // A save writes four of them: day, hour, minute and PM offset.
                                // The PM offset is taken back off the hour. Fewer than four fields set
                                // the day to NONE. A day number that LockoutDay does not define
                                // leaves the day unchanged.
                                numbers = item.Substring(item.IndexOf(";") + 1).Split(",");

                                if (numbers.Length > 3)
                                {
                                    if (int.TryParse(numbers[0], out value))
                                    {
                                        if (Enum.IsDefined(typeof(LockoutDay), value))
                                        {
                                            lo.StartDay = (LockoutDay)value;
                                        }
                                    }

                                    if (int.TryParse(numbers[1], out value))
                                    {
                                        lo.StartHour = value;
                                    }

                                    if (int.TryParse(numbers[2], out value))
                                    {
                                        lo.StartMinute = value;
                                    }

                                    // Example: the fields 1,15,30,12 give hour 15 and minute 30;
                                    // the offset 12 then sets StartPM and brings the hour back to
                                    // 3.
                                    if (int.TryParse(numbers[3], out value) && value > 0)
                                    {
                                        lo.StartPM = true;
                                        lo.StartHour -= value;
                                    }
                                }
                                else
                                {
                                    lo.StartDay = LockoutDay.NONE;
                                }
                            }
                            else if (!string.IsNullOrEmpty(enableLockout))
                            {
                                if (lo == null)
                                {
                                    lo = new Lockout(loType, index);
                                }

                                numbers = item.Substring(item.IndexOf(";") + 1).Split(",");

                                // The end fields follow the same rules as the start fields and
                                // fill EndDay, EndHour, EndMinute and EndPM.
                                if (numbers.Length > 3)
                                {
                                    if (int.TryParse(numbers[0], out value))
                                    {
                                        if (Enum.IsDefined(typeof(LockoutDay), value))
                                        {
                                            lo.EndDay = (LockoutDay)value;
                                        }
                                    }

                                    if (int.TryParse(numbers[1], out value))
                                    {
                                        lo.EndHour = value;
                                    }

                                    if (int.TryParse(numbers[2], out value))
                                    {
                                        lo.EndMinute = value;
                                    }

                                    if (int.TryParse(numbers[3], out value) && value > 0)
                                    {
                                        lo.EndPM = true;
                                        lo.EndHour -= value;
                                    }
                                }
                                else
                                {
                                    lo.EndDay = LockoutDay.NONE;
                                }

                                // The lockout is added only here, after its end fields are read,
                                // and index then moves to the next slot.
                                loadedLockouts.Add(lo);
                                index++;
                            }
                            else
                            {
                                // A line matching neither pattern still uses up the current index.
                                index++;
                            }

                            count++;
                        }
                    }

                    // Second pass: the selLock lines give the selection codes for each selection
                    // lockout.
                    await Task.Factory.StartNew(() =>
                    {
                        result = ucbMonitorService.GetSettingElement("selLock");
                    });

                    count = 0;
                    index = 0;

                    if (!string.IsNullOrEmpty(result))
                    {
                        ucbLockouts = result.Replace("\n", string.Empty).Split("\r").ToList();
                        ucbLockouts.RemoveAt(0);

                        total = ucbLockouts.Count - 1;

                        foreach (var item in ucbLockouts)
                        {

                            if (item.Length > 0)
                            {
                                progress = (((double)count++ / (double)total) * 100);
                                procVM.SetDialog("Loading Lockout Selections" + Environment.NewLine + "Please Wait ...", progress, false, false);
                                await Task.Delay(25);

                                // Here index counts every non-empty line, so the N-th non-empty
                                // line can only match selLockout.N.
                                enable = Regex.Match(item, $@"\bselLockout.{index};\b");

                                enableLockout = enable.Groups[0].Value;

                                if (!string.IsNullOrEmpty(enableLockout))
                                {
                                    // The substring keeps the first ';', so the split starts with
                                    // an empty string, which the length check below skips.
                                    // Example: selLockout.0;101;102 yields '', '101' and '102',
                                    // giving two locked selections.
                                    numbers = item.Substring(item.IndexOf(";")).Split(";");
                                    if (numbers.Length > 0)
                                    {
                                        loadedSelections = new List<LockoutSelection>();

                                        foreach (var num in numbers)
                                        {
                                            if (num.Length > 0)
                                            {
                                                loadedSelections.Add(new LockoutSelection(num, true));
                                            }
                                        }

                                        if (loadedSelections.Any())
                                        {
                                            // Selection entry N is attached to loadedLockouts[N +
                                            // 5], the lockout read for td index N + 5. This relies
                                            // on the list still holding every td entry in index
                                            // order, so removal must stay after this loop.
                                            loadedLockouts[index + 5].Selections = new ObservableCollection<LockoutSelection>(loadedSelections);
                                        }
                                    }
                                }

                                index++;
                            }
                        }
                    }

                    // The bar is set to 100 and held for half a second before the list is shown.
                    procVM.SetDialog("Loading Lockout Selections" + Environment.NewLine + "Please Wait ...", 100, false, false);
                    await Task.Delay(500);

                    // Lockout decides through CanBeRemoved which loaded entries are dropped; each
                    // remaining one then runs UpdateDisplay.
                    loadedLockouts.RemoveAll(x => x.CanBeRemoved());

                    loadedLockouts.ForEach(x => x.UpdateDisplay());

                    // Assigning a new collection, rather than filling the old one, raises a single
                    // change notification for the bound list.
                    Lockouts = new ObservableCollection<Lockout>(loadedLockouts);

                    this.CloseDialog();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unable to load UCB lockouts");
            }
        }

        /// <summary>
        /// Hides the panels and empties both lists; the null checks cover unloading before
        /// LoadLockouts has built loadedLockouts.
        /// </summary>
        public void UnloadContent()
        {
            newLockoutStarted = false;
            SelectTypeVisible = false;
            SelectionPickerVisible = false;
            DateTimePickerVisible = false;
            loadedLockouts?.Clear();
            Lockouts?.Clear();
        }

        /// <summary>
        /// Edits an existing lockout in place: CurrentLockout is the list's own object, and its
        /// days seed the picker fields. Machine lockouts go straight to the date-time picker;
        /// selection lockouts first load the selection picker.
        /// </summary>
        private void Modify(Lockout lockout)
        {
            CurrentLockout = lockout;
            LockoutStartDay = (int)CurrentLockout.StartDay;
            LockoutEndDay = (int)CurrentLockout.EndDay;

            if (CurrentLockout.Type == LockoutType.MACHINE)
            {
                DateTimePickerVisible = true;
            }
            else
            {
                SelectionPickerVisible = true;
                GetSelections();
            }
        }

        /// <summary>
        /// Removes the lockout from the in-memory list only; the controller keeps it until
        /// SaveChanges rewrites every slot.
        /// </summary>
        private void Delete(Lockout lockout)
        {
            CurrentLockout = null;
            loadedLockouts = Lockouts.ToList();
            loadedLockouts.Remove(lockout);
            Lockouts = new ObservableCollection<Lockout>(loadedLockouts);
        }

        /// <summary>
        /// Writes the whole list back to the controller as ten td slot pairs and five selLockout
        /// entries, then returns to the UCB hub whether or not the writes succeeded.
        /// </summary>
        private async void SaveChanges()
        {
            var saveSelections = string.Empty;

            procVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();
            procVM.SetDialog("Saving Lockouts" + Environment.NewLine + "Please Wait . . .", 0, false, false);
            this.ShowDialog(procVM, 60000);
            await Task.Delay(25);

            loadedLockouts = Lockouts.ToList();
            var machineLockouts = loadedLockouts.Where(x => x.Type == LockoutType.MACHINE).ToList();
            var selectionLockouts = loadedLockouts.Where(x => x.Type == LockoutType.SELECTIONS).ToList();

            // Ten slots, 0 to 4 for machine lockouts and 5 to 9 for selection lockouts, prefilled
            // with Monday-to-Monday placeholders so that unused slots are still written.
            Lockout[] save = new Lockout[10]
            {
                            new Lockout(LockoutType.MACHINE, 0){ StartDay = LockoutDay.MONDAYS, EndDay = LockoutDay.MONDAYS },
                            new Lockout(LockoutType.MACHINE, 1){ StartDay = LockoutDay.MONDAYS, EndDay = LockoutDay.MONDAYS },
                            new Lockout(LockoutType.MACHINE, 2){ StartDay = LockoutDay.MONDAYS, EndDay = LockoutDay.MONDAYS },
                            new Lockout(LockoutType.MACHINE, 3){ StartDay = LockoutDay.MONDAYS, EndDay = LockoutDay.MONDAYS },
                            new Lockout(LockoutType.MACHINE, 4){ StartDay = LockoutDay.MONDAYS, EndDay = LockoutDay.MONDAYS },
                            new Lockout(LockoutType.SELECTIONS, 5){ StartDay = LockoutDay.MONDAYS, EndDay = LockoutDay.MONDAYS },
                            new Lockout(LockoutType.SELECTIONS, 6){ StartDay = LockoutDay.MONDAYS, EndDay = LockoutDay.MONDAYS },
                            new Lockout(LockoutType.SELECTIONS, 7){ StartDay = LockoutDay.MONDAYS, EndDay = LockoutDay.MONDAYS },
                            new Lockout(LockoutType.SELECTIONS, 8){ StartDay = LockoutDay.MONDAYS, EndDay = LockoutDay.MONDAYS },
                            new Lockout(LockoutType.SELECTIONS, 9){ StartDay = LockoutDay.MONDAYS, EndDay = LockoutDay.MONDAYS },
            };

            try
            {
                // Lockouts fill their slots in list order, so a lockout's slot index comes from
                // its position, not its ID. AddNew keeps each type at five or fewer.
                count = 0;
                foreach (var ml in machineLockouts)
                {
                    save[count++] = ml;
                }

                count = 5;
                foreach (var sl in selectionLockouts)
                {
                    save[count++] = sl;
                }

                // total is the last slot index, so progress reaches 100 at slot 9.
                total = 9;

                for (var x = 0; x < save.Length; x++)
                {
                    progress = (((double)x / (double)total) * 100);
                    procVM.SetDialog("Saving Lockouts" + Environment.NewLine + "Please Wait . . .", progress, false, false);
                    await Task.Delay(25);

                    // PM adds 12 to the hour, and the 12 is also written as the fourth field,
                    // which LoadLockouts subtracts again. Example: 3 PM is written as hour 15 with
                    // offset 12.
                    value = save[x].StartPM ? 12 : 0;
                    var hour = save[x].StartHour + value;
                    
                    // Each write is awaited before x, hour or value change, so the lambda reads
                    // the values for this slot.
                    await Task.Factory.StartNew(() =>
                    {
                        ucbMonitorService.ChangeSetting($"td.disable.{x}", $"{(int)save[x].StartDay},{hour},{save[x].StartMinute},{value}");
                    });

                    value = save[x].EndPM ? 12 : 0;
                    hour = save[x].EndHour + value;

                    await Task.Factory.StartNew(() =>
                    {
                        ucbMonitorService.ChangeSetting($"td.enable.{x}", $"{(int)save[x].EndDay},{hour},{save[x].EndMinute},{value}");
                    });
                }

                count = 0;
                procVM.SetDialog("Saving Lockout Selections" + Environment.NewLine + "Please Wait . . .", 100, false, false);                
                await Task.Delay(25);

                // Selection lockouts take selLockout.0 upward in list order. Each entry is the
                // locked codes joined by ';', or empty when none are locked.
                foreach (var sl in loadedLockouts.Where(x => x.Type == LockoutType.SELECTIONS))
                {
                    loadedSelections = sl.Selections.Where(x => x.IsLocked).ToList();
                    saveSelections = String.Join(";", loadedSelections.Select(x => x.Selection).ToList());

                    await Task.Factory.StartNew(() =>
                    {
                        // count is advanced inside the task, but each task is awaited before the
                        // next starts, so the numbers stay in sequence.
                        ucbMonitorService.ChangeSetting($"selLockout.{count++}", saveSelections ?? string.Empty);
                    });
                }

                // The entries left over from deleted selection lockouts are cleared.
                while (count < 5)
                {
                    await Task.Factory.StartNew(() =>
                    {
                        ucbMonitorService.ChangeSetting($"selLockout.{count++}", string.Empty);
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unable to save lockouts");
            }

            // Also reached after a logged failure, so the dialog closes and the view returns to
            // the hub either way.
            this.CloseDialog();

            GoBackToUCBHub();
        }

        /// <summary>
        /// Checks both limits before any type is chosen, so having five lockouts of either type
        /// blocks adding one of the other type as well. Otherwise it opens the type picker in
        /// new-lockout mode with Next gray.
        /// </summary>
        private void AddNew()
        {
            NextColor = App.LightGray;
            NextForegroundColor = App.GrayBorder;

            loadedLockouts = Lockouts.ToList();
            count = loadedLockouts.Where(x => x.Type == LockoutType.MACHINE).Count();

            if (count >= 5)
            {
                ShowMessage("Maximum Machine Lockouts" + Environment.NewLine + "Has Been Reached!", MessageIcon.Warning, 3000);
                return;
            }

            count = loadedLockouts.Where(x => x.Type == LockoutType.SELECTIONS).Count();

            if (count >= 5)
            {
                ShowMessage("Maximum Selection Lockouts" + Environment.NewLine + "Has Been Reached!", MessageIcon.Warning, 3000);
                return;
            }

            LockoutMode = 0;
            newLockoutStarted = true;
            SelectTypeVisible = true;
        }

        /// <summary>
        /// Any non-empty type other than MACHINE creates a selection lockout. Both branches set
        /// LockoutMode above 0, so the Next button turns green.
        /// </summary>
        private void SelectType(string type)
        {
            if (!string.IsNullOrEmpty(type))
            {
                // The new lockout's ID is one above the highest ID in the list, so it matches no
                // other lockout.
                count = Lockouts.Any() ? Lockouts.Max(x => x.ID) + 1 : 0;

                if (type.Equals("MACHINE"))
                {
                    LockoutMode = 1;
                    CurrentLockout = new Lockout(LockoutType.MACHINE, count);
                }
                else
                {
                    LockoutMode = 2;
                    CurrentLockout = new Lockout(LockoutType.SELECTIONS, count);
                }

                if (LockoutMode > 0)
                {
                    NextColor = App.Green;
                    NextForegroundColor = App.SystemBlack;
                }
                else
                {
                    NextColor = App.LightGray;
                    NextForegroundColor = App.GrayBorder;
                }
            }
        }

        /// <summary>
        /// Drives the two steps after the type is chosen. TYPE resets the choices and opens the
        /// picker for CurrentLockout's type. SELECTIONS moves on to the date-time picker only when
        /// the picker list holds a locked selection; otherwise it closes everything with a warning.
        /// </summary>
        private void Next(string mode)
        {
            if (!string.IsNullOrEmpty(mode))
            {
                if(mode.Equals("TYPE"))
                {
                    SelectTypeVisible = false;
                    LockoutMode = 0;
                    LockoutStartDay = 99;
                    LockoutEndDay = 99;

                    if (CurrentLockout != null)
                    {
                        if (CurrentLockout.Type == LockoutType.MACHINE)
                        {
                            DateTimePickerVisible = true;
                        }
                        else
                        {
                            SelectionPickerVisible = true;
                            GetSelections();
                        }
                    }
                }

                if(mode.Equals("SELECTIONS"))
                {
                    if(CurrentLockout != null)
                    {
                        // The locked state comes from loadedSelections, so marks made through the
                        // picker, LockAll or UnlockAll count here.
                        if (loadedSelections.Any(x => x.IsLocked))
                        {
                            CurrentLockout.Selections = new ObservableCollection<LockoutSelection>(loadedSelections);

                            // Save Time turns green here only when both days are already below 9,
                            // as when Modify copied them from an existing lockout.
                            if (LockoutStartDay < 9 && LockoutEndDay < 9)
                            {
                                SaveTimeColor = App.Green;
                                SaveTimeForground = App.SystemBlack;
                            }
                            else
                            {
                                SaveTimeColor = App.LightGray;
                                SaveTimeForground = App.GrayBorder;
                            }

                            SelectionPickerVisible = false;
                            DateTimePickerVisible = true;
                        }
                        else
                        {
                            HideAll();
                            ShowMessage("No Locked Selections Found!" + Environment.NewLine + "Cancelling Operation", MessageIcon.Warning, 3000);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// HIDE closes every panel and colours Save Changes from the mode and day choices; LOCK
        /// closes only the lock-state panel; EXIT, null or empty text returns to the hub; any other
        /// text does nothing.
        /// </summary>
        private void Cancel(string mode)
        {
            if (!string.IsNullOrEmpty(mode))
            {
                if(mode.Equals("HIDE"))
                {
                    HideAll();

                    // All four choices must be set: both modes above 0 and both days below 9.
                    if (SelectedMode > 0 && ApplicationMode > 0 && LockoutStartDay < 9 && LockoutEndDay < 9)
                    {
                        SaveChangesColor = App.Green;
                        SaveChangesForground = App.SystemBlack;
                    }
                    else
                    {
                        SaveChangesColor = App.LightGray;
                        SaveChangesForground = App.GrayBorder;
                    }
                }
                else if(mode.Equals("LOCK"))
                {
                    SetLockStateVisible = false;
                }
                else if(mode.Equals("EXIT"))
                {
                    GoBackToUCBHub();
                }
            }
            else
            {
                GoBackToUCBHub();
            }
        }
        /// <summary>
        /// Also clears newLockoutStarted, so a later SaveDateTime updates an existing entry instead
        /// of appending one.
        /// </summary>
        private void HideAll()
        {
            newLockoutStarted = false;
            SelectTypeVisible = false;
            SelectionPickerVisible = false;
            DateTimePickerVisible = false;
            SetLockStateVisible = false;
        }

        private void GoBackToUCBHub()
        {
            this.ChangeView(App.Current.IoC.GetService<UCBHubViewModel>());
        }

        /// <summary>
        /// Opens the lock-state panel for one selection with both modes reset. The save button
        /// stays gray until SetLockState and SetApplicationState each receive a positive number.
        /// </summary>
        private void SelectLock(LockoutSelection ls)
        {
            CurrentLockoutSelection = ls;
            SelectedMode = 0;
            ApplicationMode = 0;
            SaveModeColor = App.LightGray;
            SaveModeForground = App.GrayBorder;
            SetLockStateVisible = true;
        }

        /// <summary>
        /// Unlocks every picker entry and replaces the collection so the view rebinds;
        /// loadedSelections then holds these entries for Next("SELECTIONS").
        /// </summary>
        private void UnlockAll()
        {
            if(LockoutSelections != null && LockoutSelections.Any())
            {
                loadedSelections = LockoutSelections.ToList();
                loadedSelections.ForEach(x => x.SetLock(false));
                LockoutSelections = new ObservableCollection<LockoutSelection>(loadedSelections);
            }
        }

        /// <summary>
        /// Same as UnlockAll, but locks every entry.
        /// </summary>
        private void LockAll()
        {
            if (LockoutSelections != null && LockoutSelections.Any())
            {
                loadedSelections = LockoutSelections.ToList();
                loadedSelections.ForEach(x => x.SetLock(true));
                LockoutSelections = new ObservableCollection<LockoutSelection>(loadedSelections);
            }
        }

        /// <summary>
        /// A non-numeric argument keeps the previous SelectedMode; the button colour is recomputed
        /// either way.
        /// </summary>
        private void SetLockState(string mode)
        {
            if(int.TryParse(mode, out modeIndex))
            {
                SelectedMode = modeIndex;
            }

            if(SelectedMode > 0 && ApplicationMode > 0)
            {
                SaveModeColor = App.Green;
                SaveModeForground = App.SystemBlack;
            }
            else
            {
                SaveModeColor = App.LightGray;
                SaveModeForground = App.GrayBorder;
            }
        }

        /// <summary>
        /// Same rules as SetLockState, applied to ApplicationMode.
        /// </summary>
        private void SetApplicationState(string mode)
        {
            if (int.TryParse(mode, out modeIndex))
            {
                ApplicationMode = modeIndex;
            }

            if (SelectedMode > 0 && ApplicationMode > 0)
            {
                SaveModeColor = App.Green;
                SaveModeForground = App.SystemBlack;
            }
            else
            {
                SaveModeColor = App.LightGray;
                SaveModeForground = App.GrayBorder;
            }
        }

        /// <summary>
        /// Applies the chosen lock or unlock to the current lockout's selections, at the scope
        /// ApplicationMode picks. It reads CurrentLockout.Selections, so CurrentLockout must
        /// already be set.
        /// </summary>
        private async void SaveLockState()
        {
            if (SelectedMode > 0 && ApplicationMode > 0)
            {
                if (CurrentLockoutSelection != null)
                {
                    SetLockStateVisible = false;
                    await Task.Delay(25);

                    loadedSelections = CurrentLockout.Selections.ToList();

                    if (ApplicationMode == 1)
                    {
                        loadedSelections.Where(x => x.Selection == CurrentLockoutSelection.Selection).ToList().ForEach(x => x.SetLock(SelectedMode == 1));
                    }
                    else if(ApplicationMode == 2)
                    {
                        var row = string.Empty;
                        // The row prefix is two characters in A_BLOCK mode and one otherwise.
                        // Example: selection 112 gives row 11 in A_BLOCK mode, so only codes
                        // starting with 11 change; otherwise the row is 1, and 101 changes too.
                        if (ventureConfig.MachineMode == UCBMachineMode.A_BLOCK)
                        {
                            row = CurrentLockoutSelection.Selection.Substring(0, 2);
                        }
                        else
                        {
                            row = CurrentLockoutSelection.Selection.Substring(0, 1);
                        }

                        loadedSelections.Where(x => x.Selection.StartsWith(row)).ToList().ForEach(x => x.SetLock(SelectedMode == 1));
                    }
                    else if (ApplicationMode == 3)
                    {
                        // Mode 3 sets every entry in both the lockout's collection and the working
                        // list.
                        foreach (var sel in CurrentLockout.Selections)
                        {
                            sel.SetLock(SelectedMode == 1);
                        }

                        loadedSelections.ForEach(x => x.SetLock(SelectedMode == 1));
                    }

                    // Next turns green only while at least one selection stays locked.
                    if (loadedSelections.Any(x => x.IsLocked))
                    {
                        NextColor = App.Green;
                        NextForegroundColor = App.SystemBlack;
                    }
                    else
                    {
                        NextColor = App.LightGray;
                        NextForegroundColor = App.GrayBorder;
                    }

                    // The picker collection is replaced with loadedSelections, which
                    // Next("SELECTIONS") later copies into the lockout.
                    LockoutSelections = new ObservableCollection<LockoutSelection>(loadedSelections);
                }
                else
                {
                    HideAll();

                    gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                    gdvm.SetDialog("There was an error with the operation", MessageIcon.Error);
                }
            }
        }

        /// <summary>
        /// Builds the full selection list from the controller with every entry unlocked. It then
        /// marks as locked the selections of the current lockout that a selLockout entry lists.
        /// Callers do not await it, so the picker fills after they return.
        /// </summary>
        private async void GetSelections()
        {
            procVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();
            procVM.SetDialog("Loading Selections" + Environment.NewLine + "Please Wait . . .", 0, false, false);
            this.ShowDialog(procVM, 60000);
            // The picker is emptied first, and Next goes gray until SaveLockState finds a locked
            // selection.
            LockoutSelections?.Clear();

            NextColor = App.LightGray;
            NextForegroundColor = App.GrayBorder;

            await Task.Delay(250);

            try
            {
                await Task.Factory.StartNew(() =>
                {
                    result = ucbMonitorService.GetSelections();
                });

                if (!string.IsNullOrEmpty(result))
                {
                    selectionDict = new Dictionary<string, bool>();
                    // The selection list is ';'-separated; entries shorter than three characters
                    // are skipped below.
                    ucbLockouts = result.Split(";").ToList();

                    ColumnCount = 10;

                    // Twelve columns only in SPECIAL mode with both 101 and 112 present; ten
                    // otherwise.
                    if(ventureConfig.MachineMode == UCBMachineMode.SPECIAL && ucbLockouts.Contains("101") && ucbLockouts.Contains("112"))
                    {
                        ColumnCount = 12;
                    }

                    total = ucbLockouts.Count - 1;
                    count = 0;

                    foreach (var selection in ucbLockouts)
                    {
                        progress = (((double)count++ / (double)total) * 100);

                        if (selection.Length >= 3)
                        {
                            // Every code starts unlocked. Dictionary.Add throws on a repeated
                            // code, and the catch below logs it.
                            selectionDict.Add(selection, false);

                            procVM.SetDialog("Loading Selections" + Environment.NewLine + "Please Wait . . .", progress, false, false);
                            await Task.Delay(25);
                        }
                    }

                    await Task.Factory.StartNew(() =>
                    {
                        result = ucbMonitorService.GetSettingElement("selLock");
                    });

                    if (!string.IsNullOrEmpty(result))
                    {
                        ucbLockouts = result.Replace("\n", string.Empty).Split("\r").ToList();
                        ucbLockouts.RemoveAt(0);

                        count = 0;
                        index = 0;
                        total = ucbLockouts.Count - 1;

                        foreach (var item in ucbLockouts)
                        {

                            if (item.Length > 0)
                            {
                                progress = (((double)count++ / (double)total) * 100);
                                procVM.SetDialog("Loading Locked Selections" + Environment.NewLine + "Please Wait ...", progress, false, false);
                                await Task.Delay(25);

                                // As in LoadLockouts, index counts non-empty lines, and each line
                                // can only match selLockout.index.
                                enable = Regex.Match(item, $@"\bselLockout.{index};\b");
                                enableLockout = enable.Groups[0].Value;

                                if (!string.IsNullOrEmpty(enableLockout))
                                {
                                    // The leading empty string left by keeping the first ';' never
                                    // matches a dictionary key, because keys have at least three
                                    // characters.
                                    numbers = item.Substring(item.IndexOf(";")).Split(";");
                                    if (numbers.Length > 1)
                                    {
                                        foreach (var num in numbers)
                                        {
                                            // Only the current lockout's own selections show as locked.
                                            if (selectionDict.ContainsKey(num) && CurrentLockout?.Selections?.Any(x => x.Selection == num && x.IsLocked) == true)
                                            {
                                                selectionDict[num] = true;                                                
                                            }
                                        }
                                    }
                                }

                                index++;
                            }
                        }

                        // The same list becomes both the picker items and the lockout's
                        // Selections, now holding every known code.
                        if (CurrentLockout != null)
                        {
                            loadedSelections = new List<LockoutSelection>();
                            foreach (var valueSet in selectionDict)
                            {
                                loadedSelections.Add(new LockoutSelection(valueSet.Key, valueSet.Value));
                            }

                            LockoutSelections = new ObservableCollection<LockoutSelection>(loadedSelections);
                            CurrentLockout.Selections = new ObservableCollection<LockoutSelection>(loadedSelections);
                        }
                    }

                    // The dialog is closed only when the service returned a selection list.
                    this.CloseDialog();
                }
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Unable to load lockout selections");                
            }
        }

        /// <summary>
        /// Stores the day in the picker field and on CurrentLockout (true marks the start day),
        /// then turns Save Time green only when both days are below 9.
        /// </summary>
        private void SelectStartDay(string mode)
        {
            if (int.TryParse(mode, out modeIndex))
            {
                LockoutStartDay = modeIndex;

                if(CurrentLockout != null)
                {
                    CurrentLockout.SetDay(modeIndex, true);
                }
            }

            if (LockoutStartDay < 9 && LockoutEndDay < 9)
            {
                SaveTimeColor = App.Green;
                SaveTimeForground = App.SystemBlack;
            }
            else
            {
                SaveTimeColor = App.LightGray;
                SaveTimeForground = App.GrayBorder;
            }
        }

        /// <summary>
        /// Mirror of SelectStartDay for the end day, passing false to SetDay.
        /// </summary>
        private void SelectEndDay(string mode)
        {
            if (int.TryParse(mode, out modeIndex))
            {
                LockoutEndDay = modeIndex;

                if (CurrentLockout != null)
                {
                    CurrentLockout.SetDay(modeIndex, false);
                }
            }

            if (LockoutStartDay < 9 && LockoutEndDay < 9)
            {
                SaveTimeColor = App.Green;
                SaveTimeForground = App.SystemBlack;
            }
            else
            {
                SaveTimeColor = App.LightGray;
                SaveTimeForground = App.GrayBorder;
            }
        }

        /// <summary>
        /// The position text is passed to Lockout unchanged; nothing happens without a current
        /// lockout.
        /// </summary>
        private void IncrementValue(string position)
        {
            if(CurrentLockout != null)
            {
                CurrentLockout.Increment(position);
            }
        }

        private void DecrementValue(string position)
        {
            if (CurrentLockout != null)
            {
                CurrentLockout.Decrement(position);
            }
        }

        /// <summary>
        /// Commits the picker to the in-memory list only; the controller is written later by
        /// SaveChanges. New lockouts are appended, and existing ones are matched by ID and updated
        /// from CurrentLockout.
        /// </summary>
        private async void SaveDateTime()
        {
            if(LockoutStartDay < 9 && LockoutEndDay < 9)
            {
                if (CurrentLockout != null)
                {
                    procVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();
                    procVM.SetDialog("Saving Lockout Setup" + Environment.NewLine + "Please Wait . . .", false, false);
                    this.ShowDialog(procVM, 3000);
                    await Task.Delay(1000);

                    CurrentLockout.StartDay = (LockoutDay)LockoutStartDay;
                    CurrentLockout.EndDay = (LockoutDay)LockoutEndDay;

                    // The list is copied before Lockouts.Clear, so clearing the old collection
                    // does not lose the items.
                    loadedLockouts = Lockouts.ToList();

                    if (newLockoutStarted)
                    {
                        loadedLockouts.Add(CurrentLockout);
                    }
                    else
                    {
                        loadedLockouts.Where(x => x.ID == CurrentLockout.ID).ToList().ForEach(x => x.UpdateLockout(CurrentLockout));
                    }

                    Lockouts.Clear();
                    Lockouts = new ObservableCollection<Lockout>(loadedLockouts);

                    // Save Changes turns green because the list now holds changes not yet written
                    // to the controller.
                    SaveChangesColor = App.Green;
                    SaveChangesForground = App.SystemBlack;

                    await Task.Delay(1000);

                    HideAll();
                }
            }
        }

        /// <summary>
        /// Fetches a dialog model from the container, sets its text and icon, and shows it with the
        /// given timeout.
        /// </summary>
        private void ShowMessage(string message, MessageIcon icon, int timeout = 3000)
        {
            gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
            gdvm.SetDialog(message, icon);
            this.ShowDialog(gdvm, timeout);
        }
    }
}
