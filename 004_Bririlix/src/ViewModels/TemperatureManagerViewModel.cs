/*
 * Drives a temperature and health-lockout screen whose data is read from and written to the UCB
 * monitor service. LoadContent resets the bound state and starts GetLockouts, which, behind a
 * processing dialog, reads selections, the current temperature, the temperature setpoint and the
 * health locks in turn, each later stage running only if the earlier one produced a value.
 * ChangeSetpoint opens the setpoint panel and starts a 10 second timer that re-reads the
 * temperature until UnloadContent stops it. A setpoint is written to the service as soon as it is
 * saved. Exemption edits only change the local Lockouts list until SaveChanges writes the enabled
 * selections and returns to the hub.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DeviceService;
using MiddlewareService;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Text.RegularExpressions;
using UCBMonitorService;
using Bririlix.Configuration;
using Bririlix.Extensions;
using Bririlix.Models;
using SystemTimer = System.Timers.Timer;

namespace Bririlix.ViewModels ;

public partial class TemperatureManagerViewModel : ObservableObject, iViewModel
{
    #region Public Objects
    /// <summary>
    /// Shown by ChangeSetpoint and hidden again by SaveSetpoint or CancelSetpoint.
    /// </summary>
    [ObservableProperty]
    private bool changeSetpointVisible;
    /// <summary>
    /// Shown by SelectExemption and hidden by SaveExemption (once both modes are chosen) or
    /// CancelExemption.
    /// </summary>
    [ObservableProperty]
    private bool changeLockoutsVisible;

    [ObservableProperty]
    private string actualTemperature;
    [ObservableProperty]
    private string currentSetpoint;
    /// <summary>
    /// Stays 0 until selections load, then 10, or 12 in Alto mode when both 101 and 112 are
    /// present.
    /// </summary>
    [ObservableProperty]
    private int columnCount;

    /// <summary>
    /// Tens digit of the setpoint being edited. CheckSetpoint keeps it and SetpointMinor (the units
    /// digit) in 0–9.
    /// </summary>
    [ObservableProperty]
    private int setpointMajor;
    [ObservableProperty]
    private int setpointMinor;
    /// <summary>
    /// 0 means no choice, 1 enable, 2 disable, as set by ToggleExemption.
    /// </summary>
    [ObservableProperty]
    private int exemptionMode;
    /// <summary>
    /// 0 means no choice, 1 the chosen selection, 2 its row, 3 all selections, as set by ApplyTo.
    /// </summary>
    [ObservableProperty]
    private int applicationMode;

    /// <summary>
    /// Grey (LightGray/GrayBorder) marks a button as not ready and green/black as ready. These two
    /// turn green through EnableSaveChanges once any setpoint or exemption change is made.
    /// </summary>
    [ObservableProperty]
    private IBrush saveChangesBackground;
    [ObservableProperty]
    private IBrush saveChangesForeground;
    [ObservableProperty]
    private IBrush saveSetpointBackground;
    [ObservableProperty]
    private IBrush saveSetpointForeground;
    [ObservableProperty]
    private IBrush saveExemptionBackground;
    [ObservableProperty]
    private IBrush saveExemptionForeground;

    [ObservableProperty]
    private ObservableCollection<HealthLockout> lockouts;
    #endregion

    #region Private Objects
    /// <summary>
    /// Placeholder for an unknown temperature. GetLockouts compares ActualTemperature and
    /// CurrentSetpoint against it to decide whether to run the next stage.
    /// </summary>
    private const string NOTEMP = "--°F";
    private const string FAHRENHEIT = "°F";
    private const string ENABLE = "ENABLE";
    private const string DISABLE = "DISABLE";
    private const string SELECTION = "SELECTION";
    private const string ROW = "ROW";
    private const string ALL = "ALL";
    private const string MAJOR = "MAJOR";
    private const string MINOR = "MINOR";

    /// <summary>
    /// Polls the temperature every 10 seconds while the setpoint panel has been opened.
    /// </summary>
    private SystemTimer tempTimer;
    /// <summary>
    /// Holds the reply of the latest service call. GetLockouts, GetTemperature (also run from the
    /// timer) and SaveChanges all share it, so any read of it must follow its own call.
    /// </summary>
    private string result;
    private string matchResult;
    private HealthLockout selectedLockout;
    private string[] numbers;
    private string[] allSelections;
    private Match txtMatch;
    private List<string> strList;
    private List<HealthLockout> loList;
    /// <summary>
    /// Maps each selection code from the service to whether its health lock is enabled. It is built
    /// from GetSelections and then updated from the selHealth reply.
    /// </summary>
    private Dictionary<string, bool> selDict;
    private ProcessingDialogViewModel procVM;
    private GeneralDialogViewModel gdvm;
    private double progress;
    private int index, count, total, value;
    private int modeIndex;
    private int temperature;
    /// <summary>
    /// Static, so the last loaded or saved setpoint is shared by every instance of this view model.
    /// </summary>
    private static int loadedSetpoint;
    private readonly static Logger logger = LogManager.GetLogger("UCB");
    #endregion

    #region Private Services
    private iUCBMonitorService ucbMonitorService;
    private BririlixConfiguration ventureConfig;
    #endregion

    #region Commands
    public System.Windows.Input.ICommand ChangeSetpointCommand { get; private set; }
    public System.Windows.Input.ICommand SaveChangesCommand { get; private set; }
    public System.Windows.Input.ICommand ClearExemptionsCommand { get; private set; }
    public System.Windows.Input.ICommand ExitCommand { get; private set; }

    public System.Windows.Input.ICommand IncreaseCommand { get; private set; }
    public System.Windows.Input.ICommand DecreaseCommand { get; private set; }
    public System.Windows.Input.ICommand SaveSetpointCommand { get; private set; }
    public System.Windows.Input.ICommand CancelSetpointCommand { get; private set; }

    public System.Windows.Input.ICommand SelectExemptionCommand { get; private set; }
    public System.Windows.Input.ICommand ToggleExemptionCommand { get; private set; }
    public System.Windows.Input.ICommand ApplyToCommand { get; private set; }
    public System.Windows.Input.ICommand SaveExemptionCommand { get; private set; }
    public System.Windows.Input.ICommand CancelExemptionCommand { get; private set; }
    #endregion

    /// <summary>
    /// Wires each command to its handler. The timer is configured here but only started by
    /// ChangeSetpoint.
    /// </summary>
    public TemperatureManagerViewModel(iUCBMonitorService ucb, BririlixConfiguration config)
    {
        ucbMonitorService = ucb;
        ventureConfig = config;
        ChangeSetpointCommand = new RelayCommand(ChangeSetpoint);
        SaveChangesCommand = new RelayCommand(SaveChanges);
        ClearExemptionsCommand = new RelayCommand(ClearExemptions);
        ExitCommand = new RelayCommand(Exit);

        IncreaseCommand = new RelayCommand<string>(Increase);
        DecreaseCommand = new RelayCommand<string>(Decrease);
        SaveSetpointCommand = new RelayCommand(SaveSetpoint);
        CancelSetpointCommand = new RelayCommand(CancelSetpoint);

        SelectExemptionCommand = new RelayCommand<HealthLockout>(SelectExemption);
        ToggleExemptionCommand = new RelayCommand<string>(ToggleExemption);
        ApplyToCommand = new RelayCommand<string>(ApplyTo);
        SaveExemptionCommand = new RelayCommand(SaveExemption);
        CancelExemptionCommand = new RelayCommand(CancelExemption);

        tempTimer = new SystemTimer();
        tempTimer.Interval = 10000;
        tempTimer.AutoReset = true;
        tempTimer.Elapsed += TempTimer_Elapsed;
    }

    #region Public Methods
    /// <summary>
    /// Resets every bound value to its empty or grey state before loading. GetLockouts is async
    /// void, so this returns as soon as loading starts.
    /// </summary>
    public void LoadContent()
    {
        ChangeSetpointVisible = false;
        ChangeLockoutsVisible = false;
        ActualTemperature = NOTEMP;
        CurrentSetpoint = NOTEMP;
        ColumnCount = 0;

        SetpointMajor = 0;
        SetpointMinor = 0;
        ExemptionMode = 0;
        ApplicationMode = 0;

        SaveChangesBackground = App.LightGray;
        SaveChangesForeground = App.GrayBorder;
        SaveSetpointBackground = App.LightGray;
        SaveSetpointForeground = App.GrayBorder;
        SaveExemptionBackground = App.LightGray;
        SaveExemptionForeground = App.GrayBorder;

        GetLockouts();
    }

    /// <summary>
    /// Dropping Lockouts means the next LoadContent rebuilds it from the service.
    /// </summary>
    public void UnloadContent()
    {
        tempTimer.Stop();
        Lockouts = null;
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Runs four service reads in order under a processing dialog with a 60 second timeout. The
    /// temperature stage decides whether the setpoint is read, and the setpoint decides whether
    /// health locks are read. Any exception, such as a duplicate selection code in selDict.Add, is
    /// logged and shown as "Operation Failed".
    /// </summary>
    private async void GetLockouts()
    {
        ActualTemperature = NOTEMP;
        CurrentSetpoint = NOTEMP;

        procVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();
        procVM.SetDialog("Getting Selections" + Environment.NewLine + "Please Wait . . .", 0);
        this.ShowDialog(procVM, 60000);
        await Task.Delay(500);

        try
        {
            // Both collections are reused between loads and cleared so a repeated load does not
            // keep earlier entries.
            if (loList == null)
            {
                loList = new List<HealthLockout>();
            }
            loList?.Clear();

            if (selDict == null)
            {
                selDict = new Dictionary<string, bool>();
            }
            selDict?.Clear();

            // Each blocking service call runs on a background task. The lambda stores its reply in
            // the shared result field.
            await Task.Factory.StartNew(() =>
            {
                result = ucbMonitorService.GetSelections();
            });
            if (!string.IsNullOrEmpty(result))
            {
                allSelections = result.Split(';');
                ColumnCount = 10;
                if (ventureConfig.MachineMode == UCBMachineMode.Alto && allSelections.Contains("101") && allSelections.Contains("112"))
                {
                    ColumnCount = 12;
                }
                // Progress is index over the last index. For "101;102;" the split gives three
                // parts, total is 2, and the parts at index 0 and 1 report 0% and 50%. The empty
                // last part is skipped by the length check.
                total = allSelections.Length - 1;
                count = 0;
                foreach (string selection in allSelections)
                {
                    index = count++;
                    progress = ((double)index / total) * 100d;
                    // Parts shorter than three characters, such as the empty one after a trailing
                    // ';', are not treated as selections.
                    if (selection.Length >= 3)
                    {
                        selDict.Add(selection, false);
                        procVM.SetDialog("Getting Selections" + Environment.NewLine + "Please Wait . . .", progress);
                        await Task.Delay(25);
                    }
                }
            }

            procVM.SetDialog("Getting Current Temperature" + Environment.NewLine + "Please Wait . . .", 0);
            await Task.Delay(500);
            await Task.Factory.StartNew(() =>
            {
                result = ucbMonitorService.GetTemperature();
            });
            if (!string.IsNullOrEmpty(result))
            {
                if (int.TryParse(result, out temperature))
                {
                    // A reading above 150 is taken to mean no probe is fitted, and
                    // ActualTemperature stays "--°F".
                    if (temperature > 150)
                    {
                        ShowMessage("No Temperature Probe Installed", MessageIcon.Warning, 3000);
                    }
                    else
                    {
                        ActualTemperature = $"{temperature}{FAHRENHEIT}";
                    }
                }
                else
                {
                    ShowMessage("No Temperature Probe Installed", MessageIcon.Warning, 3000);
                }
            }
            else
            {
                ShowMessage("No Temperature Probe Installed", MessageIcon.Warning, 3000);
            }

            // Without a temperature the setpoint and health-lock stages are both skipped.
            if (!ActualTemperature.Equals(NOTEMP))
            {
                procVM.SetDialog("Getting Current Temperature" + Environment.NewLine + "Please Wait . . .", 100);
                await Task.Delay(500);
                procVM.SetDialog("Getting Temperature Setpoint" + Environment.NewLine + "Please Wait . . .", 0);
                await Task.Delay(25);

                await Task.Factory.StartNew(() =>
                {
                    result = ucbMonitorService.GetSettingElement("set.Temper");
                });
                if (!string.IsNullOrEmpty(result))
                {
                    // Line feeds are dropped and the reply is split on carriage returns. The first
                    // line is discarded and the setting is read from the next one.
                    strList = result.Replace("\n", string.Empty).Split("\r").ToList<string>();
                    if (strList != null && strList.Count > 1)
                    {
                        strList.RemoveAt(0);

                        // The dot in the pattern matches any character, and the trailing \b needs
                        // a word character after ';'. For "set.Temperatura;38" the text after the
                        // last ';' parses to 38, giving "38°F". If there is no match,
                        // CurrentSetpoint stays "--°F" and no message is shown.
                        txtMatch = Regex.Match(strList[0], "\\bset.Temperatura;\\b");
                        matchResult = txtMatch.Groups[0].Value;
                        if (!string.IsNullOrEmpty(matchResult))
                        {
                            if (int.TryParse(strList[0].Substring(strList[0].LastIndexOf(";") + 1), out temperature))
                            {
                                loadedSetpoint = temperature;
                                CurrentSetpoint = $"{temperature}°F";
                            }
                        }
                    }
                    else
                    {
                        ShowMessage("Operation Failed", MessageIcon.Error, 3000);
                    }
                }
                else
                {
                    ShowMessage("Request Returned NULL", MessageIcon.Error, 3000);
                }
            }

            // Health locks are read only once a setpoint was found.
            if (!CurrentSetpoint.Equals(NOTEMP))
            {
                procVM.SetDialog("Getting Temperature Setpoint" + Environment.NewLine + "Please Wait . . .", 100);
                await Task.Delay(500);
                procVM.SetDialog("Getting Health Locks" + Environment.NewLine + "Please Wait . . .", 0);
                await Task.Delay(25);

                await Task.Factory.StartNew(() =>
                {
                    result = ucbMonitorService.GetSettingElement("selHealth");
                });
                if (!string.IsNullOrEmpty(result))
                {
                    strList = result.Replace("\n", string.Empty).Split("\r").ToList<string>();
                    if (strList != null && strList.Count > 1)
                    {
                        strList.RemoveAt(0);
                        // Lines shorter than three characters are removed. If none remain, every
                        // selection is still listed, all disabled.
                        strList.RemoveAll(x => x.Length < 3);
                        if (strList.Any())
                        {
                            txtMatch = Regex.Match(strList[0], "\\bselHealth.0\\b");
                            matchResult = txtMatch.Groups[0].Value;
                            if (!string.IsNullOrEmpty(matchResult))
                            {
                                // The substring starts at the first ';', so the split's first
                                // element is empty. For "selHealth.0;101;105" the parts are "",
                                // "101" and "105", and 101 and 105 are marked enabled. Codes that
                                // are not in selDict are ignored.
                                numbers = strList[0].Substring(strList[0].IndexOf(";")).Split(";");
                                foreach (string number in numbers)
                                {
                                    if (selDict.ContainsKey(number))
                                    {
                                        selDict[number] = true;
                                    }
                                }
                            }
                        }
                        foreach (var kvp in selDict)
                        {
                            loList.Add(new HealthLockout(kvp.Key, kvp.Value));
                        }
                        // A new collection is assigned so the bound Lockouts property raises a
                        // change.
                        Lockouts = new ObservableCollection<HealthLockout>(loList);

                        procVM.SetDialog("Getting Health Locks" + Environment.NewLine + "Please Wait . . .", 100);
                        await Task.Delay(500);
                        this.CloseDialog();
                    }
                    else
                    {
                        procVM.SetDialog("Getting Health Locks" + Environment.NewLine + "Please Wait . . .", 100);
                        await Task.Delay(500);
                        this.CloseDialog();
                    }
                }
                else
                {
                    ShowMessage("Operation Failed", MessageIcon.Error, 3000);
                }
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Unable to get health lockouts");
            ShowMessage("Operation Failed", MessageIcon.Error, 3000);
        }
    }

    /// <summary>
    /// Called by TempTimer_Elapsed. Being async void, it returns to the caller at its first await.
    /// </summary>
    private async void GetTemperature()
    {
        await Task.Factory.StartNew(() =>
        {
            result = ucbMonitorService.GetTemperature();
        });
        // An empty reply leaves the shown temperature unchanged. A non-numeric reply, or one above
        // 150 (no probe, as in GetLockouts), shows "--°F".
        if (!string.IsNullOrEmpty(result))
        {
            if (int.TryParse(result, out temperature) && temperature <= 150)
            {
                ActualTemperature = $"{temperature}{FAHRENHEIT}";
            }
            else
            {
                ActualTemperature = NOTEMP;
            }
        }
    }

    /// <summary>
    /// The timer is not stopped when the panel closes. It keeps polling until UnloadContent.
    /// </summary>
    private void ChangeSetpoint()
    {
        ChangeSetpointVisible = true;
        tempTimer.Start();
    }

    /// <summary>
    /// Stopping and restarting the timer resets its 10 second count. GetTemperature returns at its
    /// first await, so the restart does not wait for the reading.
    /// </summary>
    private void TempTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        tempTimer.Stop();
        GetTemperature();
        tempTimer.Start();
    }

    /// <summary>
    /// Shows a processing dialog with a 10 second timeout, writes the lockouts, and always
    /// navigates to the hub afterwards.
    /// </summary>
    private async void SaveChanges()
    {
        procVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();
        procVM.SetDialog("Saving Changes" + Environment.NewLine + "Please Wait . . .", 0);
        this.ShowDialog(procVM, 10000);
        await Task.Delay(25);

        // Only enabled selections are written, joined with ';'. For example, 101 and 105 give
        // "101;105". With none enabled an empty string is written. Nothing is written when the
        // health locks were not loaded. The list is kept in a local, as the timer's
        // GetTemperature may overwrite result meanwhile.
        if (Lockouts != null)
        {
            loList = Lockouts.Where(x => x.ExemptionEnabled).ToList();
            var healthLocks = string.Join(";", loList.Select(x => x.Selection));

            await Task.Factory.StartNew(() =>
            {
                ucbMonitorService.ChangeSetting("selHealth.0", healthLocks);
            });
        }

        procVM.SetDialog("Saving Changes" + Environment.NewLine + "Please Wait . . .", 100);
        await Task.Delay(500);
        this.CloseDialog();
        GoToHub();
    }

    /// <summary>
    /// Does nothing until lockouts are loaded. Otherwise it disables every exemption locally, and
    /// the change reaches the service only through SaveChanges.
    /// </summary>
    private void ClearExemptions()
    {
        if (Lockouts == null)
        {
            return;
        }
        loList = Lockouts.ToList();
        loList.ForEach(x => x.SetExemptionEnable(false));
        Lockouts = new ObservableCollection<HealthLockout>(loList);
        EnableSaveChanges();
    }

    private void Exit()
    {
        GoToHub();
    }

    private void GoToHub()
    {
        this.ChangeView(App.Current.IoC.GetService<UCBHubViewModel>());
    }

    /// <summary>
    /// A mode other than MAJOR or MINOR changes neither digit. CheckSetpoint then keeps both digits
    /// in range.
    /// </summary>
    private void Increase(string mode)
    {
        if (mode.Equals(MAJOR))
        {
            SetpointMajor++;
        }
        else if (mode.Equals(MINOR))
        {
            SetpointMinor++;
        }
        CheckSetpoint();
    }

    /// <summary>
    /// Mirrors Increase. Going below 0 is handled by CheckSetpoint.
    /// </summary>
    private void Decrease(string mode)
    {
        if (mode.Equals(MAJOR))
        {
            SetpointMajor--;
        }
        else if (mode.Equals(MINOR))
        {
            SetpointMinor--;
        }
        CheckSetpoint();
    }

    /// <summary>
    /// Out-of-range digits reset to 0 rather than wrapping to the other end. For example, 9
    /// increased to 10 becomes 0, and 0 decreased to -1 also becomes 0.
    /// </summary>
    private void CheckSetpoint()
    {
        if (SetpointMajor < 0 || SetpointMajor > 9)
        {
            SetpointMajor = 0;
        }
        if (SetpointMinor < 0 || SetpointMinor > 9)
        {
            SetpointMinor = 0;
        }
    }

    /// <summary>
    /// Combines the digits into a value from 0 to 99. For example, major 3 and minor 8 give 38,
    /// which is written at once to set.Temperatura as "38".
    /// </summary>
    private async void SaveSetpoint()
    {
        ChangeSetpointVisible = false;
        loadedSetpoint = SetpointMajor * 10 + SetpointMinor;
        await Task.Factory.StartNew(() =>
        {
            ucbMonitorService.ChangeSetting("set.Temperatura", loadedSetpoint.ToString());
        });
        CurrentSetpoint = $"{loadedSetpoint}°F";
        EnableSaveChanges();
    }

    private void CancelSetpoint()
    {
        ChangeSetpointVisible = false;
    }

    /// <summary>
    /// Records the tapped lockout and resets both mode choices, so saving is greyed out until an
    /// action and a scope are picked again.
    /// </summary>
    private void SelectExemption(HealthLockout lo)
    {
        selectedLockout = lo;
        ChangeLockoutsVisible = true;
        ExemptionMode = 0;
        ApplicationMode = 0;
        SaveExemptionBackground = App.LightGray;
        SaveExemptionForeground = App.GrayBorder;
    }

    /// <summary>
    /// Any string other than ENABLE or DISABLE clears the choice.
    /// </summary>
    private void ToggleExemption(string mode)
    {
        if (mode.Equals(ENABLE))
        {
            ExemptionMode = 1;
        }
        else if (mode.Equals(DISABLE))
        {
            ExemptionMode = 2;
        }
        else
        {
            ExemptionMode = 0;
        }
        CheckExemptions();
    }

    /// <summary>
    /// Any string other than the three scopes clears the choice.
    /// </summary>
    private void ApplyTo(string mode)
    {
        switch (mode)
        {
            case SELECTION:
                ApplicationMode = 1;
                break;
            case ROW:
                ApplicationMode = 2;
                break;
            case ALL:
                ApplicationMode = 3;
                break;
            default:
                ApplicationMode = 0;
                break;
        }
        CheckExemptions();
    }

    /// <summary>
    /// Save is ready only when both an action (ExemptionMode) and a scope (ApplicationMode) are
    /// chosen.
    /// </summary>
    private bool CheckExemptions()
    {
        if (ExemptionMode > 0 && ApplicationMode > 0)
        {
            SaveExemptionBackground = App.Green;
            SaveExemptionForeground = App.SystemBlack;
            return true;
        }
        else
        {
            SaveExemptionBackground = App.LightGray;
            SaveExemptionForeground = App.GrayBorder;
            return false;
        }
    }

    /// <summary>
    /// Without both choices the panel stays open and nothing changes. With no selected lockout it
    /// only closes the panel. The listed HealthLockout objects are changed in place, with mode 1
    /// enabling and mode 2 disabling.
    /// </summary>
    private void SaveExemption()
    {
        if (ExemptionMode > 0 && ApplicationMode > 0)
        {
            if (selectedLockout != null)
            {
                loList = Lockouts.ToList();

                //Selection
                if (ApplicationMode == 1)
                {
                    loList.Where(x => x.Selection.Equals(selectedLockout.Selection)).ToList().ForEach(x => x.SetExemptionEnable(ExemptionMode == 1));
                }
                // Row
                else if (ApplicationMode == 2)
                {
                    // A row is the selection's prefix: two characters in Plus mode, otherwise one.
                    // For example, "112" gives row "11" in Plus mode and "1" otherwise, and every
                    // selection starting with that prefix is changed.
                    string row = string.Empty;
                    if (ventureConfig.MachineMode == UCBMachineMode.Plus)
                    {
                        row = selectedLockout.Selection.Substring(0, 2);
                    }
                    else
                    {
                        row = selectedLockout.Selection.Substring(0, 1);
                    }

                    loList.Where(x => x.Selection.StartsWith(row)).ToList().ForEach(x => x.SetExemptionEnable(ExemptionMode == 1));
                }
                // All
                else if (ApplicationMode == 3)
                {
                    loList.ForEach(x => x.SetExemptionEnable(ExemptionMode == 1));
                }

                // Reassigning the collection raises the Lockouts change. The new state reaches the
                // service only through SaveChanges.
                Lockouts = new ObservableCollection<HealthLockout>(loList);
                EnableSaveChanges();
            }
            ChangeLockoutsVisible = false;
        }
    }

    private void CancelExemption()
    {
        ChangeLockoutsVisible = false;
    }

    /// <summary>
    /// Once green, the save button is reset to grey only by LoadContent.
    /// </summary>
    private void EnableSaveChanges()
    {
        SaveChangesBackground = App.Green;
        SaveChangesForeground = App.SystemBlack;
    }

    /// <summary>
    /// Fetches a GeneralDialogViewModel from the service provider on each call and shows the
    /// message for the given timeout in milliseconds.
    /// </summary>
    private void ShowMessage(string message, MessageIcon icon, int timeout = 3000)
    {
        gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
        gdvm.SetDialog(message, icon, null);
        this.ShowDialog(gdvm, timeout);
    }
    #endregion
}
