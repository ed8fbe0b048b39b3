/*
 * Before MAUI starts, this ensures WebView2 gets flags that stop background throttling of hidden
 * or occluded windows. If the renderer-backgrounding flag is already present, nothing is added.
 */
using Microsoft.Maui;
using Microsoft.Maui.Hosting;

namespace FenviBex.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication
{
	public App()
	{
		var arguments = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS");
		if (string.IsNullOrWhiteSpace(arguments) || !arguments.Contains("disable-renderer-backgrounding"))
		{
			// An existing value is kept and the flags appended, so "--foo" becomes "--foo
			// --disable-renderer-backgrounding …".
			Environment.SetEnvironmentVariable(
				"WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS",
				string.IsNullOrWhiteSpace(arguments)
					? "--disable-renderer-backgrounding --disable-backgrounding-occluded-windows --disable-background-timer-throttling --disable-features=CalculateNativeWinOcclusion,IntensiveWakeUpThrottling"
					: arguments + " --disable-renderer-backgrounding --disable-backgrounding-occluded-windows --disable-background-timer-throttling --disable-features=CalculateNativeWinOcclusion,IntensiveWakeUpThrottling");
		}
		this.InitializeComponent();
	}

	protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
