using FenviBex.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.UI.Windowing;

namespace FenviBex;

/// <summary>
/// Aplicação MAUI: aplica o reset local pendente, abre a janela com a MainPage e cuida da
/// janela principal (minimizar, tela cheia, fechar só com a confirmação do PDV, reiniciar).
/// </summary>
public partial class App : Application
{
    private static Window? _mainWindow;
    private readonly IServiceProvider _services;

    public App(IServiceProvider services)
    {
        _services = services;
        LocalResetService.WaitForPreviousInstance();
        var reset = new LocalResetService(LocalPaths.Root, MauiSecretVault.ClearAll).ProcessPending();
        if (reset is { Success: false })
            AppErrorLog.Write(new InvalidOperationException(reset.Message), "Reset local");
    }

    /// <summary>Liberado pela saída confirmada no PDV; sem ele, fechar a janela pede confirmação.</summary>
    public static bool AllowClose { get; set; }

    /// <summary>O usuário tentou fechar a janela: o PDV abre a confirmação de saída.</summary>
    public static event Action? CloseRequested;

    public static IntPtr MainWindowHandle =>
        _mainWindow?.Handler?.PlatformView is Microsoft.UI.Xaml.Window window ? WinRT.Interop.WindowNative.GetWindowHandle(window) : IntPtr.Zero;

    private static AppWindow? MainAppWindow => (_mainWindow?.Handler?.PlatformView as Microsoft.UI.Xaml.Window)?.AppWindow;

    protected override Window CreateWindow(IActivationState? activationState)
    {
        _mainWindow = new Window(new MainPage(
            _services.GetService<WhatsAppHostBridge>(),
            _services.GetService<MemoryMeter>(),
            _services.GetService<ZeDeliveryHostBridge>(),
            _services.GetService<DeliveryStore>(),
            _services.GetService<RetaguardaHostBridge>(),
            _services.GetService<PdvShortcutBridge>()));
        _mainWindow.HandlerChanged += (_, _) =>
        {
            if (MainAppWindow is { } appWindow)
                appWindow.Closing += (_, args) =>
                {
                    args.Cancel = !AllowClose;
                    if (args.Cancel)
                        CloseRequested?.Invoke();
                };
        };
        return _mainWindow;
    }

    public static void FitToWorkArea() => (MainAppWindow?.Presenter as OverlappedPresenter)?.Maximize();

    public static void MinimizeMainWindow() => (MainAppWindow?.Presenter as OverlappedPresenter)?.Minimize();

    public static void SetMarketFullScreen(bool on) => WindowChrome.SetFullScreen(on);

    /// <summary>Abre uma nova instância (que aplica o reset agendado ao iniciar) e fecha esta.</summary>
    public static void RestartForReset()
    {
        System.Diagnostics.Process.Start(Environment.ProcessPath!, Environment.GetCommandLineArgs().Skip(1));
        AllowClose = true;
        Current?.Quit();
    }
}
