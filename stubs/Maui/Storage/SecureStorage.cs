// Stand-in for MAUI's SecureStorage: keeps each secret in one file under the user's profile
// (~/.fenvibex-secure/<hex key>), readable only by the user.
using System.Text;

namespace Microsoft.Maui.Storage;

public interface ISecureStorage
{
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string value);
    void RemoveAll();
}

public static class SecureStorage
{
    public static ISecureStorage Default { get; } = new FileSecureStorage(
        Environment.GetEnvironmentVariable("PDV_SECURE_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fenvibex-secure"));

    private sealed class FileSecureStorage(string folder) : ISecureStorage
    {
        private string PathOf(string key) => Path.Combine(folder, Convert.ToHexString(Encoding.UTF8.GetBytes(key)));

        public async Task<string?> GetAsync(string key)
        {
            var path = PathOf(key);
            return File.Exists(path) ? await File.ReadAllTextAsync(path) : null;
        }

        public async Task SetAsync(string key, string value)
        {
            Directory.CreateDirectory(folder);
            var path = PathOf(key);
            // The value is stored unencrypted in the file; MAUI's SecureStorage encrypts it with
            // the platform's protection.
            await File.WriteAllTextAsync(path, value);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        public void RemoveAll()
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
