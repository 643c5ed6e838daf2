/*
 * Keeps a fixed catalogue of event videos, each tagged with an animation kind and a language, and
 * plays a randomly chosen matching clip when an event is raised. SelectVideo is the entry point:
 * it refuses to start while VideoPlaying is true, filters the catalogue, picks one entry at random
 * and passes its path to ShowVideo. On Linux, ShowVideo clears the main window's topmost flag and
 * reuses one full-screen VideoViewer window stored on Program to load and play the clip; on other
 * systems it shows a general dialog instead. Within this class, only SetVideoPlayback sets
 * VideoPlaying back to false, so some caller must reset it or every later event is ignored.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Bririlix.Configuration;
using Bririlix.Extensions;
using NLog;
using Avalonia.Media;
using Bririlix.Views;
using Avalonia.Layout;
using Avalonia;
using Avalonia.Controls;

namespace Bririlix.ViewModels;

public partial class EventMessageViewModel : ObservableObject, iViewModel
{
    /// <summary>
    /// Shared by all instances; receives the warning from selection and any exception from
    /// playback.
    /// </summary>
    private static readonly Logger logger = LogManager.GetLogger("VENTURE");

    /// <summary>
    /// The toolkit generates a public VideoPlaying property with change notification from this
    /// field; SelectVideo uses it as a busy flag.
    /// </summary>
    [ObservableProperty]
    private bool videoPlaying;

    /// <summary>
    /// Full catalogue, built once in the constructor and only read afterwards.
    /// </summary>
    private List<EventAnimation> VideoMessages;
    /// <summary>
    /// Entries matching the most recent SelectVideo request; replaced by a new list on each call.
    /// </summary>
    private List<EventAnimation> VideoGroup;
    private EventAnimation SelectedVideo;

    /// <summary>
    /// A single instance created once, so successive picks come from one random sequence rather
    /// than from fresh seeds.
    /// </summary>
    private Random MessageRandomizer;

    /// <summary>
    /// Both view models are fetched from the service container inside ShowVideo each time it runs,
    /// not here.
    /// </summary>
    private MainWindowViewModel MainWindowVM;
    private GeneralDialogViewModel GeneralDialogVM;

    public EventMessageViewModel()
    {
        // Each language gets thirteen entries: eight CHECK, four BURST and one CANCEL. Every path
        // appends "/Videos/<name>.mp4" to the folder of the executing assembly, so the files must
        // be deployed beside the binary.
        this.VideoMessages = new List<EventAnimation>
        {
            // English
            new EventAnimation(AnimationType.CHECK, LanguageType.ENGLISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionEng00.mp4"),
            new EventAnimation(AnimationType.CHECK, LanguageType.ENGLISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionEng01.mp4"),
            new EventAnimation(AnimationType.CHECK, LanguageType.ENGLISH,  Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionEng02.mp4"),
            new EventAnimation(AnimationType.CHECK, LanguageType.ENGLISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionEng03.mp4"),
            new EventAnimation(AnimationType.CHECK, LanguageType.ENGLISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionEng04.mp4"),
            new EventAnimation(AnimationType.CHECK, LanguageType.ENGLISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionEng05.mp4"),
            new EventAnimation(AnimationType.CHECK, LanguageType.ENGLISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionEng06.mp4"),
            new EventAnimation(AnimationType.CHECK, LanguageType.ENGLISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionEng07.mp4"),
            new EventAnimation(AnimationType.BURST, LanguageType.ENGLISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/PurchaseEng00.mp4"),
            new EventAnimation(AnimationType.BURST, LanguageType.ENGLISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/PurchaseEng02.mp4"), 
            new EventAnimation(AnimationType.BURST,  LanguageType.ENGLISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/PurchaseEng03.mp4"),
            new EventAnimation(AnimationType.BURST, LanguageType.ENGLISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/PurchaseEng04.mp4"),
            new EventAnimation(AnimationType.CANCEL, LanguageType.ENGLISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/CancelEng.mp4"),

            // French
            new EventAnimation( AnimationType.CHECK, LanguageType.FRENCH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionFre00.mp4"), 
            new EventAnimation( AnimationType.CHECK, LanguageType.FRENCH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionFre01.mp4"),
            new EventAnimation( AnimationType.CHECK, LanguageType.FRENCH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionFre02.mp4"),
            new EventAnimation( AnimationType.CHECK, LanguageType.FRENCH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionFre03.mp4"),
            new EventAnimation( AnimationType.CHECK, LanguageType.FRENCH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionFre04.mp4"),
            new EventAnimation( AnimationType.CHECK, LanguageType.FRENCH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionFre05.mp4"),
            new EventAnimation( AnimationType.CHECK, LanguageType.FRENCH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionFre06.mp4"),
            new EventAnimation( AnimationType.CHECK, LanguageType.FRENCH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionFre07.mp4"),
            new EventAnimation(AnimationType.BURST, LanguageType.FRENCH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/PurchaseFre00.mp4"),
            new EventAnimation(AnimationType.BURST, LanguageType.FRENCH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/PurchaseFre02.mp4"),
            new EventAnimation(AnimationType.BURST, LanguageType.FRENCH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/PurchaseFre03.mp4"),
            new EventAnimation(AnimationType.BURST, LanguageType.FRENCH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/PurchaseFre04.mp4"),
            new EventAnimation(AnimationType.CANCEL, LanguageType.FRENCH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/CancelFre.mp4"),

            // Spanish
            new EventAnimation(AnimationType.CHECK, LanguageType.SPANISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionSpa00.mp4"),
            new EventAnimation(AnimationType.CHECK, LanguageType.SPANISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionSpa01.mp4"),
            new EventAnimation(AnimationType.CHECK, LanguageType.SPANISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionSpa02.mp4"),
            new EventAnimation(AnimationType.CHECK, LanguageType.SPANISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionSpa03.mp4"),
            new EventAnimation(AnimationType.CHECK, LanguageType.SPANISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionSpa04.mp4"),
            new EventAnimation(AnimationType.CHECK, LanguageType.SPANISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionSpa05.mp4"),
            new EventAnimation(AnimationType.CHECK, LanguageType.SPANISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionSpa06.mp4"),
            new EventAnimation(AnimationType.CHECK, LanguageType.SPANISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/SelectionSpa07.mp4"),
            new EventAnimation(AnimationType.BURST, LanguageType.SPANISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/PurchaseSpa00.mp4"),
            new EventAnimation(AnimationType.BURST, LanguageType.SPANISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/PurchaseSpa02.mp4"),
            new EventAnimation(AnimationType.BURST, LanguageType.SPANISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/PurchaseSpa03.mp4"),
            new EventAnimation(AnimationType.BURST, LanguageType.SPANISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/PurchaseSpa04.mp4"),
            new EventAnimation(AnimationType.CANCEL, LanguageType.SPANISH, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Videos/CancelSpa.mp4")
        };

        // Empty until the first SelectVideo call fills it.
        this.VideoGroup = new List<EventAnimation>();

        this.MessageRandomizer = new Random();
    }

    public void SelectVideo(AnimationType type, LanguageType language)
    {
        // An event that arrives while a clip is flagged as playing is dropped, not queued.
        if(this.VideoPlaying)
        {
            return;
        }

        // The flag is raised before any selection work, so a second call made during this one
        // returns at the guard above.
        this.VideoPlaying = true;
        this.VideoGroup.Clear();
        this.SelectedVideo = null;

        // Example: CHECK with FRENCH yields the eight SelectionFre00 to SelectionFre07 entries;
        // CANCEL with any language yields exactly one.
        this.VideoGroup = this.VideoMessages.Where(x => x.Type == type && x.Language == language).ToList();

        // Next(0, Count) returns a value from 0 up to Count minus one, so for eight CHECK clips
        // the index is 0 to 7, and a single-entry group always gives index 0.
        this.SelectedVideo = this.VideoGroup[this.MessageRandomizer.Next(0, this.VideoGroup.Count)];

        if(this.SelectedVideo != null)
        {
            // Only the file path leaves this class; the kind and language are used just for
            // filtering.
            this.ShowVideo(this.SelectedVideo.VideoPath);
        }
        else
        {
            logger.Warn($"No video found for {type} event");
        }
    }

    /// <summary>
    /// Passing false is what re-enables SelectVideo once playback has ended.
    /// </summary>
    public void SetVideoPlayback(bool mode)
    {
        this.VideoPlaying = mode;
    }

    private void ShowVideo(string path)
    {
        try
        {
            // Real playback happens only on this branch; the else branch shows a placeholder
            // message.
            if(Program.IsRunningInLinux())
            {
                MainWindowVM = App.Current.IoC.GetService<MainWindowViewModel>();
                // The main window stops being topmost so that the viewer, made topmost further
                // down, can be shown above it.
                MainWindowVM.SetTopMost(false);

                // The viewer window is created once and kept on Program, so later calls reuse the
                // same window and its media player.
                if(Program.VideoViewer == null)
                {
                    Program.VideoViewer = new VideoViewer();
                }

                // Window settings are applied again on every call, even when the window already
                // exists.
                Program.VideoViewer.Background = Brushes.Transparent;
                Program.VideoViewer.WindowStartupLocation = WindowStartupLocation.Manual;
                Program.VideoViewer.WindowState = WindowState.FullScreen;
                Program.VideoViewer.VerticalAlignment = VerticalAlignment.Top;
                Program.VideoViewer.HorizontalAlignment = HorizontalAlignment.Center;
                Program.VideoViewer.SystemDecorations = SystemDecorations.None;
                Program.VideoViewer.ShowInTaskbar = false;
                // A fixed 800 by 1280 size is set together with the FullScreen state above.
                Program.VideoViewer.Width = 800;
                Program.VideoViewer.Height = 1280;

                // The media is swapped before the window is shown, so Play below starts the new
                // clip. In VideoViewer, Play does nothing if its player already reports that it is
                // playing.
                Program.VideoViewer.LoadMedia(path);
                // Position and Topmost are set before Show, so the window opens at the top-left
                // corner above other windows.
                Program.VideoViewer.Position = new PixelPoint(0, 0);
                Program.VideoViewer.Topmost = true;
                Program.VideoViewer.ZIndex = 2;
                Program.VideoViewer.Show();
                Program.VideoViewer.Play();
            }
            else
            {
                // On systems other than Linux, no video window is used; the dialog view model is
                // fetched from the container and filled in instead.
                this.GeneralDialogVM = App.Current.IoC.GetService<GeneralDialogViewModel>();
                this.GeneralDialogVM.SetDialog("Video would play here in Linux", MessageIcon.Info, null);
                // The value 3000 is passed straight to ShowDialog along with the dialog view
                // model.
                this.ShowDialog(this.GeneralDialogVM, 3000);
            }
        }
        catch(Exception ex)
        {
            // Failures from either branch are logged and swallowed, so SelectVideo's caller sees
            // no exception, and the VideoPlaying flag is not changed here.
            logger.Error(ex, "Unable to play event video");
        }
    }

    /// <summary>
    /// Required by iViewModel; the catalogue is built in the constructor, so there is nothing to
    /// load.
    /// </summary>
    public void LoadContent()
    {

    }

    /// <summary>
    /// Required by iViewModel; nothing is released, and the shared viewer window stays on Program.
    /// </summary>
    public void UnloadContent()
    {
       
    }
}
