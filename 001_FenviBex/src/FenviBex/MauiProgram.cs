/*
 * Builds the MAUI app, hooking global exception logging before any service runs and registering
 * the app's services. Every service is a singleton, so each window and page shares one instance.
 */
using FenviBex.Data;
using FenviBex.Hardware;
using FenviBex.Platforms.Windows.Tables;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Hosting;

namespace FenviBex;

public static class MauiProgram {
    public static MauiApp CreateMauiApp() {
        var builder = MauiApp.CreateBuilder();
        // A thrown object that is not an Exception is wrapped so the log always gets an Exception.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            AppErrorLog.Write(args.ExceptionObject as Exception ?? new Exception(args.ExceptionObject?.ToString()), "Exceção não tratada");
        // The task exception is logged and then marked observed.
        TaskScheduler.UnobservedTaskException += (_, args) => { AppErrorLog.Write(args.Exception, "Exceção assíncrona não observada"); args.SetObserved(); };

        builder
            .UseMauiApp<App>();

        builder.Services.AddMauiBlazorWebView();
        // Log output also goes to the app's own file provider.
        builder.Logging.AddProvider(new AppFileLoggerProvider());
        builder.Services.AddSingleton<WhatsAppHostBridge>();
        builder.Services.AddSingleton<ZeDeliveryHostBridge>();
        builder.Services.AddSingleton<RetaguardaHostBridge>();
        builder.Services.AddSingleton<PdvShortcutBridge>();
        builder.Services.AddSingleton<MemoryMeter>();
        builder.Services.AddSingleton<DeliveryStore>();
        builder.Services.AddSingleton<IfoodService>();
        builder.Services.AddSingleton<NinetyNineService>();
        builder.Services.AddSingleton<DeliveryAppService>();
        builder.Services.AddSingleton<IPrinterService, SystemPrinterService>();
        builder.Services.AddSingleton<ICheckoutScaleService, SystemCheckoutScaleService>();
        builder.Services.AddSingleton<IWindowsServiceInspector, WindowsServiceInspector>();
        builder.Services.AddSingleton<IWindowsFirewallConfigurator, WindowsFirewallConfigurator>();
        // Arguments in order: version, cached installer path under LocalApplicationData, a hex
        // value, download address, a name, and a data folder under CommonApplicationData. The
        // version must agree with the file name and URL.
        builder.Services.AddSingleton(new MariaDbInstallerManifest(
        "11.4.12",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelvaRix", "Installers", "mariadb-11.4.12-winx64.msi"),
        "4d92fb5f16c0ec8d5a9fc1efdb33a377eaa712d6bce97451e151465c3041ccac",
        new Uri("https://archive.mariadb.org/mariadb-11.4.12/winx64-packages/mariadb-11.4.12-winx64.msi"),
        "SelvaRixMesasMariaDB",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelvaRix", "Mesas", "MariaDB")));
        builder.Services.AddSingleton<IMariaDbProvisioner, MariaDbProvisioner>();
        // Registrations are fixed once Build runs.
        return builder.Build();
    }
}
