using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using Microsoft.Extensions.DependencyInjection;
using System;
using Bririlix.ViewModels;

namespace Bririlix.Views;

/// <summary>
/// Full-screen host for the event clips; one LibVLC instance and one player serve every clip for
/// the window's lifetime.
/// </summary>
public partial class VideoViewer : Window
{
    private VideoView videoView;
    private MediaPlayer mediaPlayer;
    private LibVLC vlcLib;
    private ScreenSaverViewModel ssvm;

    public VideoViewer()
    {
        InitializeComponent();

        videoView = this.Get<VideoView>("Viewer");

        vlcLib = new (Array.Empty<string>());
        mediaPlayer = new (vlcLib);
        videoView.MediaPlayer = mediaPlayer;
        // The view hands its surface to the player only when the player is set, and the surface
        // exists once the window is shown, so the player is set again on each opening.
        Opened += (s, e) => { videoView.MediaPlayer = null; videoView.MediaPlayer = mediaPlayer; };

        ssvm = App.Current.IoC.GetService<ScreenSaverViewModel>();
    }

    private void CloseControl()
    {
        ssvm.GoHome();

        Stop();
        Hide();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public void LoadMedia(string path)
    {
        // Replaces the player's media, so the next Play starts the new clip. The player keeps its
        // own reference, so this one is released here.
        using var media = new Media(vlcLib, path, FromType.FromPath, Array.Empty<string>());
        videoView.MediaPlayer.Media = media;
    }

    public void Play()
    {
        // Play and Stop both check IsPlaying, so a repeated call leaves the current playback state
        // as it is.
        if (!videoView.MediaPlayer.IsPlaying)
        {
            videoView.MediaPlayer.Play();
        }
    }

    public void Stop()
    {
        if (videoView.MediaPlayer.IsPlaying)
        {
            videoView.MediaPlayer.Stop();
        }
    }
}
