/*
 * Checks and updates the game folder once the window loads, and shows the progress in status
 * texts, a progress bar and the play button. The install root is resolved once in the constructor.
 * The updater and the play-click handler both use it. ApplyProgress is the single place that
 * updates the UI. It also sets _playOpensPack, which OnPlayClick reads to choose between opening
 * the client-pack download page and starting the game executable. Quit and OnClosed cancel the
 * running update through the shared _cts.
 */
using System;
using System.IO;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using NostalgieLauncher.Services;

namespace NostalgieLauncher;

public partial class MainWindow : Window
{
    private readonly GameUpdater _updater = new();
    private readonly string _installPath;
    /// <summary>
    /// Created only in OnLoaded and null before then, which is why Quit and OnClosed use the
    /// null-conditional cancel.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Written only by ApplyProgress and read by OnPlayClick, so the button's action always follows
    /// the latest progress report.
    /// </summary>
    private bool _playOpensPack;

    public MainWindow()
    {
        InitializeComponent();
        // Resolved once here. Both the update run and the executable path in OnPlayClick use this
        // same root.
        _installPath = InstallLocator.ResolveGameRoot();
        LoadLogo();
        KeyDown += OnWindowKeyDown;
        Loaded += OnLoaded;
    }

    private void LoadLogo()
    {
        // A missing or unreadable logo asset hides the image instead of stopping window
        // construction.
        try
        {
            var uri = new Uri("avares://NostalgieLauncher/Assets/logo.png");
            using var stream = Avalonia.Platform.AssetLoader.Open(uri);
            LogoImage.Source = new Avalonia.Media.Imaging.Bitmap(stream);
        }
        catch
        {
            LogoImage.IsVisible = false;
        }
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        _cts = new CancellationTokenSource();
        // Progress<T> captures the UI synchronization context when it is created here, so the
        // updater's reports reach ApplyProgress on the UI thread.
        var progress = new Progress<UpdateProgress>(ApplyProgress);
        try
        {
            await _updater.RunAsync(_installPath, progress, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            ApplyProgress(new UpdateProgress
            {
                Phase = UpdatePhase.Error,
                Status = "Anulowano",
                Percent = 0
            });
        }
        catch (Exception ex)
        {
            ApplyProgress(new UpdateProgress
            {
                Phase = UpdatePhase.Error,
                Status = "Błąd połączenia",
                Detail = ex.Message,
                Percent = 0
            });
        }
    }

    private void ApplyProgress(UpdateProgress p)
    {
        StatusText.Text = p.Status;
        DetailText.Text = p.Detail;
        // The "0.#" format keeps at most one decimal place: 42.35 shows as "42.4%" and 50 as
        // "50%".
        PercentText.Text = $"{p.Percent:0.#}%";
        ProgressBar.Value = p.Percent;
        BytesText.Text = FormatBytes(p);
        EtaText.Text = FormatEta(p);

        if (p.Phase == UpdatePhase.Error)
            StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF453A"));
        else if (p.Phase == UpdatePhase.Ready)
            StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#34C759"));
        else
            StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#E8DFD0"));

        // A pack offer overrides CanPlay and always enables the button, because it then opens a
        // web page instead of the game.
        if (p.OfferClientPack)
        {
            _playOpensPack = true;
            PlayButton.Content = "POBIERZ PACZKĘ GRY";
            PlayButton.IsEnabled = true;
        }
        else
        {
            _playOpensPack = false;
            PlayButton.Content = "GRAJ";
            PlayButton.IsEnabled = p.CanPlay;
        }
    }

    private static string FormatBytes(UpdateProgress p)
    {
        if (p.OfferClientPack)
            return "Gra nie jest w tym folderze — pobierz paczkę";
        // Outside downloading, an unknown size shows a placeholder. During a download with an
        // unknown total, only the amount so far is shown.
        if (p.BytesTotal <= 0 && p.Phase != UpdatePhase.Downloading)
            return p.Phase == UpdatePhase.Ready ? "Klient jest aktualny" : "Rozmiar aktualizacji: —";

        // Converts bytes to binary megabytes: 5,242,880 bytes gives 5.0 MB.
        double mbDone = p.BytesDownloaded / (1024.0 * 1024.0);
        double mbTotal = p.BytesTotal / (1024.0 * 1024.0);
        if (p.BytesTotal <= 0)
            return $"Pobrano {mbDone:0.0} MB";

        // Clamped at zero so the remainder never goes negative if the downloaded count passes the
        // reported total.
        double mbLeft = Math.Max(0, mbTotal - mbDone);
        return $"Pobrano {mbDone:0.0} MB z {mbTotal:0.0} MB  ·  zostało {mbLeft:0.0} MB";
    }

    private static string FormatEta(UpdateProgress p)
    {
        if (p.OfferClientPack)
            return "Krok 1: paczka → krok 2: launcher z tego folderu";
        if (p.Phase == UpdatePhase.Ready)
            return "Możesz wejść do świata";
        if (p.Phase != UpdatePhase.Downloading)
            return p.Phase == UpdatePhase.Verifying ? "Sprawdzanie plików…" : "Przygotowanie…";
        if (p.Eta is null)
            return "Obliczam czas…";

        var eta = p.Eta.Value;
        // Whole hours come from TotalHours and minutes from the Minutes component: an ETA of 1 h 5
        // min gives TotalHours 1.08, shown as 1 hour and 5 minutes.
        if (eta.TotalHours >= 1)
            return $"Pozostało ok. {(int)eta.TotalHours} godz. {eta.Minutes} min";
        if (eta.TotalMinutes >= 1)
            return $"Pozostało ok. {eta.Minutes} min {eta.Seconds} s";
        // Under a minute the value is floored at 1, so an ETA of 0.4 s still shows 1 s.
        return $"Pozostało ok. {Math.Max(1, eta.Seconds)} s";
    }

    private static void OpenUrl(string url) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

    private void OnPlayClick(object? sender, RoutedEventArgs e)
    {
        if (_playOpensPack)
        {
            OpenUrl("https://game-server.example/launcher/");
            return;
        }

        // The path is checked before starting. When it is missing, an error is reported that keeps
        // the bar at its current value.
        var exe = Path.Combine(_installPath, "System", "L2.exe");
        if (!File.Exists(exe))
        {
            ApplyProgress(new UpdateProgress
            {
                Phase = UpdatePhase.Error,
                Status = "Nie znaleziono L2.exe",
                Detail = exe,
                Percent = ProgressBar.Value
            });
            return;
        }

        // The working directory is set to the executable's own folder.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = exe,
            WorkingDirectory = Path.GetDirectoryName(exe),
            UseShellExecute = true
        });
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Quit();

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Quit();
    }

    private void Quit()
    {
        // Cancels the update before closing so the running update stops.
        _cts?.Cancel();
        Close();
    }

    private void OnPanelClick(object? sender, RoutedEventArgs e) =>
        OpenUrl("https://game-server.example/panel.php");

    private void OnRegisterClick(object? sender, RoutedEventArgs e) =>
        OpenUrl("https://game-server.example/register.php");

    private void OnTitlePointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Also covers close paths that bypass Quit, such as a system close.
        _cts?.Cancel();
        base.OnClosed(e);
    }
}
