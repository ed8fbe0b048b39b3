// Stand-in for the MAUI controls the app builds (Microsoft.Maui.Controls): plain objects with the members
// the code uses. Opening a window gives each view its platform view (a WinUI stand-in) and starts the
// BlazorWebViews; the process runs until Application.Quit.
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui
{
    public interface IActivationState { }

    public readonly record struct Thickness(double Left, double Top, double Right, double Bottom);

    public interface IElementHandler
    {
        object? PlatformView { get; }
    }

    internal sealed class ElementHandler(object platformView) : IElementHandler
    {
        public object? PlatformView { get; } = platformView;
    }
}

namespace Microsoft.Maui.Controls
{
    public class Application : IApplication
    {
        private readonly List<Window> _windows = new();
        private MauiApp? _mauiApp;

        public Application() => Current = this;

        public static Application? Current { get; private set; }

        public IReadOnlyList<Window> Windows => _windows;

        protected internal virtual Window CreateWindow(IActivationState? activationState)
            => throw new NotImplementedException("A aplicação não criou a janela.");

        internal void Open(MauiApp mauiApp)
        {
            _mauiApp = mauiApp;
            var window = CreateWindow(null);
            _windows.Add(window);
            window.Attach(new Microsoft.UI.Xaml.Window());
            if (window.Page is { } page)
            {
                page.Window = window;
                page.Attach(mauiApp);
                page.RaiseLoaded();
            }
            window.RaiseActivated();
            mauiApp.Web.Run();
        }

        public void Quit()
        {
            if (_mauiApp is null)
                Environment.Exit(0);
            else
                _mauiApp.Web.Lifetime.StopApplication();
        }
    }

    public class Window
    {
        public Window(Page page) => Page = page;

        public Page? Page { get; set; }

        public IElementHandler? Handler { get; private set; }

        public event EventHandler? Activated;
        /// <summary>
        /// Nothing raises Deactivated in this stub; in MAUI a window raises it when it stops being
        /// the active window.
        /// </summary>
        public event EventHandler? Deactivated;
        public event EventHandler? HandlerChanged;

        internal void Attach(Microsoft.UI.Xaml.Window platform)
        {
            Handler = new ElementHandler(platform);
            HandlerChanged?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseActivated() => Activated?.Invoke(this, EventArgs.Empty);
    }

    public class VisualElement
    {
        public IElementHandler? Handler { get; private set; }

        public bool IsVisible { get; set; } = true;

        public bool InputTransparent { get; set; }

        public double WidthRequest { get; set; } = -1;

        public double HeightRequest { get; set; } = -1;

        public Thickness Margin { get; set; }

        public Color? BackgroundColor { get; set; }

        public IDispatcher Dispatcher { get; } = Dispatching.Dispatcher.Default;

        public Window? Window { get; internal set; }

        public event EventHandler? HandlerChanged;
        /// <summary>
        /// Only the window's page raises Loaded, once in Application.Open, and its content views
        /// never do; in MAUI each element raises it when it joins a loaded visual tree.
        /// </summary>
        public event EventHandler? Loaded;

        /// <summary>
        /// Focus moves no focus and only reports IsVisible; in MAUI it asks the platform to focus
        /// the element and returns whether that succeeded.
        /// </summary>
        public bool Focus() => IsVisible;

        internal virtual void Attach(MauiApp mauiApp)
        {
            Handler = new ElementHandler(CreatePlatformView(mauiApp));
            HandlerChanged?.Invoke(this, EventArgs.Empty);
        }

        internal virtual object CreatePlatformView(MauiApp mauiApp) => new object();

        internal void RaiseLoaded() => Loaded?.Invoke(this, EventArgs.Empty);
    }

    public class View : VisualElement
    {
        public LayoutOptions HorizontalOptions { get; set; }

        public LayoutOptions VerticalOptions { get; set; }
    }

    public class Page : VisualElement { }

    public class ContentPage : Page
    {
        public View? Content { get; set; }

        internal override void Attach(MauiApp mauiApp)
        {
            base.Attach(mauiApp);
            Content?.Attach(mauiApp);
        }
    }

    public class Grid : View
    {
        public IList<View> Children { get; } = new List<View>();

        internal override void Attach(MauiApp mauiApp)
        {
            base.Attach(mauiApp);
            foreach (var child in Children)
                child.Attach(mauiApp);
        }
    }

    public readonly record struct LayoutOptions(int Alignment)
    {
        public static LayoutOptions Start { get; } = new(0);
    }

    public class WebViewSource
    {
        public static implicit operator WebViewSource(string url) => new UrlWebViewSource { Url = url };
    }

    public class UrlWebViewSource : WebViewSource
    {
        public string Url { get; set; } = "";
    }

    public class WebNavigatingEventArgs(string url) : EventArgs
    {
        public string Url { get; } = url;

        public bool Cancel { get; set; }
    }

    /// <summary>WebView without a browser engine: the source is recorded on its WebView2 stand-in.</summary>
    public class WebView : View
    {
        private WebViewSource? _source;

        public WebViewSource? Source
        {
            get => _source;
            set
            {
                _source = value;
                if (value is UrlWebViewSource url && Handler?.PlatformView is Microsoft.UI.Xaml.Controls.WebView2 { CoreWebView2: { } core })
                    core.Navigate(url.Url);
            }
        }

        /// <summary>
        /// Nothing raises Navigating in this stub, so no handler can cancel a navigation; MAUI's
        /// WebView raises it before navigating.
        /// </summary>
        public event EventHandler<WebNavigatingEventArgs>? Navigating;

        internal override object CreatePlatformView(MauiApp mauiApp) => new Microsoft.UI.Xaml.Controls.WebView2(this);

        internal string? SourceUrl => (_source as UrlWebViewSource)?.Url;
    }
}
