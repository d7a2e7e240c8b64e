using System.IO;
using System.Windows;
using Dalvodor.Windows.ClientGate.Design;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Shell;
using Dalvodor.Windows.ClientGate.Views;

namespace Dalvodor.Windows.ClientGate;

/// <summary>
/// The start: reads the production binding from the program's settings file beside it, merges the
/// theme and opens the shell window, which signs in against that binding. A binding that is
/// missing or invalid is said and the program ends; a failure nothing handled is kept as a crash
/// report where the Session page lists them.
/// </summary>
public partial class App : Application
{
    /// <summary>The settings file that ships with the program.</summary>
    public const string SettingsFile = "ClientGate.settings.json";

    /// <summary>The binding the window connects to; set before the window is built.</summary>
    public static ITenantConnection? Connection { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var crashes = new CrashCapture(CrashCapture.DefaultFolder);
        DispatcherUnhandledException += (_, failure) => crashes.Record(failure.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, failure) =>
        {
            if (failure.ExceptionObject is Exception exception) crashes.Record(exception);
        };

        var settings = Path.Combine(AppContext.BaseDirectory, SettingsFile);
        try
        {
            Connection = ProductionTenant.Read(settings);
        }
        catch (Exception problem) when (problem is IOException or InvalidDataException or UnauthorizedAccessException
                                            or System.Text.Json.JsonException or ArgumentException or UriFormatException)
        {
            MessageBox.Show($"Dalvodor cannot start: the connection settings in {settings} are missing or not valid.\n\n{problem.Message}",
                "Dalvodor", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        Theme.Apply(ThemeChoice.Auto);
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
