/*
 * Imports PNG, JPG and MP4 files from a USB flash drive into the database as advertisements, and
 * separately lets an operator step through stored advertisements to keep or delete them. On Linux,
 * StartImport finds and mounts the stick with shell commands, GetFiles copies matching files into
 * a temp folder and fills FileList, and the operator marks entries with Select or SelectAll.
 * Continue then calls LoadMedia, which shows the first selected entry not yet completed; SaveMedia
 * or SkipMedia marks that entry completed and calls LoadMedia again, so the Completed flags drive
 * the loop until nothing is left and CleanUp unmounts the drive. In manage mode, set through the
 * static manageModeEnabled, SaveMedia and SkipMedia instead walk the static loadedAds by adIndex
 * through GetDBMedia. The observable flags decide which panels and buttons the view shows, and a
 * one-shot timer hides the separate VideoViewer window once the preview video's measured length
 * has passed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using Bririlix.Database;
using Bririlix.Extensions;
using Bririlix.Views;

namespace Bririlix.ViewModels
{
    public partial class ImportContentViewModel : ObservableObject, iViewModel
    {
        #region Public properties

        /// <summary>
        /// FileSelectTitle and FileSelectPath are filled by GetFiles only when at least one
        /// supported file was kept; FileSelectVisible shows the picker and is cleared by Continue,
        /// Cancel and the empty-result branch of GetFiles.
        /// </summary>
        [ObservableProperty] private string fileSelectTitle;
        [ObservableProperty] private string fileSelectPath;
        [ObservableProperty] private bool fileSelectVisible;
        /// <summary>
        /// Shows the main menu buttons. The paths that put a media item on screen set it false
        /// together with ShowMediaVisible true, and the paths that end or abort a review set it
        /// back to true.
        /// </summary>
        [ObservableProperty] private bool buttonsVisible;
        [ObservableProperty] private bool showMediaVisible;
        /// <summary>
        /// VideoIconVisible and ImageIconVisible are set as a pair whenever an item is shown, one
        /// true and the other false, and both false when a review ends or fails.
        /// </summary>
        [ObservableProperty] private bool videoIconVisible;
        [ObservableProperty] private bool imageIconVisible;
        [ObservableProperty] private bool imagePreviewVisible;
        /// <summary>
        /// Busy indicator. After a scan that kept files, MediaLoadTime clears it five seconds later
        /// instead of at once.
        /// </summary>
        [ObservableProperty] private bool workingVisible;
        /// <summary>
        /// While a preview plays, PlayVideo hides the rectangle and the play button and shows only
        /// the stop button. HideVideo(true) brings back the rectangle and play button;
        /// HideVideo(false) hides all three.
        /// </summary>
        [ObservableProperty] private bool videoRectVisible;
        [ObservableProperty] private bool previewButtonVisible;
        [ObservableProperty] private bool stopButtonVisible;
        /// <summary>
        /// Cleared at the start of most command handlers and set again at their end, so it stays
        /// false while their awaits and shell calls run.
        /// </summary>
        [ObservableProperty] private bool buttonsEnabled;
        [ObservableProperty] private string mediaTypeTitle;
        [ObservableProperty] private string mediaName;
        /// <summary>
        /// ButtonText and SkipButtonText are the keep/reject captions. LoadMedia and GetDBMedia
        /// choose them by media type, and for imported images by orientation.
        /// </summary>
        [ObservableProperty] private string buttonText;
        [ObservableProperty] private string skipButtonText;
        /// <summary>
        /// Set only for video items. LoadMedia tests it for emptiness to tell a video from an
        /// image, so the image branch has to clear it.
        /// </summary>
        [ObservableProperty] private string previewVideoPath;
        /// <summary>
        /// Holds the decoded image under review. SaveMedia re-encodes this bitmap instead of
        /// reading the copied file, so it must still hold the image of the entry being saved.
        /// </summary>
        [ObservableProperty] private Bitmap imageDisplay;

        #region ICommand

        /// <summary>
        /// The constructor binds each command to one handler. SelectCommand receives the tapped
        /// FileListItem, and PreviewVideoCommand receives a mode string in which "PLAY" starts the
        /// preview and any other value stops it.
        /// </summary>
        public ICommand LoadFromUSBCommand { get; private set; }
        public ICommand ManageMediaCommand { get; private set; }
        public ICommand GoBackCommand { get; private set; }
        public ICommand SelectCommand { get; private set; }
        public ICommand SelectAllCommand { get; private set; }
        public ICommand ContinueCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand SaveMediaCommand { get; private set; }
        public ICommand SkipMediaCommand { get; private set; }
        public ICommand CancelImportCommand { get; private set; }
        public ICommand PreviewVideoCommand { get; private set; }

        #endregion ICommand

        /// <summary>
        /// Entries shown in the picker. GetFiles assigns a new list instead of filling this one,
        /// because the generated setter raises a change only when the reference differs; the Clear
        /// calls elsewhere change the list in place without that notice.
        /// </summary>
        [ObservableProperty] private List<FileListItem> fileList;

        #region Image Icons

        /// <summary>
        /// Loaded when the instance is created. The static iconPath is initialised before any
        /// instance field, so the folder is already known here.
        /// </summary>
        public Bitmap CheckMarkIcon = new Bitmap(iconPath + "checkMark.png");
        public Bitmap DocumentFolderIcon = new Bitmap(iconPath + "documentFolderIcon.png");
        public Bitmap ImageIcon = new Bitmap(iconPath + "imageIcon.png");
        public Bitmap MovieIcon = new Bitmap(iconPath + "movieIcon.png");
        public Bitmap NotSupportedIcon = new Bitmap(iconPath + "notSupported.png");
        public Bitmap USBFlashDriveIcon = new Bitmap(iconPath + "usbFlashDrive.png");

        #endregion Image Icons

        #endregion Public properties

        #region Local Property

        //strings
        private const string MEDIA_FOLDER = "/media/";
        /// <summary>
        /// MEDIA_FOLDER and USB_FOLDER together name the /media/usbDrive mount point that
        /// StartImport creates and mounts and CleanUp removes.
        /// </summary>
        private const string USB_FOLDER = "usbDrive";
        /// <summary>
        /// StartImport probes these three device nodes in this order, and CleanUp unmounts each one
        /// it finds. Only the first partition of each disk is looked at.
        /// </summary>
        private const string DRIVE_A = "/dev/sda1";
        private const string DRIVE_B = "/dev/sdb1";
        private const string DRIVE_C = "/dev/sdc1";
        /// <summary>
        /// ROOT_FOLDER + TEMP_FOLDER is the absolute temp folder that LoadMedia and SaveMedia read
        /// copies from and CleanUp deletes. GetFiles creates and copies into the relative
        /// TEMP_FOLDER, so the two name the same place when the process runs with ROOT_FOLDER as
        /// its working directory.
        /// </summary>
        private const string ROOT_FOLDER = "/home/appuser/Venture/net8.0/";
        private const string TEMP_FOLDER = "temp/";

        /// <summary>
        /// Directory of the running assembly plus the icon subfolder, with a trailing slash so file
        /// names can be appended directly.
        /// </summary>
        private static string iconPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/Icons/";

        /// <summary>
        /// entry and response hold the current trimmed file name and the raw ls output while
        /// GetFiles runs.
        /// </summary>
        private string entry = string.Empty;
        private string response = string.Empty;
        /// <summary>
        /// Device node StartImport decided to mount. It is set before each probe, so after the
        /// probes it names the last node tried, and it is emptied when none answered.
        /// </summary>
        private string foundDrive = string.Empty;
        private string processingDefault=string.Empty;
        /// <summary>
        /// Path that PlayVideo plays. During import it points at the temp copy; in manage mode it
        /// points at the preview file extracted from the database.
        /// </summary>
        private string loadedVideoPath = string.Empty;

        //arrays
        private string[] files = new string[0];
        private string[] list = new string[0];

        //list
        private List<FileListItem> tempFileList;

        //integers
        private int index = 0;

        //timer
        private System.Timers.Timer playTimer;

        //static
        private static int adIndex = 0;
        /// <summary>
        /// manageModeEnabled, loadedAds and adIndex are static, so every instance shares them. The
        /// constructor resets the flag and the index, and ManageMediaAsync sets the flag that
        /// switches SaveMedia and SkipMedia to database review.
        /// </summary>
        private static bool manageModeEnabled;
        /// <summary>
        /// Snapshot of all advertisement rows. Each GetDBMedia call reloads it, so after a delete
        /// the same index points at the row that followed the deleted one.
        /// </summary>
        private static List<Advertisement>? loadedAds;

        //view models
        private GeneralDialogViewModel gdvm;
        /// <summary>
        /// Last processing dialog resolved. GetFiles keeps this reference to update its percentage
        /// during the scan.
        /// </summary>
        private ProcessingDialogViewModel procVm;

        #endregion Local Property

        #region Constructor

        /// <summary>
        /// Binds each command to its handler and puts the screen in its idle state: no picker, no
        /// preview, buttons enabled. The timer is one-shot (AutoReset false), so each Start raises
        /// PlayTimer_Elapsed once.
        /// </summary>
        public ImportContentViewModel()
        {
            LoadFromUSBCommand = new RelayCommand(StartImport);
            GoBackCommand = new RelayCommand(GoBack);
            SelectCommand = new RelayCommand<FileListItem>(Select);
            SelectAllCommand = new RelayCommand(SelectAll);
            ContinueCommand = new RelayCommand(Continue);
            CancelCommand = new RelayCommand(Cancel);
            ManageMediaCommand = new RelayCommand(ManageMedia);
            SaveMediaCommand = new RelayCommand(SaveMedia);
            SkipMediaCommand = new RelayCommand(SkipMedia);
            CancelImportCommand = new RelayCommand(CancelImport);
            PreviewVideoCommand = new RelayCommand<string>(PlayPreviewVideo);
            FileSelectTitle = string.Empty;
            FileSelectPath = string.Empty;
            FileSelectVisible = false;
            ButtonsVisible = false;
            ShowMediaVisible = false;
            VideoIconVisible = false;
            ImageIconVisible = false;
            ImagePreviewVisible = false;
            WorkingVisible = false;
            manageModeEnabled = false;
            VideoRectVisible = false;
            PreviewButtonVisible = false;
            StopButtonVisible = false;
            ButtonsEnabled = true;
            adIndex = 0;
            MediaTypeTitle = string.Empty;
            MediaName = string.Empty;
            PreviewVideoPath = string.Empty;
            loadedVideoPath = string.Empty;
            ButtonText = "Import As Banner";
            SkipButtonText = "Do Not Import";
            // Two-line text reused by ShowProcessing calls in SelectAll, Continue, SaveMedia and
            // SkipMedia.
            processingDefault = $"Processing Operation{System.Environment.NewLine}Please Wait . . .";
            FileList = new List<FileListItem>();
            tempFileList = new List<FileListItem>();
            playTimer = new System.Timers.Timer();
            playTimer.AutoReset = false;
            playTimer.Elapsed += PlayTimer_Elapsed;
        }

        #endregion Constructor

        #region iViewModel

        /// <summary>
        /// Resets visibility each time the view is shown again, returning to the button menu and
        /// leaving manage mode. FileList and any copied files are left as they are.
        /// </summary>
        public void LoadContent() 
        {
            ButtonsVisible = true;
            VideoRectVisible = false;
            PreviewButtonVisible = false;
            StopButtonVisible = false;
            ShowMediaVisible = false;
            manageModeEnabled = false;
            ButtonsEnabled = true;
        }

        /// <summary>
        /// Stops any pending auto-hide and hides the preview window, so the separate VideoViewer
        /// window is not left showing after the view is left.
        /// </summary>
        public void UnloadContent()
        {
            playTimer.Stop();
            HideVideo(true);
        }

        #endregion iViewModel

        #region Functions

        /// <summary>
        /// Finds a USB disk, mounts it and starts the file scan; on other platforms it only waits
        /// and re-enables the buttons. The shell work runs inside Task.Run to keep it off the UI
        /// thread. GetFiles is async void, so this method does not wait for the scan: it re-enables
        /// the buttons while the scan is still running, and GetFiles disables them again once files
        /// are listed.
        /// </summary>
        private async void StartImport()
        {
            ButtonsEnabled = false;
            await Task.Delay(250);
            this.ActivityDetected();
            if (Program.IsRunningInLinux())
            {
                manageModeEnabled = false;
                WorkingVisible = true;
                // Unmounts anything left from an earlier import and removes the old mount point
                // and temp folder before a fresh mount.
                CleanUp();
                foundDrive = string.Empty;
                await Task.Run(async () =>
                {
                    //find the drive
                    string output = DeviceService.ShellHelper.Bash("sudo fdisk -l | grep " + DRIVE_A);
                    // Each probe greps the fdisk listing for one node, and an empty result means
                    // that disk is absent, so the next node is tried. Example: with no sda1 but an
                    // sdb1, the first grep is empty, the second returns the sdb1 line, and the
                    // third probe is skipped because output is no longer empty.
                    foundDrive = DRIVE_A;
                    if (string.IsNullOrEmpty(output))
                    {
                        output = DeviceService.ShellHelper.Bash("sudo fdisk -l | grep " + DRIVE_B);
                        foundDrive = DRIVE_B;
                    }
                    if (string.IsNullOrEmpty(output))
                    {
                        output = DeviceService.ShellHelper.Bash("sudo fdisk -l | grep " + DRIVE_C);
                        foundDrive = DRIVE_C;
                    }
                    if (!string.IsNullOrEmpty(output))
                    {
                        //Drive Found - load it
                        output = DeviceService.ShellHelper.Bash("ls " + MEDIA_FOLDER);
                        // The folder listing is searched for the mount-point name, so the
                        // directory is created only when it is missing.
                        if (!output.Contains(USB_FOLDER))
                        {
                            DeviceService.ShellHelper.Bash("sudo mkdir /media/" + USB_FOLDER);
                        }
                        DeviceService.ShellHelper.Bash("sudo mount " + foundDrive + " /media/" + USB_FOLDER + "/");
                        // Mounting is confirmed by looking for the device in the mount table. An
                        // empty grep means the mount did not take, and the not-found dialog is
                        // shown instead of a scan.
                        output = DeviceService.ShellHelper.Bash("mount | grep " + foundDrive);
                        if (!string.IsNullOrEmpty(output))
                        {
                            //get files
                            ShowProcessing($"Found USB Drive{System.Environment.NewLine}Loading Compatible Files{System.Environment.NewLine}Please Wait . . .", 3000);
                            // The found-drive message is closed after two seconds, and another
                            // second passes before GetFiles opens its own progress dialog.
                            await Task.Delay(2000);
                            this.CloseDialog();
                            await Task.Delay(1000);
                            GetFiles("/media/" + USB_FOLDER + "/");
                        }
                        else
                        {
                            //drive not mounted
                            gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                            gdvm.SetDialog($"USB DRIVE NOT FOUND{System.Environment.NewLine}Insert another drive or try again", MessageIcon.Warning, null);
                            this.ShowDialog(gdvm);
                            return;
                        }
                    }
                    else
                    {
                        gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                        gdvm.SetDialog("Please insert a USB flash drive!", MessageIcon.Warning, null);
                        this.ShowDialog(gdvm);
                        // Clearing foundDrive keeps the last probed node from being taken as the
                        // mounted one.
                        foundDrive = string.Empty;
                        return;
                    }
                });
            }
            ButtonsEnabled = true;
        }

        /// <summary>
        /// Lists the mounted folder, keeps files whose names contain .PNG, .JPG or .MP4 in any
        /// case, copies each kept file into the temp folder and builds the picker list. A
        /// processing dialog gets a progress value after every listed line. FileList is then
        /// replaced when anything was kept, or an error dialog is shown. The scan runs on a worker
        /// thread, and any exception is only logged and followed by CleanUp.
        /// </summary>
        public async void GetFiles(string path)
        {
            // Both lists are emptied first, so entries from an earlier scan are never mixed in.
            FileList.Clear();
            tempFileList.Clear();
            DeviceService.ShellHelper.Bash("mkdir "+TEMP_FOLDER);
            procVm = App.Current.IoC.GetService<ProcessingDialogViewModel>();
            procVm.SetDialog($"Loading Media{Environment.NewLine}Please wait . . .", 0f, false, false);
            // The progress dialog opens at 0 percent; the loop below updates the same procVm
            // instance as files are handled.
            this.ShowDialog(procVm,60000);
            await Task.Delay(1000); //give it a moment
            await Task.Run(async () =>
            {
                try
                {
                    //based on the path - read the files in that directory
                    response = DeviceService.ShellHelper.Bash($"ls {path} | grep -v \'^1\'");
                    // The ls output is split on newlines; the grep has already dropped any name
                    // starting with '1'. A trailing newline leaves an empty last element, which
                    // the length test below skips.
                    files = response.Split("\n");
                    foreach (var s in files)
                    {
                        System.Console.WriteLine($"File Found: {s}");
                    }
                    //files have been loaded, process them
                    //we only want to use .png, .jpg, and .mp4 files.
                    int total = files.Length - 1;
                    // total is one less than the element count, matching that empty final element.
                    // Example: "a.png\nb.mp4\nc.txt\n" gives four elements and total 3, and
                    // progress runs 0, 33.3, 66.7 and 100 as progressCount goes from 0 to 3.
                    int count = 0;
                    foreach(string f in files)
                    {
                        int progressCount = count;
                        count +=1;
                        var progress = Convert.ToDouble(progressCount) / Convert.ToDouble(total) * 100f;
                        // Names of four characters or fewer cannot hold a name plus a
                        // four-character extension and are skipped, and so is the empty trailing
                        // element.
                        if (f.Length > 4)
                        {
                            entry = f.Trim();
                            if (!string.IsNullOrEmpty(entry))
                            {
                                // Matching uses Contains, so the extension may sit anywhere in the
                                // name; "clip.mp4.bak", for example, is taken as a movie.
                                if (entry.ToUpper().Contains(".PNG") || f.ToUpper().Contains(".JPG"))
                                {
                                    //add file to the list
                                    FileListItem item = new FileListItem(FileItemType.IMAGE, entry, "\"" + path + entry.Trim() + "\"");
                                    // FilePath keeps the source path wrapped in double quotes,
                                    // while the copy passes the unquoted path through ShellQuote,
                                    // so spaces and quotes in names reach cp intact.
                                    tempFileList.Add(item);
                                    DeviceService.ShellHelper.Bash($"cp {ShellQuote(path + entry.Trim())} {TEMP_FOLDER}");
                                }
                                else if (entry.ToUpper().Contains(".MP4"))
                                {
                                    FileListItem item = new FileListItem(FileItemType.MOVIE, entry, "\"" + path + entry.Trim() + "\"");
                                    tempFileList.Add(item);
                                    DeviceService.ShellHelper.Bash($"cp {ShellQuote(path + entry.Trim())} {TEMP_FOLDER}");
                                }
                            }
                        }
                        procVm.SetDialog($"Loading Media{Environment.NewLine}Please wait . . .", progress, false, false);
                        
                        // Every listed line costs at least 250 ms, so a stick with 40 entries
                        // takes about ten seconds to scan.
                        await Task.Delay(250);
                    }
                    this.CloseDialog();
                    await Task.Delay(250);
                    //when done add the file list to the dialog
                    gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                    gdvm.SetDialog("Loading May Take A Moment" + System.Environment.NewLine + "Please Wait . . .", MessageIcon.Info, null);
                    // This information dialog stays up during the extra second before the picker
                    // is filled.
                    this.ShowDialog(gdvm);
                    await Task.Delay(1000);
                    if (tempFileList.Any())
                    {
                        FileSelectVisible = true;
                        ButtonsEnabled = false;
                        FileSelectTitle = "Select Media To Import";
                        FileSelectPath = path;
                        // FileList gets a copy of tempFileList, so a later Clear on one list
                        // leaves the other untouched, and the new reference raises the change
                        // notice.
                        FileList = tempFileList.ToList();
                        // Not awaited: WorkingVisible is cleared five seconds later while this
                        // method carries on.
                        MediaLoadTime(5000);
                        this.CloseDialog();
                    }
                    else
                    {
                        FileSelectVisible = false;
                        ButtonsEnabled = true;
                        // The loading message goes first: the same dialog shown over itself
                        // would lose its text.
                        this.CloseDialog();
                        await Task.Delay(250);
                        gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                        gdvm.SetDialog("Unable to load media!", MessageIcon.Error, null);
                        this.ShowDialog(gdvm);
                    }
                    await Task.Delay(250);
                }
                catch (Exception e)
                {
                    System.Console.WriteLine(e.Message);
                    System.Console.WriteLine(e.StackTrace);
                    // After a failed scan the drive is unmounted and the temp folder removed.
                    CleanUp();
                }
            });
        }

        /// <summary>
        /// Fire-and-forget helper that clears the busy indicator after the given number of
        /// milliseconds.
        /// </summary>
        private async void MediaLoadTime(int time)
        {
            await Task.Delay(time);
            WorkingVisible = false;
        }

        private void GoBack()
        {
            // Hands the view over to the operator menu view model resolved from the container.
            this.ChangeView(App.Current.IoC.GetService<OperatorMenuViewModel>());
        }

        /// <summary>
        /// Flips the Selected state of the tapped entry through SetSelected. LoadMedia and
        /// SaveMedia later test that flag to choose what to review.
        /// </summary>
        private async void Select(FileListItem item)
        {
            ButtonsEnabled = false;
            await Task.Delay(250);
            this.ActivityDetected();
            WorkingVisible = true;
            await Task.Delay(250);
            if (item.Selected)
            {
                item.SetSelected(false);
            }
            else
            {
                item.SetSelected(true);
            }
            WorkingVisible = false;
            await Task.Delay(250);
            ButtonsEnabled = true;
        }

        /// <summary>
        /// Marks every entry in FileList as selected behind a processing dialog. Entries are never
        /// deselected here, and Completed flags are not touched.
        /// </summary>
        private async void SelectAll()
        {
            ButtonsEnabled = false;
            await Task.Delay(250);
            this.ActivityDetected();
            WorkingVisible = true;
            await Task.Delay(250);
            ShowProcessing(processingDefault, 3000);
            await Task.Delay(250);
            foreach (FileListItem item in FileList)
            {
                item.SetSelected(true);
            }
            this.CloseDialog();
            await Task.Delay(250);
            WorkingVisible = false;
            ButtonsEnabled = true;
        }

        /// <summary>
        /// Starts review of the chosen entries. Any running preview is stopped first, and an empty
        /// FileList shows an error instead. The picker is hidden before LoadMedia, so the first
        /// selected entry appears in its place.
        /// </summary>
        private async void Continue()
        {
            ButtonsEnabled = false;
            await Task.Delay(250);
            this.ActivityDetected();
            playTimer.Stop();
            HideVideo(false);
            await Task.Delay(250);
            //only process if the list as items
            if (FileList.Any())
            {
                //close the file select dialog
                WorkingVisible = true;
                FileSelectVisible = false;
                await Task.Delay(250);
                ShowProcessing(processingDefault, 3000);
                await Task.Delay(250);
                // Awaited, so WorkingVisible and ButtonsEnabled change only after the first entry
                // is on screen or the import has ended.
                await LoadMedia();
                WorkingVisible = false;
            }
            else
            {
                gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                gdvm.SetDialog("Unable to retrieve media!", MessageIcon.Error, null);
                this.ShowDialog(gdvm);
                await Task.Delay(1000);
            }
            ButtonsEnabled = true;
        }

        /// <summary>
        /// Shows the first entry in FileList that is Selected and not Completed, or ends the import
        /// when none is left. It does not mark the entry; SaveMedia and SkipMedia do that and then
        /// call this method again, so each call moves on by one. Example: with A selected and
        /// completed, B unselected and C selected, C is shown; once C is saved no entry qualifies
        /// and the "Import Completed" path runs. Off Linux it does nothing.
        /// </summary>
        private async Task LoadMedia()
        {
            if (Program.IsRunningInLinux())
            {
                try
                {
                    //select the first item - if nothing is selected nothing gets done
                    FileListItem item;
                    // Decides below whether an item is shown or the import ends.
                    bool foundMedia = false;
                    for (int i = 0; i < FileList.Count; i++)
                    {
                        item = FileList[i];
                        if (item.Selected && !item.Completed)
                        {
                            System.Console.WriteLine($"Attempting to load {item.FilePath}");
                            foundMedia = true;
                            // The bitmap is decoded on a worker thread, from the temp copy
                            // GetFiles made rather than from the stick.
                            await Task.Run(() =>
                            {
                                if (item.Type == FileItemType.IMAGE)
                                {
                                    //Image
                                    ImageDisplay = new Bitmap(ROOT_FOLDER + TEMP_FOLDER + item.FileName.Trim());
                                    // Clearing PreviewVideoPath marks this item as an image for
                                    // the checks after the loop.
                                    PreviewVideoPath = string.Empty;
                                    MediaTypeTitle = "Media Type: IMAGE";
                                    VideoRectVisible = false;
                                    PreviewButtonVisible = false;
                                    StopButtonVisible = false;
                                    ImagePreviewVisible = true;
                                    VideoIconVisible = false;
                                    ImageIconVisible = true;
                                }
                                else
                                {
                                    //video
                                    PreviewVideoPath = ROOT_FOLDER + TEMP_FOLDER + item.FileName.Trim();
                                    // loadedVideoPath is what PlayVideo plays. ImageDisplay is
                                    // left as it was, which is why the checks below test
                                    // PreviewVideoPath before ImageDisplay.
                                    loadedVideoPath = ROOT_FOLDER + TEMP_FOLDER + item.FileName.Trim();
                                    MediaTypeTitle = "Media Type: VIDEO";
                                    StopButtonVisible = false;
                                    ImagePreviewVisible = false;
                                    VideoIconVisible = true;
                                    ImageIconVisible = false;
                                }
                                MediaName = item.FileName;
                            });
                            ButtonsVisible = false;
                            ShowMediaVisible = true;
                            await Task.Delay(1000);
                            // Closes the processing dialog opened by the caller, one second after
                            // the item is put on screen.
                            this.CloseDialog();
                            break;
                        }
                    }
                    if (foundMedia)
                    {
                        // A non-empty PreviewVideoPath means the shown item is a video; only
                        // otherwise is ImageDisplay looked at, since it can still hold an earlier
                        // image.
                        if (!string.IsNullOrEmpty(PreviewVideoPath))
                        {
                            ButtonText = "Import Video As Screensaver";
                            SkipButtonText = "Don't Import This Video";
                            VideoRectVisible = true;
                            PreviewButtonVisible = true;
                            StopButtonVisible = false;
                            ImagePreviewVisible = false;
                            VideoIconVisible = true;
                            ImageIconVisible = false;
                        }
                        else if (ImageDisplay != null)
                        {
                            //select which ad type to import
                            var size = ImageDisplay.Size;
                            // Strictly wider than tall counts as a banner. A 1920×1080 image gets
                            // the banner caption, while 1080×1920 and a square 800×800 get the
                            // screensaver caption. SaveMedia applies the same test when it picks
                            // the advertisement type.
                            if (size.Width > size.Height)
                            {
                                //banner
                                ButtonText = "Import Image As Banner";
                                SkipButtonText = "Don't Import This Image";
                            }
                            else
                            {
                                //advert
                                ButtonText = "Import Image As Screensaver";
                                SkipButtonText = "Don't Import This Image";
                            }
                            VideoRectVisible = false;
                            PreviewButtonVisible = false;
                            StopButtonVisible = false;
                            ImagePreviewVisible = true;
                            VideoIconVisible = false;
                            ImageIconVisible = true;
                        }
                        else
                        {
                            ButtonText = "Load Failed";
                            SkipButtonText = "Load Failed";
                        }
                        ButtonsVisible = false;
                        ShowMediaVisible = true;
                    }
                    else
                    {
                        // No selected entry is left uncompleted, so the import ends: the menu
                        // comes back, and CleanUp unmounts the stick and deletes the temp copies.
                        gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                        gdvm.SetDialog("Import Completed", MessageIcon.Info, null);
                        this.ShowDialog(gdvm);
                        ButtonsVisible = true;
                        ShowMediaVisible = false;
                        FileSelectVisible = false;
                        ButtonsEnabled = true;
                        VideoRectVisible = false;
                        PreviewButtonVisible = false;
                        StopButtonVisible = false;
                        ImagePreviewVisible = false;
                        VideoIconVisible = false;
                        ImageIconVisible = false;
                        CleanUp();
                        await Task.Delay(1000);
                    }
                    await Task.Delay(250);
                }
                catch(Exception e)
                {
                    // A file that cannot be decoded lands here. The entry is still not completed,
                    // so the next LoadMedia call picks it again.
                    Console.WriteLine(e.Message);
                    Console.WriteLine(e.StackTrace);
                    gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                    gdvm.SetDialog("Image Load Failed!", MessageIcon.Error, null);
                    this.ShowDialog(gdvm);
                    ButtonsVisible = true;
                    VideoRectVisible = false;
                    PreviewButtonVisible = false;
                    StopButtonVisible = false;
                    ImagePreviewVisible = false;
                    VideoIconVisible = false;
                    ImageIconVisible = false;
                    await Task.Delay(1000);
                }
            }
        }

        /// <summary>
        /// Abandons the picker or a review in progress: stops the preview, clears FileList in place
        /// and returns to the menu, unmounting the stick on Linux.
        /// </summary>
        private void Cancel()
        {
            ButtonsEnabled = false;
            this.ActivityDetected();
            playTimer.Stop();
            HideVideo(false);
            FileList.Clear();
            FileSelectVisible = false;
            ButtonsEnabled = true;
            ButtonsVisible = true;
            VideoRectVisible = false;
            PreviewButtonVisible = false;
            StopButtonVisible = false;
            ShowMediaVisible = false;
            ImagePreviewVisible = false;
            VideoIconVisible = false;
            ImageIconVisible = false;
            if (Program.IsRunningInLinux())
            {
                CleanUp();
            }
            ButtonsEnabled = true;
        }

        /// <summary>
        /// "PLAY" starts the preview; any other mode stops it early, cancels the auto-hide timer
        /// and restores the play button. PlayVideo is async void, so ButtonsEnabled turns true
        /// again before the preview window opens.
        /// </summary>
        private void PlayPreviewVideo(string mode)
        {
            ButtonsEnabled = false;
            if (mode.Equals("PLAY"))
            {
                PlayVideo();
            }
            else
            {
                playTimer.Stop();
                HideVideo(true);
            }
            ButtonsEnabled = true;
        }

        /// <summary>
        /// Plays loadedVideoPath in the shared Program.VideoViewer window and schedules its hiding.
        /// The play length comes from ffmpeg's Duration line, with a 15-second fallback when that
        /// line cannot be split into three parts or parsed. Nothing happens when no video path is
        /// loaded.
        /// </summary>
        private async void PlayVideo()
        {
            //play the currently loaded video - play time is determined by the video length
            try
            {
                if (!string.IsNullOrEmpty(loadedVideoPath))
                {
                    int time = 15000;
                    VideoRectVisible = false;
                    PreviewButtonVisible = false;
                    StopButtonVisible = true;
                    await Task.Delay(1000);
                    System.Console.WriteLine("Playing Ad Video: " + loadedVideoPath);
                    //get length of video - need check in case it's broke.  If this can't be done fall back to 15 sec
                    string[] videoTime = DeviceService.ShellHelper.Bash($"ffmpeg -i {ShellQuote(loadedVideoPath)} 2>&1 | grep Duration | cut -d ' ' -f 4 | sed s/,//").Split(':');
                    // Fewer than three parts, as when ffmpeg prints no Duration line, keeps the
                    // 15-second default.
                    if (videoTime.Length > 2)
                    {
                        //hours:min:sectension
                        try
                        {
                            var seconds = double.Parse(videoTime[2]);
                            // Fractional seconds are rounded up by adding one and truncating.
                            // Example: 00:01:23.45 gives 23.45 + 1 = 24.45, truncated to 24, so
                            // the span is 1 min 24 s and time is 84000 ms. A whole value such as
                            // 23.00 still gains a full second.
                            TimeSpan span = new System.TimeSpan(int.Parse(videoTime[0]), int.Parse(videoTime[1]), (int)(seconds + 1));
                            time = (int)span.TotalMilliseconds;
                            if (time < 1)
                            {
                                time = 30000;
                            }
                            System.Console.WriteLine($"Play Time = {time}ms");
                        }
                        catch (Exception e)
                        {
                            System.Console.WriteLine("Unable to get video play length - " + e.Message);
                            System.Console.WriteLine(e.StackTrace);
                            time = 15000;
                        }
                    }
                    //stop the main playback window from being on top
                    Program.WindowMain.Topmost = false;
                    // The viewer window is created once and reused. HideVideo hides it without
                    // closing it, so later previews reopen the same instance.
                    if (Program.VideoViewer == null)
                    {
                        Program.VideoViewer = new VideoViewer();
                    }
                    Program.VideoViewer.Background = App.Blue;
                    Program.VideoViewer.WindowStartupLocation = WindowStartupLocation.Manual;
                    Program.VideoViewer.WindowState = WindowState.Normal;
                    Program.VideoViewer.VerticalAlignment = VerticalAlignment.Top;
                    Program.VideoViewer.HorizontalAlignment = HorizontalAlignment.Left;
                    Program.VideoViewer.SystemDecorations = SystemDecorations.None;
                    Program.VideoViewer.ShowInTaskbar = false;
                    Program.VideoViewer.Width = 320d;
                    Program.VideoViewer.Height = 512d;
                    Program.VideoViewer.LoadMedia(loadedVideoPath);
                    Program.VideoViewer.Show();
                    // Placement is fixed: a 320 by 512 window whose top-left corner sits at pixel
                    // point (240, 290). Position is applied after Show, and Margin repeats the
                    // same offset.
                    Program.VideoViewer.Position = new PixelPoint(240, 290);
                    Program.VideoViewer.Margin = new Avalonia.Thickness(240, 290, 0, 0);

                    Program.VideoViewer.Topmost = true;
                    Program.VideoViewer.ZIndex = 2;
                    Program.VideoViewer.Play();
                    System.Console.WriteLine($"Preview Video Time: {time}");
                    // The one-shot timer raises PlayTimer_Elapsed after the measured length, which
                    // hides the viewer and restores the play button.
                    playTimer.Interval = time;
                    playTimer.Start();
                    System.Console.WriteLine("Video at " + loadedVideoPath + " started . . .");
                }
            }
            catch(Exception e)
            {
                System.Console.WriteLine (e.Message);
                System.Console.WriteLine (e.StackTrace);
                //error playling media
                gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                gdvm.SetDialog("There was an error loading the preview", MessageIcon.Error, null);
                this.ShowDialog(gdvm);
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread when no SynchronizingObject
        /// is set, so the window work is left to HideVideo, which moves it onto the UI thread.
        /// reset true leaves the play button ready for another run.
        /// </summary>
        private void PlayTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            playTimer.Stop();
            HideVideo(true);
        }

        /// <summary>
        /// Hides the viewer window and sets the video controls through the Avalonia dispatcher, so
        /// callers on any thread can use it. reset true returns to the ready-to-play state with
        /// rectangle and play button shown; false hides all video controls for leaving a video
        /// item. It is async void, so callers continue before the window is hidden.
        /// </summary>
        private async void HideVideo(bool reset)
        {
            try
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    //hide the window again
                    if (reset)
                    {
                        VideoRectVisible = true;
                        PreviewButtonVisible = true;
                        StopButtonVisible = false;
                    }
                    else
                    {
                        VideoRectVisible = false;
                        PreviewButtonVisible = false;
                        StopButtonVisible = false;
                    }
                    if (Program.VideoViewer != null)
                    {
                        Program.VideoViewer.Stop();
                        Program.VideoViewer.Topmost = false;
                        Program.VideoViewer.ZIndex = 0;
                        Program.VideoViewer.Hide();
                    }
                }, DispatcherPriority.Normal);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Keeps the current item. In manage mode the row is already stored, so it only advances to
        /// the next ad. In import mode it marks the first selected, uncompleted entry completed,
        /// stores its bytes as a DataFile plus an Advertisement linked by a new GUID, then shows
        /// the next entry. The entry is marked before saving, so a failed save is only logged and
        /// the review still moves on.
        /// </summary>
        private async void SaveMedia()
        {
            ButtonsEnabled = false;
            await Task.Delay(250);
            this.ActivityDetected();
            ShowProcessing(processingDefault, 3000);
            HideVideo(false);
            await Task.Delay(1000);
            if (manageModeEnabled)
            {
                // Keeping needs no write; GetDBMedia, with reset and ignoreCount false, increments
                // adIndex and shows the next row.
                try
                {
                    //working on the db loaded data - make no changes
                    if (loadedAds != null && loadedAds.Any())
                    {
                        //move to the next file
                        GetDBMedia(false, false,false);
                    }
                    else
                    {
                        gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                        gdvm.SetDialog("No Media To Manage", MessageIcon.Warning, null);
                        this.ShowDialog(gdvm);
                        ButtonsVisible = true;
                        VideoRectVisible = false;
                        PreviewButtonVisible = false;
                        StopButtonVisible = false;
                        ShowMediaVisible = false;
                        await Task.Delay(250);
                    }
                }
                catch (Exception e)
                {
                    System.Console.WriteLine(e.Message);
                    System.Console.WriteLine(e.StackTrace);
                }
            }
            else
            {
                //working on newly imported files - save the data and change the imported flag
                if (FileList != null && FileList.Any())
                {
                    FileListItem item = null;
                    for (int i = 0; i < FileList.Count; i++)
                    {
                        // Same search rule as LoadMedia, so this picks the entry now on screen.
                        if (FileList[i].Selected && !FileList[i].Completed)
                        {
                            item = FileList[i];
                            FileList[i].Completed = true;
                            break;
                        }
                    }
                    if (item != null)
                    {
                        try
                        {
                            byte[] data = null;

                            // One GUID is both DataFile.Id and the Advertisement's DataFileGuid,
                            // which is how GetDBMedia and SkipMedia find an ad's bytes.
                            string fileGuid = System.Guid.NewGuid().ToString();
                            var adType = AdvertisementTypes.Screensaver;
                            if (item.Type == FileItemType.IMAGE)
                            {
                                //convert to data                               
                                if (ImageDisplay != null)
                                {
                                    using (var ms = new MemoryStream())
                                    {
                                        // Images are re-encoded from the decoded bitmap in
                                        // ImageDisplay rather than copied from the file.
                                        ImageDisplay.Save(ms);
                                        data = ms.ToArray();
                                    }
                                    var size = ImageDisplay.Size;
                                    // Same orientation rule as LoadMedia: wider than tall becomes
                                    // MenuBarImage, anything else Screensaver.
                                    adType = size.Width > size.Height ? AdvertisementTypes.MenuBarImage : AdvertisementTypes.Screensaver; //random location
                                }
                            }
                            else if (item.Type == FileItemType.MOVIE)
                            {
                                //convert the movie file to a byte array
                                data = FileToByteArray(ROOT_FOLDER + TEMP_FOLDER + item.FileName.Trim());
                                adType = AdvertisementTypes.CarouselVideo;
                            }
                            // Nothing is written when there are no bytes, as for an image entry
                            // with no decoded bitmap, yet the entry stays completed. Only
                            // MenuBarImage ads get ScreenSaver and FullScreen false; screensaver
                            // images and videos get both true.
                            if (data != null)
                            {
                                //build the ad
                                Advertisement ad = new Advertisement()
                                {
                                    DataFileGuid = fileGuid,
                                    ScreenSaver = adType != AdvertisementTypes.MenuBarImage,
                                    FullScreen = adType != AdvertisementTypes.MenuBarImage,
                                    AdvertisementType = adType,
                                    Description = item.FileName,
                                };
                                DataFile file = new DataFile()
                                {
                                    Id = fileGuid,
                                    Data = data,
                                    Created = DateTime.Now,
                                    LastAccessed = DateTime.Now,
                                };
                                //load the DB
                                using (EFDBContext db = new EFDBContext())
                                {
                                    //add the records
                                    db.Advertisements.Add(ad);
                                    db.DataFiles.Add(file);
                                    // Both new rows go to the database in one SaveChanges call on
                                    // a fresh context.
                                    db.SaveChanges();
                                }
                            }
                        }catch(Exception e) 
                        {
                            Console.WriteLine(e.Message);
                            Console.WriteLine(e.StackTrace);
                        }
                    }
                    //load the next file
                    if (!manageModeEnabled)
                    {
                        // Shows the next selected entry, or ends the import when none is left.
                        await LoadMedia();
                    }                    
                }                
            }
            ButtonsEnabled = true;
        }

        /// <summary>
        /// Rejects the current item. In manage mode it deletes the advertisement at adIndex and its
        /// DataFile, then reloads without moving the index. In import mode it only marks the shown
        /// entry completed, leaving it out of the database, and shows the next one.
        /// </summary>
        private async void SkipMedia()
        {
            ButtonsEnabled = false;
            await Task.Delay(250);
            this.ActivityDetected();
            ShowProcessing(processingDefault, 3000);
            HideVideo(false);
            await Task.Delay(1000);
            if (manageModeEnabled)
            {
                try
                {
                    if (loadedAds != null && loadedAds.Any())
                    {
                        // adIndex still points at the row GetDBMedia last showed, since loadedAds
                        // is reloaded only there.
                        var ad = loadedAds[adIndex];
                        if (ad != null)
                        {
                            //delete the record
                            using (EFDBContext db = new EFDBContext())
                            {
                                // The bytes row is found through the GUID link and removed when
                                // present; the ad row is removed either way.
                                DataFile file = db.DataFiles.Where(x => x.Id == ad.DataFileGuid).FirstOrDefault();
                                if (file != null)
                                {
                                    db.DataFiles.Remove(file);
                                }
                                db.Advertisements.Remove(ad);
                                db.SaveChanges();
                            }
                        }
                    }
                    else
                    {
                        gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                        gdvm.SetDialog("Failed To Remove Media", MessageIcon.Error, null);
                        this.ShowDialog(gdvm);
                        ButtonsVisible = true;
                        VideoRectVisible = false;
                        PreviewButtonVisible = false;
                        StopButtonVisible = false;
                        ShowMediaVisible = false;
                        await Task.Delay(250);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    Console.WriteLine(e.StackTrace);
                }
            }
            else
            {
                //working on internally loaded files - just mark the completed flag true and do nothing else.
                for (int i = 0; i < FileList.Count; i++) {
                    if (FileList[i].Selected && !FileList[i].Completed)
                    {
                        FileList[i].Completed = true;
                        break;
                    }
                }
            }
            //load the next file
            if (manageModeEnabled)
            {
                // ignoreCount true keeps adIndex where it is: the reload drops the deleted row, so
                // the next row has moved into the same index. Example: with rows A, B, C and B
                // deleted at index 1, the reload gives A, C, and index 1 now shows C.
                GetDBMedia(false, false, true);
            }
            else
            {
                await Task.Delay(1000); //give it a moment
                await LoadMedia();
            }
            
            ButtonsEnabled = true;
        }

        /// <summary>
        /// RelayCommand is given a void method here, so this wrapper starts the async body without
        /// awaiting it.
        /// </summary>
        private void ManageMedia()
        {
            ManageMediaAsync();
        }
        /// <summary>
        /// Switches to review of stored ads and shows the first. firstLook true makes an empty
        /// table report "No Media Loaded" instead of "Manage Media Complete".
        /// </summary>
        private async void ManageMediaAsync()
        {
            ButtonsEnabled = false;
            await Task.Delay(250);
            this.ActivityDetected();
            manageModeEnabled = true;
            GetDBMedia(true, true, false);
            ButtonsEnabled = true;
        }

        /// <summary>
        /// Reloads every advertisement row, moves adIndex and shows the ad at that index, or ends
        /// the review once the index has run past the end. reset starts over at 0; otherwise the
        /// index grows by one unless ignoreCount is set. Images are decoded straight from the
        /// stored bytes, and videos are written to one file in the system temp folder for
        /// PlayVideo. Exceptions are only logged.
        /// </summary>
        private void GetDBMedia(bool reset, bool firstLook = false, bool ignoreCount = false)
        {
            try
            {
                using (EFDBContext db = new EFDBContext())
                {
                    bool doNotLoad = false;
                    loadedAds = db.Advertisements.ToList();
                    //validate the adIndex should not be greater than count otherwise we will overflow the list - valid index is 0 to length-1
                    System.Console.WriteLine($"Loaded {loadedAds.Count} ads");
                    if (reset)
                    {
                        adIndex = 0;
                    }
                    else if (!ignoreCount)
                    {
                        //only increment it if it's not - this way on a delete we don't skip next item
                        adIndex += 1;
                    }
                    // Valid indexes run from 0 to Count - 1. Example: with 3 rows, keeping the
                    // third ad moves adIndex from 2 to 3, which equals Count, so the completion
                    // branch runs. An empty table with reset lands there too, since 0 is not below
                    // 0.
                    if (adIndex >= loadedAds.Count)
                    {
                        doNotLoad = true;
                    }
                    if (!doNotLoad)
                    {
                        //load the ad
                        if (loadedAds.Any())
                        {
                            var ad = loadedAds[adIndex];
                            // An ad whose bytes row is missing shows nothing new, and the previous
                            // display stays on screen.
                            var fd = db.DataFiles.Where(x => x.Id.Equals(ad.DataFileGuid)).FirstOrDefault();
                            if (fd != null)
                            {
                                using (MemoryStream ms = new MemoryStream(fd.Data))
                                {
                                    // Both image types are shown as images; a type other than
                                    // these and CarouselVideo only updates the name and panels.
                                    if (ad.AdvertisementType == AdvertisementTypes.MenuBarImage || ad.AdvertisementType == AdvertisementTypes.Screensaver)
                                    {
                                        //image
                                        ImageDisplay = new Bitmap(ms);
                                        MediaTypeTitle = "Media Type: IMAGE";
                                        ImagePreviewVisible = true;
                                        VideoRectVisible = false;
                                        PreviewButtonVisible = false;
                                        StopButtonVisible = false;
                                        ButtonText = "Keep This Image";
                                        SkipButtonText = "Discard This Image";
                                        VideoIconVisible = false;
                                        ImageIconVisible = true;
                                    }
                                    else if (ad.AdvertisementType == AdvertisementTypes.CarouselVideo)
                                    {
                                        //video
                                        loadedVideoPath = Path.GetTempPath() + "videoAdPreview.mp4";
                                        ByteArrayToFile(loadedVideoPath, fd.Data);
                                        MediaTypeTitle = "Media Type: Video";
                                        ImagePreviewVisible = false;
                                        VideoRectVisible = true;
                                        PreviewButtonVisible = true;
                                        StopButtonVisible = false;
                                        ButtonText = "Keep This Video";
                                        SkipButtonText = "Discard This Video";
                                        VideoIconVisible = true;
                                        ImageIconVisible = false;
                                    }
                                    MediaName = ad.Description;
                                    ButtonsVisible = false;
                                    ShowMediaVisible = true;
                                }
                            }
                        }
                        else
                        {
                            gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                            gdvm.SetDialog("No Media Loaded", MessageIcon.Info, null);
                            this.ShowDialog(gdvm);
                            ButtonsVisible = true;
                            VideoRectVisible = false;
                            PreviewButtonVisible = false;
                            StopButtonVisible = false;
                            ShowMediaVisible = false;
                        }
                    }
                    else
                    {
                        gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                        // firstLook separates an empty table at the start from reaching the end
                        // after reviewing rows.
                        if (firstLook)
                        {
                            gdvm.SetDialog("No Media Loaded", MessageIcon.Info, null);
                        }
                        else
                        {
                            gdvm.SetDialog("Manage Media Complete", MessageIcon.Info, null);
                        }
                        this.ShowDialog(gdvm);
                        ButtonsVisible = true;
                        VideoRectVisible = false;
                        PreviewButtonVisible = false;
                        StopButtonVisible = false;
                        ShowMediaVisible = false;
                    }
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message??"");
                Console.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Leaves the review view and returns to the menu buttons, clearing FileList in place and
        /// unmounting the stick on Linux.
        /// </summary>
        private void CancelImport()
        {
            ButtonsEnabled = false;
            this.ActivityDetected();
            //kill the select button
            ButtonsVisible = true;
            VideoRectVisible = false;
            PreviewButtonVisible = false;
            StopButtonVisible = false;
            ShowMediaVisible = false;
            FileList.Clear();
            if (Program.IsRunningInLinux())
            {
                CleanUp();
            }
            ButtonsEnabled = true;
        }

        /// <summary>
        /// Opens a fresh processing dialog with the message and passes delay on to ShowDialog. It
        /// is async void, so the one-second wait inside does not hold up callers; callers that need
        /// the dialog up first add their own Task.Delay.
        /// </summary>
        private async void ShowProcessing(string message, int delay = 3000)
        {
            procVm = App.Current.IoC.GetService<ProcessingDialogViewModel>();
            procVm.SetDialog(message, false, false);
            this.ShowDialog(procVm, delay);
            await Task.Delay(1000); //just give it a second
        }

        /// <summary>
        /// Unmounts each of the three device nodes that fdisk still lists, then removes the mount
        /// point and the absolute temp folder. It runs at the start of an import, when an import
        /// ends or is cancelled, and after a failed scan. Each step is a separate shell command,
        /// and their results are not checked.
        /// </summary>
        private void CleanUp()
        {
            //check if the drive has been moutned and is ready for removal ether throw it out or mount it back to media/usbDrive
            if (!string.IsNullOrEmpty(DeviceService.ShellHelper.Bash("sudo fdisk -l | grep " + DRIVE_A)))
            {
                DeviceService.ShellHelper.Bash("sudo umount " + DRIVE_A);
            }
            if (!string.IsNullOrEmpty(DeviceService.ShellHelper.Bash("sudo fdisk -l | grep " + DRIVE_B)))
            {
                DeviceService.ShellHelper.Bash("sudo umount " + DRIVE_B);
            }
            if (!string.IsNullOrEmpty(DeviceService.ShellHelper.Bash("sudo fdisk -l | grep " + DRIVE_C)))
            {
                DeviceService.ShellHelper.Bash("sudo umount " + DRIVE_C);
            }
            // This runs only after the three unmount attempts. rmdir removes only an empty mount
            // point, so a stick still mounted here keeps its files.
            DeviceService.ShellHelper.Bash("sudo rmdir /media/" + USB_FOLDER+"/");
            // rm -r deletes every copy GetFiles made, so no LoadMedia or SaveMedia call for that
            // scan can follow this.
            DeviceService.ShellHelper.Bash($"rm -r {ROOT_FOLDER}{TEMP_FOLDER}");
        }

        #region Functions

        /// <summary>
        /// Reads the whole file into memory in one ReadBytes call sized by FileInfo.Length, so the
        /// array is as large as the video.
        /// </summary>
        byte[] FileToByteArray(string filePath)
        {
            byte[] fileData = null;

            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader binaryReader = new BinaryReader(fs))
                {
                    long bytes = new FileInfo(filePath).Length;
                    fileData = binaryReader.ReadBytes((int)bytes);
                }
            }

            return fileData;
        }

        /// <summary>
        /// Creates or truncates the file and writes every byte. Errors are only logged, so the
        /// caller goes on with a path that may not hold the video.
        /// </summary>
        void ByteArrayToFile(string filename, byte[] videoBytes)
        {
            try
            {
                using (FileStream _FileStream = new FileStream(filename, FileMode.Create))
                {
                    _FileStream.Write(videoBytes, 0, videoBytes.Length);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine("An exception was thrown while attempting to convert a file from a byte array");
                Console.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Wraps the value in single quotes and turns each inner quote into '\'' so the shell reads
        /// it literally. Example: it's.mp4 becomes 'it'\''s.mp4'. Null becomes an empty quoted
        /// string.
        /// </summary>
        private static string ShellQuote(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        #endregion Functions

        #endregion Functions
    }
}
