/*
 * Reads DEX text from the UCB monitor service, shows it line by line, and exports it to a USB
 * flash drive. Loading starts in LoadDex: LoadDexData fetches the whole DEX reply on a background
 * task and splits it into lines. It then appends each line with a short pause, while
 * ShowLoadingAnimation cycles spinner frames for as long as LoadingVisible stays true. Saving
 * takes two commands. SaveDex and PrepareDexFile find and mount the first partition found among
 * sda1, sdb1 and sdc1, propose a file name, and open the save dialog and the on-screen keyboard.
 * SaveToDriveCommand then runs SaveToFile, which writes a temp copy and copies it onto the mount
 * point with sudo. CleanUp unmounts those partitions and removes the mount point and temp folder;
 * it runs before each save preparation, on cancel and on unload, and ButtonsEnabled is cleared and
 * restored around most commands.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DeviceService;
using DeviceService.Devices;
using MiddlewareService.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using UCBMonitorService;
using Bririlix.Configuration;
using Bririlix.Extensions;
using NLog;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;
using MiddlewareService.Models;

namespace Bririlix.ViewModels
{
    public partial class DexExportViewModel : ObservableObject, iViewModel
    {
        /// <summary>
        /// ScrollDown is raised after every appended DEX line so the view can follow the newest
        /// text, and FocusTextBox is raised once the save dialog has been shown.
        /// </summary>
        public event EventHandler ScrollDown;
        public event EventHandler FocusTextBox;

        /// <summary>
        /// The toolkit generates public properties (DexData, LoadingText, and so on) from these
        /// fields that raise change notifications; the code assigns those generated properties so
        /// bindings update.
        /// </summary>
        [ObservableProperty]
        private string dexData;
        [ObservableProperty]
        private string loadingText;
        [ObservableProperty]
        private string fileName;

        [ObservableProperty]
        private string saveDexText1;
        [ObservableProperty]
        private string saveDexText2;

        [ObservableProperty]
        private bool loadingVisible;
        [ObservableProperty]
        private bool saveDexVisible;
        /// <summary>
        /// Cleared at the start of most commands and set back to true when they finish or bail out.
        /// </summary>
        [ObservableProperty]
        private bool buttonsEnabled;
        [ObservableProperty]
        private bool keyboardVisible;

        [ObservableProperty]
        private Bitmap loadingImage;

        /// <summary>
        /// SaveDexCommand only prepares the drive and opens the save dialog; SaveToDriveCommand
        /// performs the actual write.
        /// </summary>
        public ICommand SaveDexCommand { get; private set; }
        public ICommand SaveToDriveCommand { get; private set; }
        public ICommand CancelSaveCommand { get; private set; }
        public ICommand LoadDexCommand { get; private set; }
        public ICommand ClearDexCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }

        private static readonly Logger logger = LogManager.GetLogger("UCB");

        private iUCBMonitorService ucbMonitorService;
        private BririlixConfiguration ventureConfig;
        private ProcessingDialogViewModel processingVM;
        private GeneralDialogViewModel gdvm;

        /// <summary>
        /// The mount point is MEDIA_FOLDER + USB_FOLDER, that is /media/usbDrive/, but several
        /// shell strings below spell these paths and device names out literally, so editing the
        /// constants alone does not change those commands.
        /// </summary>
        private const string MEDIA_FOLDER = "/media/";
        private const string USB_FOLDER = "usbDrive";
        private const string DRIVE_A = "/dev/sda1";
        private const string DRIVE_B = "/dev/sdb1";
        private const string DRIVE_C = "/dev/sdc1";
        /// <summary>
        /// ROOT_FOLDER + TEMP_FOLDER is where the DEX is written before copying; CleanUp deletes
        /// that folder through a literal path.
        /// </summary>
        private const string ROOT_FOLDER = "/home/kioskuser/Venture/";
        private const string TEMP_FOLDER = "temp/";

        /// <summary>
        /// foundDrive is the partition picked by PrepareDexFile, and response is reused for the
        /// output of whichever shell command ran last.
        /// </summary>
        private string foundDrive;
        private string response;
        private string filePath;
        private string machineId;
        /// <summary>
        /// linesOfDex holds the split DEX reply; loadPos is the current spinner frame, 0 through
        /// 11.
        /// </summary>
        private string[] linesOfDex;
        private int loadPos;

        /// <summary>
        /// Filled on a background task in PrepareDexFile and read right after that task is awaited.
        /// </summary>
        private RevisionResult rev;

        private DateTime dt;

        /// <summary>
        /// The twelve frames are loaded from Images/Spinners beside the executing assembly each
        /// time an instance is constructed.
        /// </summary>
        private static string imgPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/Spinners/";
        private Bitmap pipImg00 = new Bitmap(imgPath + "pipBoyFrame00.png");
        private Bitmap pipImg01 = new Bitmap(imgPath + "pipBoyFrame01.png");
        private Bitmap pipImg02 = new Bitmap(imgPath + "pipBoyFrame02.png");
        private Bitmap pipImg03 = new Bitmap(imgPath + "pipBoyFrame03.png");
        private Bitmap pipImg04 = new Bitmap(imgPath + "pipBoyFrame04.png");
        private Bitmap pipImg05 = new Bitmap(imgPath + "pipBoyFrame05.png");
        private Bitmap pipImg06 = new Bitmap(imgPath + "pipBoyFrame06.png");
        private Bitmap pipImg07 = new Bitmap(imgPath + "pipBoyFrame07.png");
        private Bitmap pipImg08 = new Bitmap(imgPath + "pipBoyFrame08.png");
        private Bitmap pipImg09 = new Bitmap(imgPath + "pipBoyFrame09.png");
        private Bitmap pipImg10 = new Bitmap(imgPath + "pipBoyFrame10.png");
        private Bitmap pipImg11 = new Bitmap(imgPath + "pipBoyFrame11.png");

        /// <summary>
        /// Dialog view models are not injected here; each use fetches a fresh one from
        /// App.Current.IoC.
        /// </summary>
        public DexExportViewModel(iUCBMonitorService ucb, BririlixConfiguration config)
        {
            ucbMonitorService = ucb;
            ventureConfig = config;

            SaveDexCommand = new RelayCommand(SaveDex);
            LoadDexCommand = new RelayCommand(LoadDex);
            ClearDexCommand = new RelayCommand(ClearDex);
            CancelCommand = new RelayCommand(Cancel);

            SaveToDriveCommand = new RelayCommand(SaveDexFile);
            CancelSaveCommand = new RelayCommand(CancelSave);
        }

        /// <summary>
        /// Besides resetting text and overlays, this is the only place the default save-dialog
        /// prompts are set; SaveToFile overwrites them with progress text, and they stay that way
        /// until LoadContent runs again.
        /// </summary>
        public void LoadContent()
        {
            DexData = string.Empty;
            LoadingText = string.Empty;
            FileName = string.Empty;

            LoadingVisible = false;
            SaveDexVisible = false;
            KeyboardVisible = false;

            ButtonsEnabled = true;

            SaveDexText1 = "File will save to the" + System.Environment.NewLine +
                "root directory of the USB drive";
            SaveDexText2 = "Confirm File Name";
        }

        /// <summary>
        /// Kills the keyboard and runs CleanUp so no partition stays mounted and no temp copy
        /// remains after leaving the screen.
        /// </summary>
        public void UnloadContent()
        {
            DexData = string.Empty;
            LoadingText = string.Empty;
            FileName = string.Empty;

            LoadingVisible = false;
            SaveDexVisible = false;

            HideOSK();
            CleanUp();
        }

        /// <summary>
        /// With no DEX loaded, a warning shows for 3000 ms and buttons come back at once; otherwise
        /// PrepareDexFile takes over and re-enables them itself.
        /// </summary>
        private void SaveDex()
        {
            ButtonsEnabled = false;
            this.ActivityDetected();

            if (string.IsNullOrEmpty(DexData))
            {
                gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                gdvm.SetDialog("Please load DEX from the UCB first!", MessageIcon.Warning);
                this.ShowDialog(gdvm, 3000);
                ButtonsEnabled = true;
                return;
            }

            PrepareDexFile();
        }

        /// <summary>
        /// All drive work happens only on Linux; on any other system this just re-enables the
        /// buttons.
        /// </summary>
        private async void PrepareDexFile()
        {
            if (Program.IsRunningInLinux())
            {
                // Releases any mount left from an earlier attempt before probing for drives.
                CleanUp();
                await Task.Factory.StartNew(() =>
                {
                    // Without the UCB a placeholder RevisionResult is built, so machineId becomes
                    // the fixed placeholder text instead of a real id.
                    if (!ucbMonitorService.Available)
                    {
                        rev = new RevisionResult();
                        rev.MachineId = "MachineID_Unavailable";
                        rev.FirmwareRelease = string.Empty;
                    }
                    else
                    {
                        rev = ucbMonitorService.GetUCBRevision(false);
                    }
                });

                machineId = rev.MachineId;

                // Partitions are probed in the order sda1, sdb1, sdc1 and the first non-empty grep
                // output wins. Example: if only sdb1 exists, the first grep is empty, the second
                // is not, foundDrive ends as DRIVE_B and the sdc1 probe is skipped. foundDrive is
                // assigned before each probe's result is known, so with no drive it ends as
                // DRIVE_C until the else branch clears it.
                response = ShellHelper.Bash("sudo fdisk -l | grep /dev/sda1");
                foundDrive = DRIVE_A;
                if (string.IsNullOrEmpty(response))
                {
                    response = ShellHelper.Bash("sudo fdisk -l | grep /dev/sdb1");
                    foundDrive = DRIVE_B;
                }
                if (string.IsNullOrEmpty(response))
                {
                    response = ShellHelper.Bash("sudo fdisk -l | grep /dev/sdc1");
                    foundDrive = DRIVE_C;
                }
                if (!string.IsNullOrEmpty(response))
                {
                    // The mount point is created only when the /media listing does not contain
                    // "usbDrive" as a substring.
                    response = ShellHelper.Bash("ls /media/");
                    if (!response.Contains(USB_FOLDER))
                    {
                        ShellHelper.Bash("sudo mkdir /media/usbDrive/");
                    }

                    response = ShellHelper.Bash($"sudo mount {foundDrive} {MEDIA_FOLDER}{USB_FOLDER}/");
                    Output("mount response: " + response);

                    // Whether mounting worked is judged by finding the device in the mount table,
                    // not by the mount command's own output.
                    response = ShellHelper.Bash("mount | grep " + foundDrive);
                    if (string.IsNullOrEmpty(response))
                    {
                        gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                        gdvm.SetDialog("USB DRIVE NOT FOUND" + System.Environment.NewLine +
                            "Insert another drive or try again", MessageIcon.Warning);
                        this.ShowDialog(gdvm, 3000);
                    }
                    else
                    {
                        // The proposed name takes the form <machineId>_MMddyyyy-HHmm.DEX, month
                        // first with a 24-hour clock, and falls back to a fixed prefix when the id
                        // is empty.
                        dt = DateTime.Now;

                        if (!string.IsNullOrEmpty(machineId))
                        {
                            FileName = machineId;
                        }
                        else
                        {
                            FileName = "Venture";
                        }

                        FileName += "_" + dt.ToString("MMddyyyy-HHmm") + ".DEX";

                        // Show the OSK & Save DEX dialog
                        ToggleOSK();
                        SaveDexVisible = true;

                        // Waits 250 ms after showing the dialog before asking the view to focus
                        // the name box.
                        await Task.Delay(250);
                        FocusTextBox?.Invoke(this, EventArgs.Empty);
                    }
                }
                else
                {
                    gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                    gdvm.SetDialog("Please insert a USB flash drive!", MessageIcon.Warning);
                    this.ShowDialog(gdvm, 3000);
                    foundDrive = string.Empty;
                }
            }

            // Reached on every path, including success, failure and non-Linux, so the buttons come
            // back even while the save dialog is still open.
            ButtonsEnabled = true;
        }

        /// <summary>
        /// Handler for SaveToDriveCommand; SaveToFile re-enables the buttons when it ends.
        /// </summary>
        private void SaveDexFile()
        {
            ButtonsEnabled = false;
            SaveToFile();
        }

        private async void SaveToFile()
        {
            try
            {
                if (Program.IsRunningInLinux())
                {
                    // One-second pause before any checks or writing begin.
                    await Task.Delay(1000);

                    Output("Save To File Initiated");

                    // Evaluate user inputs
                    if (string.IsNullOrEmpty(DexData) || string.IsNullOrEmpty(FileName))
                    {
                        // An empty DEX or an empty file name counts as an error, and nothing is
                        // written.
                        gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                        gdvm.SetDialog("An error was encountered while trying to save DEX", MessageIcon.Error);
                        this.ShowDialog(gdvm, 3000);
                    }
                    else
                    {
                        SaveDexText1 = "Working . . .";
                        SaveDexText2 = "Please Wait";
                        await Task.Delay(250);

                        // Make sure the file has the .DEX file extension
                        if (!FileName.ToUpper().Contains(".DEX"))
                        {
                            // The check ignores case and matches anywhere, so "x.dex.bak" gets no
                            // extension added. The character filter runs after this step: "My
                            // File#1" becomes "My File#1.DEX" and then "My_File_1.DEX".
                            FileName += ".DEX";
                        }

                        // Keep only characters that are safe in a file name and a shell command
                        FileName = Regex.Replace(FileName, @"[^A-Za-z0-9._-]", "_");

                        // Setup our directory and file paths we will use later
                        filePath = ROOT_FOLDER + TEMP_FOLDER;
                        // CreateDirectory also creates any missing parent folders.
                        if(!Directory.Exists(filePath))
                        {
                            Directory.CreateDirectory(filePath);
                        }

                        // Write dex data to file
                        Output("Attempting file write to " + filePath + FileName);
                        // Written on a background task; an existing temp file with the same name
                        // is overwritten.
                        await Task.Factory.StartNew(() =>
                        {
                            File.WriteAllText(filePath + FileName, DexData);
                        });

                        await Task.Delay(250);

                        // Now copy over the file from its saved location to the USB drive
                        Output($"Copying file from {filePath}{FileName} to {MEDIA_FOLDER}{USB_FOLDER}/");
                        // The mount point was created and mounted with sudo, so the copy onto it
                        // also goes through sudo. cp and sync print nothing on success; any output
                        // (a full or read-only drive) ends in the error dialog of the catch.
                        response = ShellHelper.Bash($"sudo cp {filePath}{FileName} {MEDIA_FOLDER}{USB_FOLDER}/ 2>&1 && sudo sync 2>&1");
                        // Any text from cp or sync counts as failure and is thrown so the catch
                        // shows the error dialog.
                        if (!string.IsNullOrEmpty(response))
                        {
                            throw new IOException(response);
                        }

                        // Finish up and notify user of success
                        SaveDexVisible = false;
                        await Task.Delay(250);

                        // The success dialog appears only after the save dialog has been hidden
                        // for 250 ms.
                        gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                        gdvm.SetDialog("Operation was successful", MessageIcon.Info);
                        this.ShowDialog(gdvm, 3000);
                    }
                }
                else
                {
                    gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                    gdvm.SetDialog("Non Linux OS detected", MessageIcon.Error);
                    this.ShowDialog(gdvm, 3000);
                }
            }
            catch (Exception ex)
            {
                // The exception goes to the "UCB" NLog logger and to the console, and the user
                // sees the same error text as for empty input.
                logger.Error(ex, "An error was encountered while trying to save DEX");
                Output("Unable to export!");
                Output(ex.ToString());
                gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                gdvm.SetDialog("An error was encountered while trying to save DEX", MessageIcon.Error);
                this.ShowDialog(gdvm, 3000);
            }

            // Runs after success, failure or a non-Linux system. The drive stays mounted here; it
            // is released by the next PrepareDexFile, by CancelSave or by UnloadContent.
            ButtonsEnabled = true;
            SaveDexVisible = false;
            HideOSK();
        }

        /// <summary>
        /// Discards the proposed name and chosen device, then unmounts and deletes the mount point
        /// and temp folder through CleanUp.
        /// </summary>
        private void CancelSave()
        {
            ButtonsEnabled = false;
            SaveDexVisible = false;
            FileName = string.Empty;
            foundDrive = string.Empty;
            ButtonsEnabled = true;

            HideOSK();
            CleanUp();
        }

        /// <summary>
        /// ShowOSK itself toggles: it starts the keyboard when no matching process is running and
        /// kills it otherwise.
        /// </summary>
        private void ToggleOSK()
        {
            ShowOSK();
        }

        private async void ShowOSK()
        {
            // Empty pgrep output means no matching process; the trailing & backgrounds the
            // keyboard so the Bash call can return.
            var onResponse = ShellHelper.Bash("pgrep onboard");
            if (string.IsNullOrEmpty(onResponse))
            {
                if (Program.IsRunningInLinux())
                {
                    KeyboardVisible = true;
                    await Task.Factory.StartNew(() =>
                    {
                        ShellHelper.Bash("onboard &");
                    });
                }
            }
            else
            {
                HideOSK();
            }
        }

        private async void HideOSK()
        {
            if (Program.IsRunningInLinux())
            {
                // Kills every process whose full command line matches; KeyboardVisible is cleared
                // on every platform.
                await Task.Factory.StartNew(() =>
                {
                    return ShellHelper.Bash("pkill -9 -f onboard");
                });
            }
            KeyboardVisible = false;
        }

        /// <summary>
        /// LoadingVisible must be true before LoadDexData starts, because the spinner loop stops as
        /// soon as it reads false.
        /// </summary>
        private async void LoadDex()
        {
            ButtonsEnabled = false;
            this.ActivityDetected();

            if (ucbMonitorService.Available)
            {
                LoadingVisible = true;
                await LoadDexData();
            }
            else
            {
                gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                gdvm.SetDialog("UCB is not available at this time!", MessageIcon.Error);
                this.ShowDialog(gdvm, 3000);
                ButtonsEnabled = true;
            }
        }

        private async Task<bool> LoadDexData()
        {
            // The processing dialog is given 30000 ms but is closed as soon as GetDex returns.
            linesOfDex = null;

            processingVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();
            processingVM.SetDialog("Reading Dex From UCB" + System.Environment.NewLine + System.Environment.NewLine +
                "Please wait . . .", false, false
                );
            this.ShowDialog(processingVM, 30000);

            await Task.Factory.StartNew(() =>
            {
                // Splits on Environment.NewLine, which is "\n" on Linux, so a reply using "\r\n"
                // keeps a trailing '\r' on each line.
                linesOfDex = ucbMonitorService.GetDex().Split(System.Environment.NewLine);
            });
            this.CloseDialog();
            // Started without awaiting, so the spinner runs alongside the append loop and stops
            // once LoadingVisible is set to false below.
            ShowLoadingAnimation();

            // Lines are appended to whatever DexData already holds, so loading twice without
            // ClearDex concatenates both reads. With a 50 ms pause per line, a 200-line DEX takes
            // at least 10 seconds to reveal.
            foreach (string dexLine in linesOfDex)
            {
                DexData = DexData + dexLine + System.Environment.NewLine;
                ScrollDown?.Invoke(this, EventArgs.Empty);
                await Task.Delay(50);
            }

            LoadingVisible = false;
            ButtonsEnabled = true;
            return true;
        }

        /// <summary>
        /// Cycles twelve frames while the text cycles with a period of four. The counter check
        /// compares before incrementing, so the loop breaks on its 1002nd pass, after 1001 waits of
        /// 250 ms, which is roughly 250 seconds even if LoadingVisible never turns false.
        /// </summary>
        private async void ShowLoadingAnimation()
        {
            int max = 0;
            loadPos = 0;

            while (LoadingVisible == true)
            {
                switch (loadPos)
                {
                    case 0:
                        LoadingText = "Loading";
                        LoadingImage = pipImg00;
                        break;
                    case 1:
                        LoadingText = " . Loading . ";
                        LoadingImage = pipImg01;
                        break;
                    case 2:
                        LoadingText = " . . Loading . . ";
                        LoadingImage = pipImg02;
                        break;
                    case 3:
                        LoadingText = " . . . Loading . . . ";
                        LoadingImage = pipImg03;
                        break;
                    case 4:
                        LoadingText = "Loading";
                        LoadingImage = pipImg04;
                        break;
                    case 5:
                        LoadingText = " . Loading . ";
                        LoadingImage = pipImg05;
                        break;
                    case 6:
                        LoadingText = " . . Loading . . ";
                        LoadingImage = pipImg06;
                        break;
                    case 7:
                        LoadingText = " . . . Loading . . . ";
                        LoadingImage = pipImg07;
                        break;
                    case 8:
                        LoadingText = "Loading";
                        LoadingImage = pipImg08;
                        break;
                    case 9:
                        LoadingText = " . Loading . ";
                        LoadingImage = pipImg09;
                        break;
                    case 10:
                        LoadingText = " . . Loading . . ";
                        LoadingImage = pipImg10;
                        break;
                    case 11:
                        LoadingText = " . . . Loading . . . ";
                        LoadingImage = pipImg11;
                        break;
                }

                // Wraps from frame 11 back to 0.
                if (loadPos < 11)
                {
                    loadPos++;
                }
                else
                {
                    loadPos = 0;
                }

                if (max++ > 1000)
                {
                    break;
                }

                await Task.Delay(250);
            }
        }

        /// <summary>
        /// Only empties the displayed text; nothing is unmounted or deleted.
        /// </summary>
        private void ClearDex()
        {
            ButtonsEnabled = false;
            DexData = string.Empty;
            ButtonsEnabled = true;
        }

        /// <summary>
        /// Leaves this screen for the UCB hub view model fetched from the container.
        /// </summary>
        private void Cancel()
        {
            this.ChangeView(App.Current.IoC.GetService<UCBHubViewModel>());
        }

        /// <summary>
        /// Each partition is checked and unmounted on its own if fdisk lists it, whichever one was
        /// actually mounted.
        /// </summary>
        private void CleanUp()
        {
            if (!string.IsNullOrEmpty(ShellHelper.Bash("sudo fdisk -l | grep /dev/sda1")))
            {
                ShellHelper.Bash("sudo umount /dev/sda1");
            }
            if (!string.IsNullOrEmpty(ShellHelper.Bash("sudo fdisk -l | grep /dev/sdb1")))
            {
                ShellHelper.Bash("sudo umount /dev/sdb1");
            }
            if (!string.IsNullOrEmpty(ShellHelper.Bash("sudo fdisk -l | grep /dev/sdc1")))
            {
                ShellHelper.Bash("sudo umount /dev/sdc1");
            }
            // Unmounting has to happen first. rmdir removes only an empty mount point, so a drive
            // still mounted here keeps its files.
            if (Directory.Exists(MEDIA_FOLDER + "usbDrive/"))
            {
                ShellHelper.Bash("sudo rmdir /media/usbDrive/");
            }
            // Removing the temp folder also deletes every DEX copy written there.
            if (Directory.Exists(ROOT_FOLDER + TEMP_FOLDER))
            {
                ShellHelper.Bash("rm -r /home/kioskuser/Venture/temp/");
            }
        }

        /// <summary>
        /// Writes to the console only, not to the NLog logger.
        /// </summary>
        private void Output(string text)
        {
            Console.WriteLine(text);
        }
    }
}
