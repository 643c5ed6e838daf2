/*
 * Drives a general-purpose message dialog: SetDialog fills in the message, an icon bitmap with its
 * matching title and a button list, and each button press runs that button's optional action and
 * then asks the dialog to close. MessageIcon pairs an icon path with a title, drawn from a fixed
 * set of image files beside the executing assembly. DialogButton carries a label, an action and
 * two visibility flags that pick between a paired and a full-width layout. Reset restores a single
 * OK button and the info icon, both at construction and on UnloadContent, so a reused dialog
 * starts clean.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using Bririlix.Extensions;

namespace Bririlix.ViewModels
{
    public partial class GeneralDialogViewModel : ObservableObject, iViewModel
    {
        private static readonly Logger logger = LogManager.GetLogger("VENTURE");

        #region Properties
        public ICommand ButtonCommand { get; private set; }
        [ObservableProperty]
        private string message;
        [ObservableProperty]
        private string title;
        [ObservableProperty]
        private Bitmap icon;
        [ObservableProperty]
        private int gridSpan; // Extends the icon and message across the length of the dialog box
        [ObservableProperty]
        private List<DialogButton> dialogButtons;
        #endregion Properties
        #region Constructor
        public GeneralDialogViewModel()
        {
            Reset();
            ButtonCommand = new RelayCommand<DialogButton>(OnButtonPress);
        }

        public void LoadContent() { }
        public void UnloadContent()
        {
            Reset();
        }

        /// <summary>
        /// Runs before ButtonCommand exists and again on unload, and loads the bitmap from the info
        /// icon's file path each time. DialogButtons is null only on the first call, which the
        /// null-conditional Clear covers.
        /// </summary>
        private void Reset()
        {
            Icon = new Bitmap(MessageIcon.Info.IconPath);
            Message = "If you see this message, it is quite possible something did not work correctly";
            Title = "Information";
            GridSpan = 1;
            // SetDialog stores the caller's list by reference, so clearing it here also empties
            // that caller's list.
            DialogButtons?.Clear();
            DialogButtons = new List<DialogButton> { new DialogButton(DialogButtonType.OK) };
            
        }
        #endregion Constructor
        #region Public Methods
        /// <summary>
        /// A null or empty buttons list falls back to a lone OK button with no action. A non-empty
        /// list is kept as passed, not copied, and its buttons' visibility flags are changed in
        /// place.
        /// </summary>
        public void SetDialog(string message, MessageIcon icon, List<DialogButton> buttons = null)
        {
            Message = message;
            Icon = new Bitmap(icon.IconPath);
            Title = icon.Title;   // Arbitrary but for workers right now should be fine
            if (buttons != null && buttons.Any())
            {                
                // Default is 1
                if (buttons.Count >= 2)
                {
                    // Two or more buttons use the paired layout. With three buttons, all are first
                    // marked even-visible, then the odd count moves the last one to the odd,
                    // full-width slot, giving one pair and one trailing button.
                    GridSpan = 2;
                    buttons.ForEach(x => x.SetVisibility(true, false));
                    if(buttons.Count % 2 == 1)
                    {
                        buttons.LastOrDefault().SetVisibility(false, true);
                    }
                }
                else
                {
                    // Only reached with exactly one button, so GridSpan becomes 1 and that button
                    // keeps its constructor default of odd-visible.
                    GridSpan = buttons.Count;
                }
                
                DialogButtons = buttons;
            }
            else
            {
                GridSpan = 1;
                DialogButtons?.Clear();
                DialogButtons = new List<DialogButton> { new DialogButton(DialogButtonType.OK) };
            }            
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Delegates the button press to the context to perform any necessary actions.
        /// When finished, closes itself down.
        /// </summary>
        /// <param name="btn">Button type.</param>
        private void OnButtonPress(DialogButton btn)
        {
            // If the action throws, the exception is logged and Exit is skipped, so the dialog
            // stays open.
            try
            {
                // Perform the action
                if (btn.ButtonAction != null)
                {
                    btn.ButtonAction();
                }
                Exit();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception was thrown while attempting to invoke a dialog action");
            }            
        }
        private void Exit()
        {
            // The close is queued on the UI thread at Normal priority and not awaited, so
            // OnButtonPress returns before the dialog actually closes.
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                this.CloseDialog();
            }, Avalonia.Threading.DispatcherPriority.Normal);
        }
        #endregion Private Methods
    }
    public class MessageIcon
    {
        /* Since this is a simple container, there's no reason we can't use public properties instead of
         * properties with private setters and public getters. */
        public string IconPath { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Private constructor so class consumers can only access constructed types 
        /// </summary>
        /// <param name="value">Path to the icon.</param>
        private MessageIcon(string value)
        {
            IconPath = value;
            // The title is chosen by matching the file name inside the path. Any other path,
            // including WarningIcon.png, falls through to "Warning".
            if (value.Contains("ErrorIcon.png"))
            {
                this.Title = "ERROR";
            }
            else if (value.Contains("ExclamationIcon.png"))
            {
                this.Title = "ALERT!!!";
            }
            else if (value.Contains("InfoIcon.png"))
            {
                this.Title = "Information";
            }
            else if (value.Contains("QuestionIcon.png"))
            {
                this.Title = "Question";
            }
            else 
            {
                this.Title = "Warning";
            }
        }
        #region Static
        /// <summary>
        /// Built once from the executing assembly's directory, so a program in /app gives
        /// /app/Images/MessageIcons/.
        /// </summary>
        private static string iconLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/MessageIcons/";
        /// <summary>
        /// Each of these properties builds a new instance on every read, so changing one returned
        /// icon never affects another.
        /// </summary>
        public static MessageIcon Error 
        {
            get
            {
                return new MessageIcon(iconLocation + "ErrorIcon.png");
            }
        }
        public static MessageIcon Exclamation 
        {
            get
            {
                return new MessageIcon(iconLocation + "ExclamationIcon.png");
            }
        }
        public static MessageIcon Info 
        {
            get
            {
                return new MessageIcon(iconLocation + "InfoIcon.png");
            }
        }
        public static MessageIcon Question 
        {
            get
            {
                return new MessageIcon(iconLocation + "QuestionIcon.png");
            }
        }
        public static MessageIcon Warning 
        {
            get
            {
                return new MessageIcon(iconLocation + "WarningIcon.png");
            }
        }
        #endregion Static
    }
    public class DialogButton
    {
        public string Text { get; set; }
        public bool EvenButtonVisible { get; set; }
        public bool OddButtonVisible { get; set; }

        public Action ButtonAction { get; set; }

        public DialogButton(DialogButtonType type, Action action = null)
        {
            // The enum member's name becomes the label, so DialogButtonType.OK shows "OK".
            Text = type.ToString();
            ButtonAction = action;
            // Both constructors start in the single-button layout, with the odd slot shown and the
            // even slot hidden, until SetDialog changes it.
            EvenButtonVisible = false;
            OddButtonVisible = true;
        }

        public DialogButton(string text, Action action = null, int gridSpan = 1)
        {
            Text = text;
            ButtonAction = action;
            EvenButtonVisible = false;
            OddButtonVisible = true;
        }
        public void SetVisibility(bool even, bool odd)
        {
            EvenButtonVisible = even;
            OddButtonVisible = odd;
        }
    }
}
