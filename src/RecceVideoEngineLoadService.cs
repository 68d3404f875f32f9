/*
 * Prepares the three video surfaces for loading. It checks the file, builds LibVLC media or a
 * WebView file URI, shows the chosen engine's surface, and starts or primes playback. Each loading
 * path calls EnsureVideoFileExists first, so a missing file throws FileNotFoundException before
 * any player state changes. The text helpers supply the status strings shown while loading or
 * retrying.
 */
using LibVLCSharp.Shared;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Small helpers for the engines' load/playback preparation.
/// </summary>
internal static class RecceVideoEngineLoadService
{
    /// <summary>
    /// LibVLC is usable only when the caller's flag is set and all three objects are present.
    /// </summary>
    internal static bool CanUseLibVlc(
        bool engineAvailable,
        LibVLC? libVlc,
        MediaPlayer? mediaPlayer,
        object? videoView)
    {
        return engineAvailable && libVlc != null && mediaPlayer != null && videoView != null;
    }

    internal static void EnsureVideoFileExists(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            throw new FileNotFoundException("O ficheiro de vídeo já não existe.", path);
        }
    }

    /// <summary>
    /// The options hide the title overlay, allow any hardware decoder, use fast seeking, and force
    /// a 16:9 aspect ratio and crop.
    /// </summary>
    internal static Media CreateLibVlcMedia(LibVLC libVlc, string path)
    {
        EnsureVideoFileExists(path);
        var media = new Media(libVlc, path, FromType.FromPath);
        media.AddOption(":no-video-title-show");
        media.AddOption(":avcodec-hw=any");
        media.AddOption(":input-fast-seek");
        media.AddOption(":aspect-ratio=16:9");
        media.AddOption(":crop=16:9");
        return media;
    }

    internal static string BuildWebViewFileUri(string path)
    {
        EnsureVideoFileExists(path);
        return new Uri(path).AbsoluteUri;
    }

    /// <summary>
    /// The surface matching the engine is shown and the others collapsed; for None, every given
    /// surface is collapsed. Null surfaces are skipped.
    /// </summary>
    internal static void ActivateSurface(
        RecceVideoEngineKind engine,
        UIElement? vlcVideoView,
        UIElement? webView,
        UIElement? wpfPlayer)
    {
        if (vlcVideoView != null)
        {
            vlcVideoView.Visibility = engine == RecceVideoEngineKind.LibVlc
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (webView != null)
        {
            webView.Visibility = engine == RecceVideoEngineKind.Html5WebView
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (wpfPlayer != null)
        {
            wpfPlayer.Visibility = engine == RecceVideoEngineKind.WpfFallback
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    internal static void PrepareLoadingUi(TextBlock statusText, Button playPauseButton, RecceVideoEngineKind engine)
    {
        playPauseButton.Content = "\uE768";
        statusText.Visibility = Visibility.Visible;
        statusText.Text = LoadingText(engine);
    }

    /// <summary>
    /// The previous media is stopped, disposed and detached before the new one is created. The new
    /// Media object is disposed by the using declaration when the method returns.
    /// </summary>
    internal static void StartLibVlcPlayback(LibVLC libVlc, MediaPlayer mediaPlayer, string path)
    {
        EnsureVideoFileExists(path);
        mediaPlayer.Stop();
        mediaPlayer.Media?.Dispose();
        mediaPlayer.Media = null;
        using var media = CreateLibVlcMedia(libVlc, path);
        mediaPlayer.Play(media);
    }

    /// <summary>
    /// Speed, mute and rotation are applied synchronously. The warm-up is queued at Background
    /// priority, so it runs after pending higher-priority dispatcher work.
    /// </summary>
    internal static void PrepareWpfFallbackPlayback(
        MediaElement player,
        string path,
        double playbackRate,
        bool muted,
        Action applyRotation,
        Dispatcher dispatcher)
    {
        EnsureVideoFileExists(path);
        player.Stop();
        player.Source = new Uri(path);
        player.SpeedRatio = playbackRate;
        player.IsMuted = muted;
        applyRotation();
        dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            try
            {
                // The source can be cleared between queuing and running, and then there is nothing
                // to prime.
                if (player.Source == null)
                {
                    return;
                }

                // Playing, pausing and rewinding leaves the element opened and paused at the
                // start.
                player.Play();
                player.Pause();
                player.Position = TimeSpan.Zero;
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, because this runs later on the
                // dispatcher, outside the caller's control flow.
                RecceDiagnosticsService.LogException("Video engine warm-up / Windows fallback", ex);
            }
        });
    }

    internal static string FileName(string path) => Path.GetFileName(path);

    internal static string LoadingText(RecceVideoEngineKind engine)
    {
        return engine switch
        {
            RecceVideoEngineKind.LibVlc => "A carregar vídeo...",
            RecceVideoEngineKind.Html5WebView => "A carregar vídeo...",
            RecceVideoEngineKind.WpfFallback => "A carregar vídeo...",
            _ => "A carregar vídeo..."
        };
    }

    /// <summary>
    /// LibVLC and WebView failures get the retry message, and every other engine gets the
    /// alternative-player message.
    /// </summary>
    internal static string FallbackText(RecceVideoEngineKind fromEngine)
    {
        return fromEngine switch
        {
            RecceVideoEngineKind.LibVlc => "Não foi possível abrir o vídeo à primeira tentativa. A tentar novamente.",
            RecceVideoEngineKind.Html5WebView => "Não foi possível abrir o vídeo à primeira tentativa. A tentar novamente.",
            _ => "A tentar leitor alternativo."
        };
    }
}
