/*
 * Shows the events held in the UCB monitor service's queue as a list in a dialog, rebuilt by a
 * Refresh button and by a repeating timer. LoadContent must run first: it sets the button texts,
 * fills the list once and starts the timer. UnloadContent clears the list and stops the timer.
 * Each Refresh copies the queue into rows in reversed order. Any error is logged and closes the
 * dialog.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DeviceService.Devices;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using UCBMonitorService;
using Bririlix.Extensions;
using Bririlix.Services;

namespace Bririlix.ViewModels
{
    public partial class UCBEventsViewModel : ObservableObject, iViewModel
    {
        private static readonly Logger logger = LogManager.GetLogger("UCBEVENTS");

        /// <summary>
        /// System.Timers.Timer reads Interval in milliseconds, so 10000 means a refresh every 10
        /// seconds.
        /// </summary>
        private const int REFRESH_INTERVAL = 10000;
        private ObservableCollection<UCBEventListItem> _UCBEventList;

        private iUCBMonitorService ucbMonitorService;
        private iLanguageService languageService;
        /// <summary>
        /// Scratch list that is rebuilt on each Refresh and then copied into a new bound
        /// collection.
        /// </summary>
        private List<UCBEventListItem> eventsList;

        private System.Timers.Timer updateTimer;

        #region Commands
        public System.Windows.Input.ICommand RefreshCommand { get; private set; }
        public System.Windows.Input.ICommand ExitCommand { get; private set; }

        #endregion

        #region Properties

        [ObservableProperty]
        private string refreshText;

        [ObservableProperty]
        private string exitText;

        public ObservableCollection<UCBEventListItem> UCBEventList
        {
            get => _UCBEventList;
            set => SetProperty(ref _UCBEventList, value);
        }

        #endregion

        #region Constructors
        public UCBEventsViewModel(iUCBMonitorService ucb, iLanguageService lngSvc)
        {
            ucbMonitorService = ucb;
            languageService = lngSvc;

            ExitCommand = new RelayCommand(Exit);
            RefreshCommand = new RelayCommand(Refresh);

            UCBEventList = new ObservableCollection<UCBEventListItem>();
            eventsList = new List<UCBEventListItem>();

            updateTimer = new System.Timers.Timer();
            // AutoReset keeps the timer firing until UnloadContent stops it; nothing fires before
            // LoadContent calls Start.
            updateTimer.AutoReset = true;
            updateTimer.Interval = UCBEventsViewModel.REFRESH_INTERVAL;
            updateTimer.Elapsed += UpdateTimer_Elapsed;
        }

        /// <summary>
        /// Elapsed is raised on a thread-pool thread, not the UI thread, so Refresh is posted to the
        /// UI thread, which owns the bound list and runs the Refresh button too.
        /// </summary>
        private void UpdateTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Dispatcher.UIThread.Post(Refresh);
        }

        #endregion

        #region Public Methods
        public void LoadContent()
        {
            RefreshText = "Refresh Info";
            ExitText = "Exit";

            // Filling the list here means it has content before the first timer tick, 10 seconds
            // later.
            Refresh();

            updateTimer.Start();
        }

        public void UnloadContent()
        {
            UCBEventList?.Clear();

            updateTimer.Stop();
        }

        public void Refresh()
        {
            // Clearing first leaves the view empty if reading the queue throws before the new
            // collection is assigned.
            UCBEventList.Clear();
            eventsList.Clear();

            try
            {
                foreach (var qevent in ucbMonitorService.EventsQueue)
                {
                    // Detail is the short date and time of Occurance, then the readable event
                    // text; Value gets text only when EventLookup reports a parameter, otherwise
                    // it is empty.
                    eventsList.Add(new UCBEventListItem()
                    {
                        Detail = string.Format("{0} {1} - {2}", qevent.Occurance.ToShortDateString(), qevent.Occurance.ToShortTimeString(), EventLookup.GetReadableText(qevent, (int)qevent.Event)),
                        Value = EventLookup.HasParameter(qevent) ? "     Return Value = " + EventLookup.GetParameter(qevent) : string.Empty
                    });
                }

                // Reverses the queue's enumeration order, so the last event enumerated appears at
                // the top.
                eventsList.Reverse();
                // SetProperty raises a change notification, so the view rebinds to the whole new
                // collection at once.
                UCBEventList = new ObservableCollection<UCBEventListItem>(eventsList);
            }
            catch(Exception ex)
            {
                logger.Error(ex);

                Exit();
            }
        }

        public void Exit()
        {
            this.CloseDialog();
        }

        #endregion
    }

    /// <summary>
    /// One row of the event list: a Detail line and an optional Value line.
    /// </summary>
    public class UCBEventListItem
    {
        public string Detail { get; set; }
        public string Value { get; set; }
    }
}
