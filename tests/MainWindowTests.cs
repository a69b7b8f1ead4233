/*
 * Opens MainWindow on Avalonia's headless platform and checks that, with no game installed, the
 * play button ends up offering the client pack.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using NostalgieLauncher;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(NostalgieLauncher.Tests.MainWindowTests))]

namespace NostalgieLauncher.Tests;

public class MainWindowTests
{
    /// <summary>
    /// The AvaloniaTestApplication attribute names this class, so the headless runner builds the
    /// app from this method.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [AvaloniaFact]
    public async Task Loaded_window_without_game_offers_client_pack()
    {
        var window = new MainWindow();
        window.Show();
        var play = window.FindControl<Button>("PlayButton")!;

        // The test's folder holds no System/L2.exe, so the update run ends with the pack offer.
        for (var i = 0; i < 100 && play.Content as string == "GRAJ"; i++)
            await Task.Delay(50);

        // The polling loop waits at most 100 × 50 ms, about five seconds, for the button to leave
        // "GRAJ".
        Assert.Equal("POBIERZ PACZKĘ GRY", play.Content);
        Assert.True(play.IsEnabled);
        window.Close();
    }
}
