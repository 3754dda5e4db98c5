using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GalvoLor.Launcher.Services;

/// <summary>The PC check's line: total CPU load, used / total physical RAM and the launcher's own RAM.
/// The CPU load covers the time since the previous reading (since boot for the first).</summary>
public sealed class ComputerStatus
{
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    private static long _idle, _total;

    public string Read()
    {
        var parts = new List<string>();
        if (GetSystemTimes(out var idle, out var kernel, out var user))
        {
            // Kernel time includes idle time.
            long total = kernel + user, idleDelta = idle - _idle, totalDelta = total - _total;
            (_idle, _total) = (idle, total);
            if (totalDelta > 0) parts.Add($"CPU {100.0 * (totalDelta - idleDelta) / totalDelta:0} %");
        }
        var memory = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (GlobalMemoryStatusEx(ref memory))
            parts.Add($"RAM {AppState.Bytes((long)(memory.TotalPhys - memory.AvailPhys))} / {AppState.Bytes((long)memory.TotalPhys)}");
        using var self = Process.GetCurrentProcess();
        parts.Add("Hub " + AppState.Bytes(self.WorkingSet64));
        return string.Join(" · ", parts);
    }
}
