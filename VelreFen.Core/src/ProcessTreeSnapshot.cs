using System.Runtime.InteropServices;
using System.Text;

namespace VelreFen.Core;

/// <summary>
/// The Windows process list with parent ids, full paths and creation times (Toolhelp32). Elsewhere,
/// or when the list can't be read, it is empty: callers read an empty snapshot as "no result".
/// </summary>
public static class ProcessTreeSnapshot
{
    private const uint SnapProcess = 0x2;
    private const uint QueryLimitedInformation = 0x1000;
    private static readonly IntPtr InvalidHandle = new(-1);

    public static IReadOnlyDictionary<int, RunningProcess> Capture()
    {
        var processes = new Dictionary<int, RunningProcess>();
        if (!OperatingSystem.IsWindows())
        {
            return processes;
        }

        try
        {
            var snapshot = CreateToolhelp32Snapshot(SnapProcess, 0);
            if (snapshot == InvalidHandle)
            {
                return processes;
            }

            try
            {
                var entry = new ProcessEntry { Size = (uint)Marshal.SizeOf<ProcessEntry>() };
                for (var more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
                {
                    var id = (int)entry.ProcessId;
                    var (path, createdAt) = ReadProcess(id);
                    processes[id] = new RunningProcess(id, (int)entry.ParentProcessId, path,
                        Path.GetFileNameWithoutExtension(entry.ExeFile), createdAt);
                }
            }
            finally
            {
                CloseHandle(snapshot);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or ExternalException)
        {
            DiagnosticsLog.Warn("Process snapshot failed: " + ex.Message);
            processes.Clear();
        }

        return processes;
    }

    /// <summary>
    /// Windows reuses process ids, so a "parent" that started after its child is another process
    /// that took the exited parent's id. An unknown time (0) gives the benefit of the doubt.
    /// </summary>
    public static bool IsPlausibleParent(RunningProcess parent, RunningProcess child) =>
        parent.CreatedAt == 0 || child.CreatedAt == 0 || parent.CreatedAt <= child.CreatedAt;

    public static uint? GetWindowsSessionId(int processId) =>
        OperatingSystem.IsWindows() && ProcessIdToSessionId((uint)processId, out var session) ? session : null;

    /// <summary>
    /// Protected and other users' processes refuse the query; they keep a null path and time 0.
    /// </summary>
    private static (string? Path, long CreatedAt) ReadProcess(int processId)
    {
        var handle = OpenProcess(QueryLimitedInformation, false, (uint)processId);
        if (handle == IntPtr.Zero)
        {
            return (null, 0);
        }

        try
        {
            var buffer = new StringBuilder(1024);
            var size = (uint)buffer.Capacity;
            var path = QueryFullProcessImageNameW(handle, 0, buffer, ref size) ? buffer.ToString(0, (int)size) : null;
            // GetProcessTimes fills FILETIMEs, which are already UTC file times.
            var createdAt = GetProcessTimes(handle, out var creation, out _, out _, out _) ? creation : 0;
            return (path, createdAt);
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public IntPtr DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(IntPtr process, uint flags, StringBuilder name, ref uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(IntPtr process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
