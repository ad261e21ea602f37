/*
 * Starts the softphone: logs startup, makes sure the database exists and checks that the settings
 * can be read, then builds the services and the main view model, shows the window and runs the
 * view model's startup work. If the settings cannot be read, the user is warned and the app shuts
 * down before any service is built. A database failure is only logged. Cleanup runs from both the
 * Exit event and process exit, and a flag makes sure the SIP and webhook services are disposed
 * only once.
 */
using System.Windows;
using Forms = System.Windows.Forms;
using HelixPhone.Data;
using HelixPhone.Services;
using HelixPhone.ViewModels;

namespace HelixPhone;

public partial class App : System.Windows.Application
{
    private SipService? _sipService;
    private WebhookService? _webhookService;
    private LogService? _logService;
    private bool _disposed;

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) => ShutdownCleanup();

        _logService = new LogService();
        _logService.Log("HelixPhone starting");

        try
        {
            AppDbContext.EnsureCreated();
        }
        catch (Exception exception)
        {
            _logService.Error("Database init failed", exception);
        }

        var settingsService = new SettingsService();
        try
        {
            // The result is not kept; this call only checks that the settings can be opened before
            // anything depends on them.
            settingsService.GetSettings();
        }
        catch (Exception exception)
        {
            _logService.Error("Open settings", exception);
            System.Windows.MessageBox.Show(
                "Your settings could not be opened. Check file access and use the Windows account that saved them.",
                "HelixPhone",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            Shutdown();
            // Returning here stops services and the window from being built after Shutdown has
            // been requested.
            return;
        }

        var audioService = new AudioService(_logService);
        _webhookService = new WebhookService(settingsService, _logService);
        var callHistoryService = new CallHistoryService(_logService);
        _sipService = new SipService(settingsService, _webhookService, _logService);

        var viewModel = new MainViewModel(
            _sipService,
            audioService,
            _webhookService,
            callHistoryService,
            settingsService,
            _logService);

        var window = new MainWindow();
        window.SetViewModel(viewModel);
        window.Show();

        // This runs after Show, so the window is already on screen when the startup work begins.
        viewModel.InitializeOnStartup();

        _logService.Log("HelixPhone started");
    }

    private void Application_Exit(object sender, ExitEventArgs e)
    {
        ShutdownCleanup();
    }

    private void ShutdownCleanup()
    {
        if (_disposed) return;
        _disposed = true;

        _logService?.Log("HelixPhone shutting down");
        _sipService?.Dispose();
        _webhookService?.Dispose();
    }
}
