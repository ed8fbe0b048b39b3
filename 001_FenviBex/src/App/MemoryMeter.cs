/*
 * Measures memory used by the current process and, optionally, by a set of browser processes
 * supplied through a callback. SampleAsync reads the host first, then asks BrowserProcessIds for
 * process ids and sums each one it can read. ReadProcess asks Windows for a process's private
 * working set and falls back to the managed Process working set, or returns 0. An error while
 * listing or reading browser processes keeps whatever was summed up to that point.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FenviBex;

/// <summary>
/// BrowserMeasured is set once any browser process other than the host was read, because
/// BrowserBytes of 0 alone cannot tell "nothing read" from "nothing used".
/// </summary>
public readonly record struct MemorySample(long HostBytes, long BrowserBytes, bool BrowserMeasured) {
    public long TotalBytes => HostBytes + BrowserBytes;
}

public sealed class MemoryMeter {
    /// <summary>
    /// Limited-information query access, the only right requested from OpenProcess.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessMemoryCountersEx2 {
        public uint Size;
        public uint PageFaultCount;
        public nuint PeakWorkingSetSize;
        public nuint WorkingSetSize;
        public nuint QuotaPeakPagedPoolUsage;
        public nuint QuotaPagedPoolUsage;
        public nuint QuotaPeakNonPagedPoolUsage;
        public nuint QuotaNonPagedPoolUsage;
        public nuint PagefileUsage;
        public nuint PeakPagefileUsage;
        public nuint PrivateUsage;
        public nuint PrivateWorkingSetSize;
        public ulong SharedCommitUsage;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", EntryPoint = "K32GetProcessMemoryInfo", SetLastError = true)]
    private static extern bool GetProcessMemoryInfo(nint process, ref ProcessMemoryCountersEx2 counters, uint size);

    public Func<Task<IReadOnlyList<int>>>? BrowserProcessIds { get; set; }

    public async Task<MemorySample> SampleAsync() {
        long host = ReadProcess(Environment.ProcessId);
        long browser = 0;
        bool measured = false;
        try {
            if (BrowserProcessIds is not null)
                foreach (int pid in (await BrowserProcessIds()).Distinct()) {
                    if (pid == Environment.ProcessId)
                        continue;
                    browser += ReadProcess(pid);
                    measured = true;
                }
        } catch (Exception) { /* Host memory remains a valid measurement. */ }
        return new MemorySample(host, browser, measured);
    }

    private static long ReadProcess(int processId) {
        nint handle = OpenProcess(ProcessQueryLimitedInformation, false, (uint)processId);
        if (handle != nint.Zero) {
            try {
                var counters = new ProcessMemoryCountersEx2 { Size = (uint)Marshal.SizeOf<ProcessMemoryCountersEx2>() };
                // Only PrivateWorkingSetSize is used, converted from the native size to long
                // bytes.
                if (GetProcessMemoryInfo(handle, ref counters, counters.Size)) return (long)counters.PrivateWorkingSetSize;
            } catch (Exception) { /* Fall back to the managed process count below. */ }
            finally { CloseHandle(handle); }
        }
        // The fallback reports the full working set, shared pages included, so it can read higher
        // than the native path; an exited or inaccessible process yields 0.
        try { using Process process = Process.GetProcessById(processId); return process.WorkingSet64; }
        catch (Exception) { return 0; }
    }
}
