// Stand-in for MAUI's hosting (Microsoft.Maui.Hosting) and its WinUI application base: the builder is an
// ASP.NET Core WebApplicationBuilder, so the services MauiProgram registers are the ones the BlazorWebView serves.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Microsoft.Maui
{
    public interface IApplication { }

    public abstract class MauiWinUIApplication : Microsoft.UI.Xaml.Application
    {
        protected abstract Hosting.MauiApp CreateMauiApp();

        // What MAUI does on launch: build the app, take the IApplication, open its window.
        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            var mauiApp = CreateMauiApp();
            var application = (Controls.Application)mauiApp.Services.GetRequiredService<IApplication>();
            application.Open(mauiApp);
        }
    }
}

namespace Microsoft.Maui.Hosting
{
    public sealed class MauiApp
    {
        internal MauiApp(WebApplication web) => Web = web;

        internal WebApplication Web { get; }

        public IServiceProvider Services => Web.Services;

        public static MauiAppBuilder CreateBuilder() => new();
    }

    public sealed class MauiAppBuilder
    {
        private readonly WebApplicationBuilder _web = WebApplication.CreateBuilder();

        // Like MAUI, no log provider until the app adds one.
        public MauiAppBuilder() => _web.Logging.ClearProviders();

        public IServiceCollection Services => _web.Services;

        public ILoggingBuilder Logging => _web.Logging;

        public MauiAppBuilder UseMauiApp<TApp>() where TApp : class, IApplication
        {
            Services.AddSingleton<IApplication, TApp>();
            return this;
        }

        public MauiApp Build()
        {
            _web.WebHost.UseUrls(Environment.GetEnvironmentVariable("PDV_UI_URL") is { Length: > 0 } url ? url : "http://127.0.0.1:5080");
            return new MauiApp(_web.Build());
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
        {
            // This registers server-side Razor components, not MAUI's BlazorWebView services.
            services.AddRazorComponents().AddInteractiveServerComponents();
            return services;
        }
    }
}
