// Stand-in for MAUI's application model (Microsoft.Maui.ApplicationModel): the main thread is the thread
// pool, the launcher opens the address with the system's default program, the clipboard takes the text; nothing
// here reads it back.
using System.Diagnostics;

namespace Microsoft.Maui.ApplicationModel
{
    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action) => Dispatching.Dispatcher.Default.Dispatch(action);

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask) => funcTask();
    }

    public interface ILauncher
    {
        Task<bool> OpenAsync(Uri uri);
    }

    public static class Launcher
    {
        public static ILauncher Default { get; } = new ShellLauncher();

        private sealed class ShellLauncher : ILauncher
        {
            public Task<bool> OpenAsync(Uri uri)
            {
                using var process = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                return Task.FromResult(process is not null);
            }
        }
    }
}

namespace Microsoft.Maui.ApplicationModel.DataTransfer
{
    public interface IClipboard
    {
        Task SetTextAsync(string? text);
    }

    public static class Clipboard
    {
        public static IClipboard Default { get; } = new ProcessClipboard();

        private sealed class ProcessClipboard : IClipboard
        {
            public Task SetTextAsync(string? text) => Task.CompletedTask;
        }
    }
}
