/*
 * Builds the motor-coupling screen: it reads the list of selections and the "set.motor" setting
 * block from the UCB monitor service, and keeps one tile for each selection with its coupled
 * value. A processing dialog shows progress while loading, and an error message replaces it if any
 * step fails. Clicking a tile toggles coupling between that selection and the next selection
 * number. The screen blocks this for the last column of the machine layout. The loading loops
 * share the counter, parse and result fields declared below.
 */
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LibVLCSharp.Shared;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using Bririlix.Configuration;
using Bririlix.Extensions;
using UCBMonitorService;
using Bririlix.Database;

namespace Bririlix.ViewModels;

public partial class MotorCouplingViewModel : ObservableObject, iViewModel
{
    private static readonly Logger logger = LogManager.GetLogger("UCB");

    [ObservableProperty]
    private bool selectModeVisible;

    [ObservableProperty]
    private int columnCount;

    [ObservableProperty]
    private int applicationMode;

    [ObservableProperty]
    private IBrush? saveChangesColor;

    [ObservableProperty]
    private IBrush? saveChangesForeground;

    [ObservableProperty]
    private IBrush? saveModeColor;

    [ObservableProperty]
    private IBrush? saveModeForeground;

    [ObservableProperty]
    private ObservableCollection<MotorCouplingModel>? motorCouplings;

    [ObservableProperty]
    private MotorCouplingModel? currentMotorCoupling;

    /// <summary>
    /// Carries over from one pass of the tile-building loop to the next, so the tile after a
    /// coupled one gets a left connector.
    /// </summary>
    private bool connectToNext;
    /// <summary>
    /// count, total and progress are reused by both progress loops in LoadMotorCouplings.
    /// </summary>
    private int count;
    private int total;
    private int value;
    private double progress;
    private string result;
    private string foundMatch;
    private string row;
    private Match match;
    private string[] numbers;
    private List<string> responseItems;
    private List<MotorCouplingModel> mcList;
    /// <summary>
    /// Maps each selection to its coupling value, which starts at 0. The tile-building loop treats
    /// entries that are next to each other in its enumeration as neighbouring tiles.
    /// </summary>
    private Dictionary<string, int> selectionDict;
    private ProcessingDialogViewModel procvm;
    private GeneralDialogViewModel gdvm;
    private iUCBMonitorService ucbMonitorService;
    private BririlixConfiguration ventureConfig;

    //Commands
    public ICommand UncoupleAllCommand { get; private set; }
    public ICommand SaveAndExitCommand { get; private set; }
    public ICommand SelectCouplingCommand { get; private set; }
    public ICommand ExitCommand { get; private set; }

    /// <summary>
    /// Saves the monitor service and configuration, and wires tile clicks to SelectCoupling and
    /// exit to the hub view.
    /// </summary>
    public MotorCouplingViewModel(iUCBMonitorService ucb, BririlixConfiguration config)
    {
        ucbMonitorService = ucb;
        ventureConfig = config;
        SelectCouplingCommand = new RelayCommand<MotorCouplingModel>(SelectCoupling);
        ExitCommand = new RelayCommand(() => this.ChangeView(App.Current.IoC.GetService<UCBHubViewModel>()));
    }

    /// <summary>
    /// Resets the column count, mode and button brushes to their defaults before each load.
    /// </summary>
    public void LoadContent() {
        ColumnCount = 12;
        ApplicationMode = 0;
        SelectModeVisible = false;
        SaveChangesColor = App.LightGray;
        SaveChangesForeground = App.GrayBorder;
        SaveModeColor = App.LightGray;
        SaveModeForeground = App.GrayBorder;
        LoadMotorCouplings();
    }

    public void UnloadContent() { }

    /// <summary>
    /// This is async void, so the try/catch below is the only thing that turns a failure into the
    /// error message. The method waits one second after showing the dialog before it queries the
    /// service.
    /// </summary>
    private async void LoadMotorCouplings()
    {
        procvm = App.Current.IoC.GetService<ProcessingDialogViewModel>();
        procvm.SetDialog("Loading Motor Couplings" + Environment.NewLine + "Please Wait . . .", 0.0);
        this.ShowDialog(procvm, 60000);
        await Task.Delay(1000);
        try
        {
            //Set the new list
            if (mcList != null)
            {
                mcList.Clear();
            }
            else
            {
                mcList = new List<MotorCouplingModel>();
            }
            // GetSelections runs off the UI thread, and its reply is parsed as a
            // semicolon-separated list.
            await Task.Factory.StartNew(() => result = ucbMonitorService.GetSelections());
            if (!string.IsNullOrEmpty(result))
            {
                if (selectionDict != null)
                {
                    selectionDict.Clear();
                }
                else
                {
                    selectionDict = new();
                }
                responseItems = result.Split(";").ToList();
                // Twelve columns are used only on Monitor45 when both 101 and 112 are present,
                // otherwise ten.
                ColumnCount = 10;
                if (ventureConfig.MachineMode == UCBMachineMode.Monitor45 &&
                    responseItems.Contains("101") &&
                    responseItems.Contains("112"))
                {
                    ColumnCount = 12;
                }
                // Dividing by Count - 1 makes the last item reach 100: with 5 items, progress goes
                // 0, 25, 50, 75, 100.
                total = responseItems.Count - 1;
                count = 0;
                foreach (var item in responseItems)
                {
                    progress = ((double)count++ / (double)total) * 100.0;
                    // Pieces shorter than three characters are skipped, including the empty piece
                    // left after a trailing ";".
                    if (item.Length >= 3)
                    {
                        // A duplicate selection gets one tile.
                        selectionDict.TryAdd(item, 0);
                        procvm.SetDialog("Loading Motor Couplings" + Environment.NewLine + "Please Wait . . .", progress);
                        await Task.Delay(25);
                    }
                }
                await Task.Factory.StartNew(() => result = ucbMonitorService.GetSettingElement("set.motor"));
                if (!string.IsNullOrEmpty(result))
                {
                    // Removing "\n" and splitting on "\r" gives one line per item, and the first
                    // line is dropped before parsing.
                    responseItems = result.Replace("\n", string.Empty).Split("\r").ToList();
                    responseItems.RemoveAt(0);
                    if (responseItems.Count > 1)
                    {
                        count = 0;
                        total = responseItems.Count - 1;
                        connectToNext = false;
                        foreach (var item in responseItems)
                        {
                            progress = ((double)count++ / (double)total) * 100.0;
                            procvm.SetDialog("Loading Motor Couplings" + Environment.NewLine + "Please Wait . . .", progress);
                            await Task.Delay(25);

                            // Looks for lines containing the set.motorCoupled prefix. The dot in
                            // the pattern is not escaped, so it matches any character.
                            match = Regex.Match(item, @"\bset.motorCoupled.");
                            foundMatch = match.Groups[0].Value;

                            if (!string.IsNullOrEmpty(foundMatch))
                            {
                                // Takes the text after the last dot, so "set.motorCoupled.101;1"
                                // gives ["101","1"] and sets selection 101 to 1. Selections
                                // missing from the list are ignored.
                                numbers = item.Substring(item.LastIndexOf('.') + 1).Split(";");
                                if (numbers.Length > 1 && int.TryParse(numbers[1], out value))
                                {
                                    if (selectionDict.ContainsKey(numbers[0]))
                                    {
                                        selectionDict[numbers[0]] = value;
                                    }
                                }
                            }
                        }

                        // A value of 1 gives a right connector and flags the next tile for a left
                        // connector. The next tile is added whatever its value, and it never gets
                        // its own right connector. A value of 0 gives a plain tile. Any other
                        // value not following a coupled tile adds no tile.
                        foreach (var item in selectionDict)
                        {
                            if (connectToNext)
                            {
                                connectToNext = false;
                                mcList.Add(new MotorCouplingModel(item.Key,item.Value,true,false));
                            }
                            else if (item.Value == 0)
                            {
                                connectToNext = false;
                                mcList.Add(new MotorCouplingModel(item.Key,item.Value));
                            }
                            else if (item.Value == 1)
                            {
                                connectToNext = true;
                                mcList.Add(new MotorCouplingModel(item.Key, item.Value, false, true));
                            }
                        }

                        MotorCouplings = new ObservableCollection<MotorCouplingModel>(mcList);
                        this.CloseDialog();
                    }
                    else
                    {
                        // The load fails if the block has one line or fewer after the header, if
                        // it is empty, or if there are no selections.
                        LoadFailed();
                    }
                }
                else
                {
                    LoadFailed();
                }
            }
            else
            {
                LoadFailed();
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Unable to get motor couplings");
            LoadFailed();
        }
    }

    /// <summary>
    /// Closes the processing dialog first and waits briefly before hiding the mode view and showing
    /// the error for the default 3000 ms.
    /// </summary>
    private async void LoadFailed()
    {
        this.CloseDialog();
        await Task.Delay(25);
        HideAll();
        ShowMessage("Motor Coupling Load Failed!", MessageIcon.Error);
    }

    private void HideAll()
    {
        ApplicationMode = 0;
        SelectModeVisible = false;
    }

    /// <summary>
    /// The dialog closes itself after the timeout, which is 3000 ms unless the caller sets another.
    /// </summary>
    private void ShowMessage(string message, MessageIcon icon, int timeout = 3000)
    {
        gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
        gdvm.SetDialog(message, icon, null);
        this.ShowDialog(gdvm, timeout);
    }

    /// <summary>
    /// A null model only clears the current tile. The last column cannot be coupled onward: on
    /// Monitor30 it is a selection ending in "9", and on Monitor45 it ends in "10" or "12",
    /// depending on the column count. Other machine modes allow every tile.
    /// </summary>
    private void SelectCoupling(MotorCouplingModel model)
    {
        CurrentMotorCoupling = model;
        var allowSelection = true;
        if (CurrentMotorCoupling != null)
        {
            if (ventureConfig.MachineMode == UCBMachineMode.Monitor30)
            {
                if (CurrentMotorCoupling.Selection.EndsWith("9"))
                {
                    allowSelection = false;
                }
            }
            else if (ventureConfig.MachineMode == UCBMachineMode.Monitor45)
            {
                if (ColumnCount == 10)
                {
                    if (CurrentMotorCoupling.Selection.EndsWith("10"))
                    {
                        allowSelection = false;
                    }
                }
                else
                {
                    if (CurrentMotorCoupling.Selection.EndsWith("12"))
                    {
                        allowSelection = false;
                    }
                }
            }
            if (allowSelection)
            {
                mcList = MotorCouplings.ToList();
                // Any value other than 1 becomes 1, so a tile in the error state couples when
                // clicked.
                var modeChange = CurrentMotorCoupling.CouplingValue == 1 ? 0 : 1;

                // A non-numeric selection changes nothing. For 105, the tile 105 gets a right
                // connector and 106 gets a left connector when coupling, and both lose them when
                // uncoupling.
                if (int.TryParse(CurrentMotorCoupling.Selection, out var selection))
                {
                    //Selected
                    mcList.Where(x => x.Selection.Equals(CurrentMotorCoupling.Selection)).ToList()
                        .ForEach(x => { x.SetCoupling(modeChange, rightConnect: modeChange == 1); });
                    //Next selection
                    mcList.Where(x => x.Selection.Equals((selection + 1).ToString())).ToList()
                        .ForEach(x => { x.SetCoupling(modeChange,leftConnect: modeChange == 1); });

                    // Assigning a new collection raises the property change, so the view redraws
                    // the tiles with their new connectors.
                    MotorCouplings.Clear();
                    MotorCouplings = new ObservableCollection<MotorCouplingModel>(mcList);
                }
            }
            else
            {
                ShowMessage("This Operation Is" + Environment.NewLine + "Not Supported!", MessageIcon.Warning);
            }
        }
    }
}
