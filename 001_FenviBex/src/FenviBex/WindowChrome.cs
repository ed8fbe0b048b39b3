/*
 * Switches the first MAUI window's native WinUI AppWindow between full screen and a maximized
 * overlapped presenter, doing the work on the main thread and logging any failure.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.UI.Windowing;

namespace FenviBex;

/// <summary>
/// Alterna a janela principal entre tela cheia e janela maximizada.
/// </summary>
public static class WindowChrome
{
    public static void SetFullScreen(bool on)
    {
        try
        {
            // Queued on the UI thread, so the method returns before the presenter has changed.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // Exits quietly when there is no app, window or handler, or when the native
                    // view is not a WinUI window.
                    if (Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Handler
                            ?.PlatformView is not Microsoft.UI.Xaml.Window window)
                        return;
                    var appWindow = window.AppWindow;
                    if (on)
                        appWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
                    else
                    {
                        // The overlapped presenter must be set first, because only it can be
                        // maximized.
                        appWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
                        // Volta maximizado.
                        (appWindow.Presenter as OverlappedPresenter)?.Maximize();
                    }
                }
                catch (Exception ex)
                {
                    AppErrorLog.Write(ex, "Tela cheia do mapa de mesas");
                }
            });
        }
        catch
        {
        }
    }
}
