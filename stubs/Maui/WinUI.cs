// Stand-in for WinUI 3 (Microsoft.UI.Xaml, Microsoft.UI.Windowing, WinRT.Interop): the application start,
// the window with its presenter, and the WebView2 control whose CoreWebView2 has no browser engine.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.UI.Xaml
{
    public sealed class ApplicationInitializationCallbackParams { }

    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);

    public sealed class LaunchActivatedEventArgs { }

    public abstract class Application
    {
        protected Application() => Current = this;

        public static Application? Current { get; private set; }

        /// <summary>
        /// Runs the callback and OnLaunched on the calling thread and then returns; WinUI's
        /// Application.Start also runs the message loop and returns only when the application
        /// exits.
        /// </summary>
        public static void Start(ApplicationInitializationCallback callback)
        {
            callback(new ApplicationInitializationCallbackParams());
            Current?.OnLaunched(new LaunchActivatedEventArgs());
        }

        protected virtual void OnLaunched(LaunchActivatedEventArgs args) { }
    }

    public sealed class Window
    {
        private static int _count;

        internal Window() => Handle = ++_count;

        internal nint Handle { get; }

        public Microsoft.UI.Windowing.AppWindow AppWindow { get; } = new();
    }
}

namespace Microsoft.UI.Xaml.Controls
{
    public sealed class WebView2
    {
        private readonly Microsoft.Maui.Controls.WebView? _view;

        internal WebView2(Microsoft.Maui.Controls.WebView? view = null) => _view = view;

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async()
        {
            if (CoreWebView2 is null)
            {
                CoreWebView2 = new CoreWebView2();
                if (_view?.SourceUrl is { } url)
                    CoreWebView2.Navigate(url);
            }
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.UI.Windowing
{
    public enum AppWindowPresenterKind { FullScreen, Overlapped }

    public class AppWindowPresenter
    {
        internal AppWindowPresenter() { }
    }

    /// <summary>The browser showing the page is the window: maximizing or minimizing it changes nothing here.</summary>
    public sealed class OverlappedPresenter : AppWindowPresenter
    {
        public void Maximize() { }

        public void Minimize() { }
    }

    public sealed class AppWindowClosingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    /// <summary>The window's presenter; the browser showing the page is the window, so nothing raises Closing.</summary>
    public sealed class AppWindow
    {
        public event Windows.Foundation.TypedEventHandler<AppWindow, AppWindowClosingEventArgs>? Closing;

        public AppWindowPresenter Presenter { get; private set; } = new OverlappedPresenter();

        public void SetPresenter(AppWindowPresenterKind kind)
            => Presenter = kind == AppWindowPresenterKind.Overlapped ? new OverlappedPresenter() : new AppWindowPresenter();
    }
}

namespace WinRT.Interop
{
    public static class WindowNative
    {
        /// <summary>
        /// Gives the window's number from its constructor, 1 for the first window, instead of an
        /// HWND; any object that is not a Window gives 0.
        /// </summary>
        public static nint GetWindowHandle(object target) => (target as Microsoft.UI.Xaml.Window)?.Handle ?? 0;
    }
}
