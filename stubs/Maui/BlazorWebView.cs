// Stand-in for MAUI's BlazorWebView (Microsoft.AspNetCore.Components.WebView.Maui): the host page's folder is
// served over HTTP on PDV_UI_URL and each root component is rendered at its selector with ASP.NET Core's
// interactive server rendering, with the services MauiProgram registered. A browser on that address is the
// app's window.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.FileProviders;
using Microsoft.Maui.Hosting;

namespace Microsoft.AspNetCore.Components.WebView
{
    public sealed class BlazorWebViewInitializedEventArgs : EventArgs
    {
        internal BlazorWebViewInitializedEventArgs(Microsoft.UI.Xaml.Controls.WebView2 webView) => WebView = webView;

        public Microsoft.UI.Xaml.Controls.WebView2 WebView { get; }
    }
}

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public sealed class RootComponent
    {
        public string? Selector { get; set; }

        public Type? ComponentType { get; set; }
    }

    public sealed class BlazorWebView : Microsoft.Maui.Controls.View
    {
        public string? HostPage { get; set; }

        public IList<RootComponent> RootComponents { get; } = new List<RootComponent>();

        public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;

        internal override object CreatePlatformView(MauiApp mauiApp)
        {
            var hostPage = Path.Combine(AppContext.BaseDirectory, HostPage ?? "wwwroot/index.html");
            var web = mauiApp.Web;
            web.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.GetDirectoryName(hostPage)!) });
            web.UseAntiforgery();
            web.MapGet("/_framework/blazor.web.js", () => Results.Stream(
                typeof(BlazorWebView).Assembly.GetManifestResourceStream("blazor.web.js")!, "text/javascript"));
            HostDocument.Page = File.ReadAllText(hostPage);
            HostDocument.Components = RootComponents.ToList();
            var endpoints = web.MapRazorComponents<HostDocument>().AddInteractiveServerRenderMode();
            foreach (var assembly in RootComponents.Select(c => c.ComponentType!.Assembly).Distinct())
                endpoints.AddAdditionalAssemblies(assembly);

            var platformView = new Microsoft.UI.Xaml.Controls.WebView2();
            // The event fires after the web host has started, with a WebView2 whose CoreWebView2
            // has no browser engine; in MAUI it fires once the control's own WebView2 has finished
            // initializing.
            web.Lifetime.ApplicationStarted.Register(async () =>
            {
                await platformView.EnsureCoreWebView2Async();
                BlazorWebViewInitialized?.Invoke(this, new BlazorWebViewInitializedEventArgs(platformView));
            });
            return platformView;
        }
    }

    /// <summary>
    /// The host page as a document: its markup, with each root component rendered interactively inside the
    /// element its selector (#id) names, and Blazor's WebView script swapped for the server one.
    /// </summary>
    [Route("/")]
    public sealed class HostDocument : IComponent
    {
        internal static string Page = "";
        internal static List<RootComponent> Components = new();

        private RenderHandle _handle;

        public void Attach(RenderHandle renderHandle) => _handle = renderHandle;

        public Task SetParametersAsync(ParameterView parameters)
        {
            _handle.Render(Build);
            return Task.CompletedTask;
        }

        private static void Build(RenderTreeBuilder builder)
        {
            var page = Regex.Replace(Page, "<script[^>]*_framework/blazor.webview.js[^>]*>", "<script src=\"_framework/blazor.web.js\">");
            foreach (var component in Components)
            {
                // Only an #id selector is handled, by searching the host page's text for id="…";
                // MAUI's BlazorWebView accepts any CSS selector for a root component.
                var id = component.Selector!.TrimStart('#');
                var open = page.IndexOf($"id=\"{id}\"", StringComparison.Ordinal);
                var start = open < 0 ? -1 : page.IndexOf('>', open) + 1;
                var end = start <= 0 ? -1 : page.IndexOf("</", start, StringComparison.Ordinal);
                if (end < 0)
                    throw new InvalidOperationException($"O seletor {component.Selector} não está na página de hospedagem.");
                builder.AddMarkupContent(0, page[..start]);
                builder.OpenComponent(1, component.ComponentType!);
                builder.AddComponentRenderMode(new InteractiveServerRenderMode(prerender: false));
                builder.CloseComponent();
                page = page[end..];
            }
            builder.AddMarkupContent(2, page);
        }
    }
}
