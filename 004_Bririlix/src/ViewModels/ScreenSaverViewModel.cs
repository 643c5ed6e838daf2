/*
 * Runs the idle-screen promotion rotation. LoadContent reads screensaver images and in-date
 * carousel videos from the database, then two one-shot timers take turns. The short delay timer
 * and the display timer each end in a free-memory check. That check either returns to the main
 * menu or asks the UI thread to show the next item. Images are laid out through bound properties;
 * videos are written to temp files and, on Linux, played in a separate window. After the last ad a
 * default text slide is shown before the index wraps, and IndexPromo, Stop and price changes
 * interrupt the cycle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bririlix.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using Bririlix.Views;
using DeviceService;
using Bririlix.Extensions;

using Timer = System.Timers.Timer;
using Bririlix.Services;
using UCBMonitorService;

namespace Bririlix.ViewModels
{
    public partial class ScreenSaverViewModel : ObservableObject, iViewModel
    {
        /// <summary>
        /// Generated bindable properties follow. AdImage is the placed image and FullAdImage the
        /// full-screen one; DisplayImage decides which of the two visibility flags is true.
        /// </summary>
        [ObservableProperty]
        private Bitmap adImage;
        [ObservableProperty]
        private Bitmap fullAdImage;
        [ObservableProperty]
        private int adImageWidth;
        [ObservableProperty]
        private int adImageHeight;
        [ObservableProperty]
        private Thickness adImageMargin;
        [ObservableProperty]
        private bool adImageVisible;
        [ObservableProperty]
        private bool fullAdImageVisible;
        /// <summary>
        /// SlideText1 to SlideText3, with their font sizes, visibility and foreground, describe the
        /// default text slide that CreatePromoDisplay fills in when no ad is due.
        /// </summary>
        [ObservableProperty]
        private string slideText1;
        [ObservableProperty]
        private string slideText2;
        [ObservableProperty]
        private bool slideTextVisible;
        [ObservableProperty]
        private bool slideText2Visible;
        [ObservableProperty]
        private string slideText3;
        [ObservableProperty]
        private double slideText1FontSize;
        [ObservableProperty]
        private double slideText2FontSize;
        [ObservableProperty]
        private IBrush slideTextForeground;
        /// <summary>
        /// AdTitle, AdDescription and AdRuntime are filled from a screensaver ad and cleared again
        /// by DisplayImage whenever an image is shown without ad text.
        /// </summary>
        [ObservableProperty]
        private string adTitle;
        [ObservableProperty]
        private string adDescription;
        [ObservableProperty]
        private string adRuntime;
        [ObservableProperty]
        private SolidColorBrush bannerBackground;
        [ObservableProperty]
        private SolidColorBrush bannerForeground;
        /// <summary>
        /// PromoDisplayed raises only one of the three banner flags per video, in turn;
        /// PlayTimeEnded lowers all of them.
        /// </summary>
        [ObservableProperty]
        private bool banner0Visible;
        [ObservableProperty]
        private bool banner1Visible;
        [ObservableProperty]
        private bool banner2Visible;
        [ObservableProperty]
        private string bannerText;
        [ObservableProperty]
        private bool bannerOpacityEnabled;
        [ObservableProperty]
        private bool textOpacityEnabled;
        [ObservableProperty]
        private double bannerOpacity;
        [ObservableProperty]
        private double textOpacity;
        /// <summary>
        /// Both timers are one-shot (AutoReset false), so the rotation continues only because each
        /// display restarts playerTimer and each manual step restarts delayTimer.
        /// </summary>
        private Timer delayTimer;
        private Timer playerTimer;
        public ICommand StopCommand { get; private set; }
        private Random random = new Random();

        private Advertisement currentPromo;
        private List<Advertisement> ads;

        private Rect rootWindowBounds;

        /// <summary>
        /// Ranges from 0 to ads.Count; the value ads.Count means the default slide is shown before
        /// the index wraps to 0.
        /// </summary>
        private int currentPromoIndex;
        private int currentBannerIndex;
        private int nextIndex;
        private int currentMem;
        /// <summary>
        /// A tenth of the window height in whole pixels; the inset image height is nine halves of
        /// it.
        /// </summary>
        private int adjustedHeight;
        private int positionX;
        private int positionY;
        /// <summary>
        /// Alternates between 0 and 1, so the two default slide wordings take turns.
        /// </summary>
        private int slideTextIndex;

        /// <summary>
        /// Set by PromoDisplayed to the value of runPromos; IndexPromo ignores requests while it is
        /// false.
        /// </summary>
        private bool promoLoaded;
        private bool showADASlide;

        private const int MAX_DISPLAY_TIME = 5;
        private const int MAX_BANNER_COUNT = 3;
        private const double DISPLAY_RATIO = 1.77778;

        /// <summary>
        /// The slide bitmaps are loaded from the Images folder beside the executing assembly when
        /// the view model is constructed, and are reused for every slide.
        /// </summary>
        private Bitmap Blank = new Bitmap(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/Blank.png");
        private Bitmap DefaultADASlide = new Bitmap(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/Slides/DefaultSlide_ADA.png");
        private Bitmap DefaultStandardSlide = new Bitmap(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/Slides/DefaultSlide_Standard.png");
        private string filePath;

        private bool runPromos;
        /// <summary>
        /// Flipped on each default slide, so the slide shown for other ad types alternates between
        /// the full-screen and inset layouts.
        /// </summary>
        private bool logoFullscreen = true;
        private static readonly Logger logger = LogManager.GetLogger("VENTURE");
        private iLanguageService languageService;
        private iDeviceService deviceService;
        private iUCBMonitorService UCBMonitorService;

        /// <summary>
        /// Wires the price-change event to Stop and creates both timers without starting them;
        /// nothing is displayed until LoadContent sets runPromos.
        /// </summary>
        public ScreenSaverViewModel(iLanguageService lngSvc, iDeviceService devSvc, iUCBMonitorService ucb)
        {
            this.languageService = lngSvc;
            this.deviceService = devSvc;
            this.UCBMonitorService = ucb;
            this.UCBMonitorService.UCBPricesChanged += UCBMonitorService_UCBPricesChanged;
            this.StopCommand = new RelayCommand(this.Stop);

            // Gives a 100 ms pause before the next display is chosen.
            this.delayTimer = new Timer();
            this.delayTimer.Interval = 100;
            this.delayTimer.AutoReset = false;
            this.delayTimer.Elapsed += DelayTimer_Elapsed; ;

            // 5000 ms is the image display time; PlayVideo replaces the interval with the video
            // length, and DisplayImage sets it back.
            this.playerTimer = new Timer();
            this.playerTimer.Interval = 5000;
            this.playerTimer.AutoReset = false;
            this.playerTimer.Elapsed += PlayerTimer_Elapsed;

            this.runPromos = false;
        }

        /// <summary>
        /// Any price change leaves the rotation and returns to the main menu through Stop.
        /// </summary>
        private void UCBMonitorService_UCBPricesChanged(object sender, EventArgs e)
        {
            this.Stop();
        }

        /// <summary>
        /// Order matters: runPromos must be true before the first display, otherwise
        /// CreatePromoDisplay takes its stop branch.
        /// </summary>
        public void LoadContent()
        {
            this.runPromos = true;

            this.LoadPromos();

            this.delayTimer.Start();
        }

        /// <summary>
        /// Stops the timers, deletes cached video files and empties the list. A display still
        /// queued on the UI thread then finds runPromos false and shows nothing.
        /// </summary>
        public void UnloadContent()
        {
            this.ResetPromos();
            this.ClearVideoFiles();

            this.promoLoaded = false;
            this.runPromos = false;

            this.ads.Clear();
        }

        private void RebootCheck()
        {
        }

        /// <summary>
        /// Include loads each ad's DataFile with it, so the bytes stay usable after the context is
        /// disposed. Screensaver ads need the ScreenSaver flag but ignore dates. Carousel videos
        /// need no flag but must fall inside their UTC window, where a null start or end leaves
        /// that side open. For example, a video with StartDate yesterday and EndDate null is kept,
        /// while one whose EndDate was an hour ago is dropped.
        /// </summary>
        private void LoadPromos()
        {
            using (EFDBContext context = new EFDBContext())
            {
                this.ads =
                    context
                    .Advertisements
                    .Include("DataFile")
                    .Where(p =>
                           (p.AdvertisementType == AdvertisementTypes.Screensaver && p.ScreenSaver == true) ||
                           ((p.AdvertisementType == AdvertisementTypes.CarouselVideo) && ((p.StartDate == null || p.StartDate < DateTime.UtcNow) && (p.EndDate == null || p.EndDate > DateTime.UtcNow))))
                    .ToList();
            }
        }
        
        /// <summary>
        /// An index equal to ads.Count, or an empty list, yields the default slide instead of an
        /// ad. With three ads the order is ad 0, 1, 2, slide, then ad 0 again.
        /// </summary>
        private void GetNextDisplay()
        {
            if (this.ads.Any())
            {
                if (this.currentPromoIndex < this.ads.Count())
                {
                    this.currentPromo = this.ads.ElementAtOrDefault(this.currentPromoIndex);
                    this.CreatePromoDisplay(this.currentPromo);
                }
                else
                {
                    this.CreatePromoDisplay(null, true);
                }
            }
            else
            {
                this.CreatePromoDisplay(null, true);
            }
        }

        /// <summary>
        /// Handles manual paging. It stops the current item, picks the target, and lets delayTimer
        /// show it after 100 ms. A direction containing LEFT in any case moves back, any other
        /// non-empty text moves forward, and null or empty jumps to the first ad.
        /// </summary>
        public void IndexPromo(string direction)
        {
            if (this.promoLoaded == true)
            {
                this.PlayTimeEnded(true);

                if(this.ads?.Count > 0)
                {
                    if (!string.IsNullOrEmpty(direction))
                {
                    if (direction.ToUpper().Contains("LEFT"))
                    {
                        // Moving left from the first ad wraps to the last one; from the slide
                        // position (index equal to Count) the else branch also lands on the last
                        // ad.
                        if (this.currentPromoIndex == 0)
                        {
                            this.nextIndex = this.ads.Count - 1;
                        }
                        else
                        {
                            this.nextIndex = this.currentPromoIndex > 0 ? this.currentPromoIndex - 1 : 0;
                        }
                    }
                    else
                    {
                        // Moving forward from the last ad gives ads.Count, the slide position, and
                        // from the slide position it wraps to 0. With two ads: 0 goes to 1, 1 goes
                        // to 2 (the slide), and 2 goes to 0.
                        this.nextIndex = this.currentPromoIndex >= this.ads.Count() ? 0 : this.currentPromoIndex + 1;
                    }

                    this.GetNextPromoIndex(this.nextIndex);
                }
                else
                {
                    this.GetNextPromoIndex(0);
                }

                this.delayTimer.Start();
                }
                else
                {
                    // With no ads the slide is shown at once, without waiting for the delay timer.
                    this.CreatePromoDisplay(null, true);
                }
            }
        }
        
        /// <summary>
        /// An explicit value is stored unchanged. Otherwise the index steps up until it reaches
        /// ads.Count and then wraps to 0, giving the slide one turn per cycle.
        /// </summary>
        private void GetNextPromoIndex(int? overrideValue = null)
        {
            if (overrideValue != null)
            {
                this.currentPromoIndex = (int)overrideValue;
                return;
            }

            if (this.currentPromoIndex < this.ads.Count())
                this.currentPromoIndex += 1;
            else
                this.currentPromoIndex = 0;
        }

        /// <summary>
        /// PlayTimeEnded(false) still runs its memory check and may queue the next display; only
        /// the index is reset here.
        /// </summary>
        private void ResetPromos()
        {
            this.PlayTimeEnded(false);
            this.currentPromoIndex = 0;
        }

        /// <summary>
        /// Runs on the UI thread. displaySlide shows the default text slide and ignores
        /// currentPromo; otherwise currentPromo must be non-null, and its type picks image, video
        /// or default logo.
        /// </summary>
        private void CreatePromoDisplay(Advertisement currentPromo, bool displaySlide = false)
        {
            if (this.runPromos)
            {
                if (displaySlide)
                {
                    // Keeps the index within 0..1; the increment below can push it to 2, which
                    // this resets next time.
                    if (slideTextIndex > 1)
                        slideTextIndex = 0;

                    switch (slideTextIndex)
                    {
                        case 0:
                            SlideText1 = "Select Your Snack!";
                            SlideText2 = "Or Two.. Or Three..";
                            SlideText3 = "TOUCH SCREEN TO BEGIN" + Environment.NewLine + "OR TO CHECK PRICE";
                            SlideText1FontSize = 70;
                            SlideText2FontSize = 59;
                            SlideText2Visible = true;
                            break;
                        case 1:
                            SlideText1 = "Pay and Go!";
                            SlideText2 = string.Empty;
                            SlideText3 = "TOUCH SCREEN TO BEGIN" + Environment.NewLine + "OR TO CHECK PRICE";
                            SlideText1FontSize = 100;
                            SlideText2FontSize = 59;
                            SlideText2Visible = false;
                            break;
                    }

                    // The ADA slide is drawn with black text and the standard slide with white
                    // text.
                    if (showADASlide)
                    {
                        DisplayImage(DefaultADASlide, true, false, true);
                        SlideTextForeground = App.Black;
                    }
                    else
                    {
                        DisplayImage(DefaultStandardSlide, true, false, true);
                        SlideTextForeground = App.White;
                    }
                    slideTextIndex += 1;

                    // Toggled here as well, so the default-logo branch below keeps alternating
                    // across both paths.
                    logoFullscreen = !logoFullscreen;
                }
                else
                {
                    if (currentPromo.AdvertisementType == AdvertisementTypes.Screensaver)
                    {
                        // Title and description are shown in upper case. If both are empty, both
                        // are set empty so the image below is shown with noText.
                        if (string.IsNullOrEmpty(currentPromo.Title) && string.IsNullOrEmpty(currentPromo.Description))
                        {
                            this.AdTitle = string.Empty;
                            this.AdDescription = string.Empty;
                        }
                        else
                        {
                            this.AdTitle = currentPromo.Title?.ToUpper();
                            this.AdDescription = currentPromo.Description?.ToUpper();
                        }

                        // Examples of the runtime text: start only gives "Offer Valid Starting"
                        // plus the short date; start and end append " thru " and the end date; end
                        // only gives "Offer Valid Through" plus the date; no dates give an empty
                        // string.
                        if (currentPromo.StartDate != null)
                        {
                            this.AdRuntime = string.Format("Offer Valid Starting {0}", currentPromo.StartDate.Value.ToShortDateString());

                            if (currentPromo.EndDate != null)
                            {
                                this.AdRuntime += " thru " + currentPromo.EndDate.Value.ToShortDateString();
                            }
                        }
                        else if (currentPromo.EndDate != null)
                        {
                            this.AdRuntime = string.Format("Offer Valid Through {0}", currentPromo.EndDate.Value.ToShortDateString());
                        }
                        else
                        {
                            this.AdRuntime = string.Empty;
                        }

                        // The ad's stored bytes are decoded into a bitmap; noText is true only
                        // when AdTitle and AdDescription both came out empty.
                        using (var ms = new MemoryStream(currentPromo.DataFile.Data))
                        {
                            if (string.IsNullOrEmpty(this.AdTitle) && string.IsNullOrEmpty(this.AdDescription))
                            {
                                DisplayImage(new Bitmap(ms), currentPromo.FullScreen, true);
                            }
                            else
                            {
                                DisplayImage(new Bitmap(ms), currentPromo.FullScreen, false);
                            }
                        }
                    }
                    else if (currentPromo.AdvertisementType == AdvertisementTypes.CarouselVideo)
                    {
                        // Each video is cached in the temp folder under a name built from the ad
                        // Id, so a later turn reuses the file instead of writing it again;
                        // ClearVideoFiles removes these files on unload.
                        this.filePath = $"{Path.GetTempPath()}advertisement{currentPromo.Id}.mp4";
                        if (!File.Exists(filePath))
                        {
                            ByteArrayToFile(filePath, currentPromo.DataFile.Data);
                        }
                        // PlayVideo is async void, so this returns at once; PlayVideo waits a
                        // second and then starts the display timer itself.
                        PlayVideo(filePath);
                    }
                    else
                    {
                        // Ad types other than these two show the default slide with noText,
                        // alternating between the full-screen and inset layouts.
                        if (showADASlide)
                        {
                            DisplayImage(DefaultADASlide, logoFullscreen, true, true);
                        }
                        else
                        {
                            DisplayImage(DefaultStandardSlide, logoFullscreen, true, true);
                        }
                        logoFullscreen = !logoFullscreen;
                    }
                }
            }
            else
            {
                // When runPromos is false, as after UnloadContent, nothing is shown; both timers
                // stop and the video window is hidden.
                this.runPromos = false;
                this.PlayTimeEnded(true);
            }
        }

        /// <summary>
        /// Lays out one image and clears the ad text unless this is a plain ad with text. It then
        /// starts the 5 second display timer and reports the display. Full-screen uses a fixed 800
        /// by 1280 area. The inset image is half the window width and 4.5 tenths of its height,
        /// placed at a random offset.
        /// </summary>
        private void DisplayImage(Bitmap img, bool fullscreen = false, bool noText = false, bool slideText = false)
        {
            this.rootWindowBounds = Program.CurrentControl.Bounds;

            // The cast applies to Height before the integer division, so a 1280 pixel window gives
            // 128.
            this.adjustedHeight = (int)rootWindowBounds.Height / 10;

            // A promo shown with its text keeps the title, description and runtime that
            // CreatePromoDisplay set; every other display clears them.
            if (noText || slideText)
            {
                this.AdTitle = string.Empty;
                this.AdDescription = string.Empty;
                this.AdRuntime = string.Empty;
            }

            // In full-screen, both noText and slideText show FullAdImage, and the slide also shows
            // its text. A promo with text shows the same bitmap through AdImage instead.
            if (fullscreen)
            {
                this.AdImageWidth = 800;
                this.AdImageHeight = 1280;
                this.AdImageMargin = new Thickness(0, 0, 0, 0);

                this.FullAdImage = img;
                if(noText)
                {
                    this.FullAdImageVisible = true;
                    this.AdImageVisible = false;
                    SlideTextVisible = false;
                }
                else if(slideText)
                {
                    this.FullAdImageVisible = true;
                    this.AdImageVisible = false;
                    SlideTextVisible = true;
                }
                else
                {
                    this.AdImage = img;
                    this.FullAdImageVisible = false;
                    this.AdImageVisible = true;
                    SlideTextVisible = false;
                }
            }
            else
            {
                // With an 800 by 1280 window the width is 400 and the height is 128 * 9 / 2 = 576.
                // Random.Next excludes its upper bound, so X falls in -200..199 and Y in -150..425
                // pixels of top-left margin.
                this.AdImageWidth = (int)rootWindowBounds.Width / 2;
                this.AdImageHeight = adjustedHeight * 9 / 2;

                positionX = this.random.Next(-200, this.AdImageWidth - 200);
                positionY = this.random.Next(-150, this.AdImageHeight - 150);
                this.AdImageMargin = new Thickness(positionX, positionY, 0, 0);
                this.AdImage = img;
                this.FullAdImageVisible = false;
                this.AdImageVisible = true;
                SlideTextVisible = false;
            }

            // Restores the text opacity that PlayTimeEnded zeroed, and resets the interval to 5000
            // ms in case a video had lengthened it.
            this.TextOpacityEnabled = true;
            this.TextOpacity = 1;
            this.playerTimer.Interval = 5000;
            this.playerTimer.Start();
            this.PromoDisplayed();
        }

        /// <summary>
        /// Waits one second, then on Linux measures the video and shows it in the shared
        /// VideoViewer window. On other platforms no viewer is shown, but the display timer still
        /// runs for the default 15 seconds.
        /// </summary>
        private async void PlayVideo(string videoPath)
        {
            await Task.Delay(1000);
            try
            {
                int playTimeInMilliseconds = 15000;

                var rootWindowBounds = Program.WindowMain.Bounds;

                if (Program.IsRunningInLinux())
                {
                    Console.WriteLine($"Playing Ad Video: {videoPath}");
                    // Wraps the path in single quotes and turns each embedded quote into '\'' so
                    // the shell treats the path as one word.
                    var quotedPath = "'" + videoPath.Replace("'", "'\\''") + "'";
                    // Pipes ffmpeg's stderr through grep, cut and sed to keep only the Duration
                    // value, in the form hours:minutes:seconds with a fraction.
                    var output = ShellHelper.Bash($"ffmpeg -i {quotedPath} 2>&1 | grep Duration | cut -d ' ' -f 4 | sed s/,//");
                    var splitParts = output.Split(':');
                    if (splitParts.Length > 2)
                    {
                        try
                        {
                            // Fractional seconds are rounded up by adding one and truncating:
                            // "00:00:15.04" becomes 0 h, 0 min, 16 s, or 16000 ms. A result under
                            // 1 ms, or a parse failure, falls back to 30000 ms. Output with fewer
                            // than three parts keeps 15000 ms.
                            var seconds = double.Parse(splitParts[2]);
                            TimeSpan ts = new TimeSpan(Int32.Parse(splitParts[0]), Int32.Parse(splitParts[1]), (int)(seconds + 1));
                            playTimeInMilliseconds = (int)ts.TotalMilliseconds;

                            if (playTimeInMilliseconds < 1)
                            {
                                playTimeInMilliseconds = 30000;
                            }

                            Console.WriteLine($"Play Time = {playTimeInMilliseconds}ms");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Unable to get video play length - {ex.Message}");
                            logger.Error(ex, "Unable to get video play length, defaulting to 30 seconds");
                            playTimeInMilliseconds = 30000;
                        }
                    }                                                       

                    // The viewer window is created once and kept on Program for reuse. Its height
                    // is set to 1150 before each showing, while HideVideoPlayer resets it to 1280.
                    if (Program.VideoViewer == null)
                    {
                        Program.VideoViewer = new VideoViewer();
                    }

                    Program.VideoViewer.Background = Brushes.Transparent;
                    Program.VideoViewer.WindowStartupLocation = WindowStartupLocation.Manual;
                    Program.VideoViewer.WindowState = WindowState.Normal;
                    Program.VideoViewer.VerticalAlignment = VerticalAlignment.Top;
                    Program.VideoViewer.HorizontalAlignment = HorizontalAlignment.Center;
                    Program.VideoViewer.SystemDecorations = SystemDecorations.None;
                    Program.VideoViewer.ShowInTaskbar = false;
                    Program.VideoViewer.Width = 800;
                    Program.VideoViewer.Height = 1150;
                    Program.VideoViewer.LoadMedia(videoPath);
                    ShowVideoPlayer();
                }

                // The display timer now lasts as long as the video, and PromoDisplayed(true)
                // raises the next banner.
                this.playerTimer.Interval = playTimeInMilliseconds;
                this.playerTimer.Start();

                this.PromoDisplayed(true);

                Console.WriteLine($"Video at {videoPath} started . . .");
            }

            catch (Exception ex)
            {
                logger.Error(ex, "An exception was thrown while attempting to play a video");
            }
        }

        /// <summary>
        /// Pins the viewer to the top-left pixel and above other windows before playing.
        /// </summary>
        private void ShowVideoPlayer()
        {
            Program.VideoViewer.Position = new PixelPoint(0, 0);
            Program.VideoViewer.Topmost = true;
            Program.VideoViewer.ZIndex = 2;
            Program.VideoViewer.Show();
            Program.VideoViewer.Play();
        }

        /// <summary>
        /// Reverses ShowVideoPlayer; PlayTimeEnded calls it through the UI dispatcher.
        /// </summary>
        private void HideVideoPlayer()
        {
            Program.VideoViewer.Stop();
            Program.VideoViewer.Width = 800;
            Program.VideoViewer.Height = 1280;
            Program.VideoViewer.Topmost = false;
            Program.VideoViewer.ZIndex = 0;
            Program.VideoViewer.Hide();
        }

        /// <summary>
        /// Sets the banner prompt, then after 100 ms raises one of the three banners for videos, in
        /// turn: 0, 1, 2, then back to 0. Finally it marks the display as loaded if promos are
        /// still running, which enables IndexPromo.
        /// </summary>
        private async void PromoDisplayed(bool IsVideo = false)
        {
            if (IsVideo)
            {
                this.BannerText = "Press Here To Begin";
            }
            else
            {
                this.BannerText = "Touch Screen To Begin";
            }

            await Task.Delay(100);

            if (this.currentBannerIndex >= MAX_BANNER_COUNT)
                this.currentBannerIndex = 0;

            if (IsVideo)
            {
                this.BannerOpacityEnabled = true;
                this.BannerOpacity = 1.0;

                // Post-increment means the switch sees the old value, so the reset above keeps the
                // cases within 0..2.
                switch (this.currentBannerIndex++)
                {
                    case 0:
                        this.Banner0Visible = true;
                        break;
                    case 1:
                        this.Banner1Visible = true;
                        break;
                    case 2:
                        this.Banner2Visible = true;
                        break;
                }
            }

            this.promoLoaded = (this.runPromos);
        }

        private void PlayerTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The index is advanced first, on the timer thread; PlayTimeEnded then hands the next
            // display to the UI thread.
            this.GetNextPromoIndex();
            this.PlayTimeEnded();
        }

        /// <summary>
        /// Runs on a timer thread. Below the memory threshold it leaves for the main menu and
        /// clears caches. Otherwise, or when the free-memory text does not parse as an integer, the
        /// next display is dispatched to the UI thread.
        /// </summary>
        private void DelayTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            var memCheck = this.deviceService.GetFreeMemory(true);
            // TryParse writes into currentMem directly and leaves 0 there when parsing fails.
            if (int.TryParse(memCheck, out this.currentMem))
            {
                logger.Info($"Current Memory: {this.currentMem}");
                if (this.currentMem < 1000)
                {
                    this.GoHome();
                    this.ClearMem();
                }
                else
                {
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        this.GetNextDisplay();
                    });
                }
            }
            else
            {
                logger.Warn($"Memory Check Fail!");
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    this.GetNextDisplay();
                });
            }
        }

        /// <summary>
        /// Linux only: waits three seconds after leaving, then on a background task flushes file
        /// buffers with sync. It then writes 3 to drop_caches, which asks the kernel to free the
        /// page cache, dentries and inodes.
        /// </summary>
        private async void ClearMem()
        {
            if (Program.IsRunningInLinux())
            {
                await Task.Delay(3000);
                await Task.Factory.StartNew(() =>
                {
                    ShellHelper.Bash("sudo sync");
                    ShellHelper.Bash("sudo sh -c 'echo 3 > /proc/sys/vm/drop_caches'");
                });
            }
        }
        /// <summary>
        /// Ends the current item. It stops both timers, hides any video on the UI thread, fades
        /// banner and text out, and hides all banners. With stop false it repeats
        /// DelayTimer_Elapsed's memory check and shows the next item; with stop true it leaves the
        /// screen idle.
        /// </summary>
        private async void PlayTimeEnded(bool stop = false)
        {
            // Stopped before the await below, so a timer that IndexPromo starts meanwhile keeps
            // running.
            this.playerTimer.Stop();
            this.delayTimer.Stop();

            if(Program.VideoViewer != null)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    this.HideVideoPlayer();
                });
            }

            this.BannerOpacityEnabled = false;
            this.TextOpacityEnabled = false;

            this.BannerOpacity = 0.0;
            this.TextOpacity = 0.0;

            this.Banner0Visible = this.Banner1Visible = this.Banner2Visible = false;

            if(!stop)
            {
                var memCheck = this.deviceService.GetFreeMemory(true);
                if (int.TryParse(memCheck, out this.currentMem))
                {
                    logger.Info($"Current Memory: {this.currentMem}");
                    if (this.currentMem < 1000)
                    {
                        GoHome();
                        ClearMem();
                    }
                    else
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            this.GetNextDisplay();
                        });
                    }
                }
                else
                {
                    logger.Warn($"Memory Check Fail!");
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        this.GetNextDisplay();
                    });
                }
            }
        }

        /// <summary>
        /// StopCommand and the price-change handler both end here.
        /// </summary>
        public void Stop()
        {
            this.GoHome();
        }

        /// <summary>
        /// Stops the rotation without advancing, then hands the MainMenuViewModel from
        /// App.Current.IoC to ChangeView.
        /// </summary>
        public void GoHome()
        {
            this.PlayTimeEnded(true);
            this.ChangeView(App.Current.IoC.GetService<MainMenuViewModel>());
        }

        /// <summary>
        /// FileMode.Create truncates an existing file. Failures are logged rather than thrown, so
        /// PlayVideo still receives the path.
        /// </summary>
        private void ByteArrayToFile(string filename, byte[] videoBytes)
        {
            try
            {
                using (var fileStream = new FileStream(filename, FileMode.Create))
                {
                    fileStream.Write(videoBytes, 0, videoBytes.Length);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception was thrown while attempting to convert a file from a byte array");
            }
        }

        /// <summary>
        /// On Linux, a shell rm removes every .mp4 in /tmp, but only when the temp folder holds at
        /// least one. Elsewhere each .mp4 in the temp folder is deleted, and the first failure ends
        /// the loop and is logged.
        /// </summary>
        private void ClearVideoFiles()
        {
            if (Program.IsRunningInLinux())
            {
                if (Directory.GetFiles(Path.GetTempPath(), "*.mp4").Any())
                {
                    ShellHelper.Bash("rm /tmp/*.mp4");
                }
            }
            else
            {
                try
                {
                    var files = Directory.GetFiles(Path.GetTempPath(), "*.mp4").Where(item => item.EndsWith(".mp4"));
                    foreach (var file in files)
                    {
                        File.Delete(file);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "An exception was thrown while atttempting to remove video files");
                }
            }
        }
    }
}
