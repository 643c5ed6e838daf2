/*
 * A view model for one lockout schedule: a start day and time, an end day and time, and a
 * collection of per-selection lock flags. Hour, minute and AM/PM values change through Increment,
 * Decrement, SetDay or UpdateLockout. Each of these calls UpdateDisplay, which rebuilds the bound
 * text properties. EnableOK and DisableOK report whether the start or end is set, and CanBeRemoved
 * is true only when neither is.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;

namespace Bririlix.ViewModels
{
    public partial class Lockout : ObservableObject
    {
        public ObservableCollection<LockoutSelection> Selections { get; set; }
        public int ID {  get; set; }
        [ObservableProperty]
        private string typeDescription;
        [ObservableProperty]
        private string timeDescription;
        [ObservableProperty]
        private int startHour;
        [ObservableProperty]
        private string startMinuteText;
        [ObservableProperty]
        private string startAmPmText;
        [ObservableProperty]
        private int endHour;
        [ObservableProperty]
        private string endMinuteText;
        [ObservableProperty]
        private string endAmPmText;
        [ObservableProperty]
        private LockoutType type;
        [ObservableProperty]
        private LockoutDay startDay;
        [ObservableProperty]
        private LockoutDay endDay;
        [ObservableProperty]
        private int startMinute;
        [ObservableProperty]
        private bool startPM;
        [ObservableProperty]
        private int endMinute;
        [ObservableProperty]
        private bool endPM;

        /// <summary>
        /// Scratch value shared by EnableOK and DisableOK, so each call overwrites what the other
        /// stored.
        /// </summary>
        private int total;
        private string NL;

        public Lockout(LockoutType type, int id)
        {
            Type = type;
            ID = id;
            // The label depends only on whether the enum's underlying value is 0.
            TypeDescription = (int)Type == 0 ? "Entire Machine" : "Individual Selections";
            StartHour = EndHour = StartMinute = EndMinute = 0;
            StartDay = EndDay = LockoutDay.NONE;
            StartPM = EndPM = false;
            NL = Environment.NewLine;
            UpdateDisplay();
        }

        /// <summary>
        /// Copies only the day, hour, minute and PM values; Type, ID and Selections stay as they
        /// are.
        /// </summary>
        public void UpdateLockout(Lockout update)
        {
            StartDay = update.StartDay;
            EndDay = update.EndDay;
            StartHour = update.StartHour;
            EndHour = update.EndHour;
            StartMinute = update.StartMinute;
            EndMinute = update.EndMinute;
            StartPM = update.StartPM;
            EndPM = update.EndPM;
            UpdateDisplay();
        }

        public void UpdateDisplay()
        {
            TypeDescription = (int)Type == 0 ? "Entire Machine" : "Individual Selections";
            // Cleared first because the end part is appended with +=, so old text would otherwise
            // pile up.
            TimeDescription = string.Empty;
            // Minutes are zero-padded to two digits, so 5 becomes "05" and 30 stays "30", giving
            // text like "9:05 AM".
            StartMinuteText = StartMinute.ToString().PadLeft(2, '0');
            StartAmPmText = StartPM == true ? "PM" : "AM";
            EndMinuteText = EndMinute.ToString().PadLeft(2, '0');
            EndAmPmText = EndPM == true ? "PM" : "AM";
            // With only EndDay set, the text starts with "Ends". The start part ends with a
            // newline so the end part begins on its own line.
            if (StartDay != LockoutDay.NONE)
            {
                TimeDescription = $"Starts{NL}{StartDay} @ {StartHour}:{StartMinuteText} {StartAmPmText}{NL}";
            }
            if (EndDay != LockoutDay.NONE)
            {
                TimeDescription += $"Ends{NL}{EndDay} @ {EndHour}:{EndMinuteText} {EndAmPmText}";
            }
        }

        public bool CanBeRemoved()
        {
            if (EnableOK() == false && DisableOK() == false)
            {
                return true;
            }
            return false;
        }

        public bool EnableOK()
        {
            // Hour 0, minute 0, AM counts as unset. Hour 12 with minute 0 gives total 12 and
            // passes, and 0:00 PM also passes.
            total = StartHour + StartMinute;
            if (total == 0 && StartPM == false)
            {
                return false;
            }
            if (StartDay == LockoutDay.NONE)
            {
                return false;
            }
            return true;
        }

        public bool DisableOK()
        {

            total = EndHour + EndMinute;
            if (total == 0 && EndPM == false)
            {
                return false;
            }
            if (EndDay == LockoutDay.NONE)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The int is cast straight to the LockoutDay value with the same underlying number. When
        /// isStart is left out, the end day is set.
        /// </summary>
        public void SetDay(int day, bool isStart = false)
        {
            if (isStart)
            {
                StartDay = (LockoutDay)day;
            }
            else
            {
                EndDay = (LockoutDay)day;
            }
            UpdateDisplay();
        }

        public void Increment(string position)
        {
            handleValue(position, true);
        }
        public void Decrement(string position)
        {
            handleValue(position, false);
        }

        /// <summary>
        /// position must exactly match one of the six case strings. Any other string changes
        /// nothing, but the display is still rebuilt. For the AM/PM cases, increase is ignored and
        /// the flag flips either way.
        /// </summary>
        private void handleValue(string position, bool increase)
        {
            switch (position)
            {
                case "startHour":
                    if (increase) { StartHour++; } else { StartHour--; }
                    // Out-of-range values reset to 0 instead of wrapping around. For example,
                    // incrementing from 12 gives 13, which becomes 0, and decrementing from 0
                    // gives -1, which also becomes 0.
                    if (StartHour > 12 || StartHour < 0) { StartHour = 0; }
                    if (StartHour < 0) { StartHour = 0; }
                    break;
                case "startMinute":
                    if (increase) { StartMinute++; } else { StartMinute--; }
                    // Minutes follow the same rule: 59 plus one becomes 0, and 0 minus one stays
                    // 0.
                    if (StartMinute > 59 || StartMinute < 0) { StartMinute = 0; }
                    if (StartMinute < 0) { StartMinute = 0; }
                    break;
                case "startAmPm":
                    if (StartPM) { StartPM = false; } else { StartPM = true; }
                    break;
                case "endHour":
                    if (increase) { EndHour++; } else { EndHour--; }
                    if (EndHour > 12 || EndHour < 0) { EndHour = 0; }
                    if (EndHour < 0) { EndHour = 0; }
                    break;
                case "endMinute":
                    if (increase) { EndMinute++; } else { EndMinute--; }
                    if (EndMinute > 59 || EndMinute < 0) { EndMinute = 0; }
                    if (EndMinute < 0) { EndMinute = 0; }
                    break;
                case "endAmPm":
                    if (EndPM) { EndPM = false; } else { EndPM = true; }
                    break;
            }
            UpdateDisplay();
        }
    }

    /// <summary>
    /// A named selection paired with a lock flag. It is not an ObservableObject, so changes to
    /// IsLocked raise no change notification.
    /// </summary>
    public class LockoutSelection
    {
        public string Selection { get; set; }
        public bool IsLocked { get; set; }

        public LockoutSelection(string sel, bool locked)
        {
            Selection = sel;
            IsLocked = locked;
        } 

        public void SetLock(bool locked)
        {
            IsLocked = locked;
        }
    }
}
