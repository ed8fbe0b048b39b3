// Stand-in for WebView2's core (Microsoft.Web.WebView2.Core) with no browser engine behind it: navigation is
// recorded, scripts answer JSON null as a page without the element would, DevTools calls an empty result {},
// and events fire only when code raises them.
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2MemoryUsageTargetLevel { Normal, Low }

    public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
    {
        public bool IsSuccess { get; } = isSuccess;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string message) : EventArgs
    {
        public string TryGetWebMessageAsString() => message;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;

        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2DevToolsProtocolEventReceivedEventArgs(string parameterObjectAsJson) : EventArgs
    {
        public string ParameterObjectAsJson { get; } = parameterObjectAsJson;
    }

    public sealed class CoreWebView2DevToolsProtocolEventReceiver
    {
        public event TypedEventHandler<CoreWebView2, CoreWebView2DevToolsProtocolEventReceivedEventArgs>? DevToolsProtocolEventReceived;
    }

    public sealed class CoreWebView2
    {
        private int _documentScripts;

        public string Source { get; private set; } = "about:blank";

        public string DocumentTitle { get; private set; } = "";

        // No browser engine, so no browser process.
        public uint BrowserProcessId => 0;

        /// <summary>
        /// The level is only stored and changes nothing, unlike WebView2, where it asks the browser
        /// process to cut its memory use.
        /// </summary>
        public CoreWebView2MemoryUsageTargetLevel MemoryUsageTargetLevel { get; set; }

        public event TypedEventHandler<CoreWebView2, CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event TypedEventHandler<CoreWebView2, CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event TypedEventHandler<CoreWebView2, object>? DocumentTitleChanged;
        public event TypedEventHandler<CoreWebView2, CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

        public void Navigate(string uri) => Source = uri;

        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

        /// <summary>
        /// The script is never run, only counted to make the returned id; in WebView2 it runs in
        /// each new document before the page's own scripts.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) => Task.FromResult((++_documentScripts).ToString());

        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) => Task.FromResult("{}");

        public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName) => new();
    }
}
