/*
 * The Windows pseudo-console. Start creates two pipes and a pseudo-console on them, then starts
 * the shell with the console in its attribute list; a reader thread raises OutputReceived for each
 * chunk the console writes, and a waiter raises Exited with the child's exit code. Dispose closes
 * the console, which ends the child, then the pipes and handles.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace PoshTerm.Pty;

public sealed class ConPty : IDisposable
{
    private IntPtr _hpc;
    private readonly FileStream _input, _output;
    private readonly IntPtr _process, _thread;
    private int _disposed;

    private Action<byte[], int>? _received;
    private Action<int>? _exited;
    private Thread? _reader;

    /// <summary>
    /// Raised on the reader thread with a buffer and the count of bytes in it; the reader starts
    /// with the first handler, so no output is read before anyone listens.
    /// </summary>
    public event Action<byte[], int>? OutputReceived
    {
        add
        {
            _received += value;
            if (_reader is not null) return;
            _reader = new Thread(ReadLoop) { IsBackground = true, Name = "ConPty reader" };
            _reader.Start();
        }
        remove => _received -= value;
    }

    /// <summary>Raised on a pool thread once the child has ended; the wait starts with the first handler.</summary>
    public event Action<int>? Exited
    {
        add { if (_exited is null) ThreadPool.QueueUserWorkItem(_ => WaitExit()); _exited += value; }
        remove => _exited -= value;
    }

    private ConPty(IntPtr hpc, FileStream input, FileStream output, IntPtr process, IntPtr thread)
    {
        _hpc = hpc; _input = input; _output = output; _process = process; _thread = thread;
    }

    /// <summary>
    /// Starts commandLine in workingDirectory with the given variables added to this process's
    /// environment.
    /// </summary>
    public static ConPty Start(string commandLine, string workingDirectory, IDictionary<string, string>? env, short cols, short rows)
    {
        if (!CreatePipe(out var inRead, out var inWrite, IntPtr.Zero, 0) || !CreatePipe(out var outRead, out var outWrite, IntPtr.Zero, 0))
            throw new Win32Exception();
        int hr = CreatePseudoConsole(new COORD { X = cols, Y = rows }, inRead, outWrite, 0, out var hpc);
        // The console holds its own copies of its pipe ends.
        inRead.Dispose(); outWrite.Dispose();
        if (hr != 0) throw new Win32Exception(hr);

        var size = IntPtr.Zero;
        InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
        var attrs = Marshal.AllocHGlobal(size);
        try
        {
            if (!InitializeProcThreadAttributeList(attrs, 1, 0, ref size)) throw new Win32Exception();
            const int PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = 0x20016;
            if (!UpdateProcThreadAttribute(attrs, 0, PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE, hpc, IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
                throw new Win32Exception();
            // STARTF_USESTDHANDLES with no handles keeps the child off this process's own std handles.
            var si = new STARTUPINFOEX { StartupInfo = { cb = Marshal.SizeOf<STARTUPINFOEX>(), dwFlags = 0x100 }, lpAttributeList = attrs };
            const uint EXTENDED_STARTUPINFO_PRESENT = 0x80000, CREATE_UNICODE_ENVIRONMENT = 0x400;
            if (!CreateProcess(null, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero, false,
                    EXTENDED_STARTUPINFO_PRESENT | CREATE_UNICODE_ENVIRONMENT, EnvironmentBlock(env), workingDirectory, ref si, out var pi))
            {
                var err = new Win32Exception();
                ClosePseudoConsole(hpc);
                inWrite.Dispose(); outRead.Dispose();
                throw err;
            }
            return new ConPty(hpc, new FileStream(inWrite, FileAccess.Write), new FileStream(outRead, FileAccess.Read), pi.hProcess, pi.hThread);
        }
        finally
        {
            DeleteProcThreadAttributeList(attrs);
            Marshal.FreeHGlobal(attrs);
        }
    }

    /// <summary>The current variables plus the extra ones, sorted and NUL-separated as Windows wants them.</summary>
    private static string EnvironmentBlock(IDictionary<string, string>? extra)
    {
        var all = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry e in Environment.GetEnvironmentVariables())
            all[(string)e.Key] = (string?)e.Value ?? "";
        foreach (var (k, v) in extra ?? new Dictionary<string, string>()) all[k] = v;
        return string.Concat(all.Select(kv => kv.Key + "=" + kv.Value + "\0")) + "\0";
    }

    private void ReadLoop()
    {
        var buf = new byte[64 * 1024];
        try
        {
            int n;
            while ((n = _output.Read(buf, 0, buf.Length)) > 0) _received?.Invoke(buf, n);
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    private void WaitExit()
    {
        WaitForSingleObject(_process, uint.MaxValue);
        GetExitCodeProcess(_process, out var code);
        _exited?.Invoke((int)code);
    }

    public void Write(string text) => Write(Encoding.UTF8.GetBytes(text));

    public void Write(byte[] bytes)
    {
        try { _input.Write(bytes, 0, bytes.Length); _input.Flush(); }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    public void Resize(short cols, short rows)
    {
        if (_hpc != IntPtr.Zero) ResizePseudoConsole(_hpc, new COORD { X = cols, Y = rows });
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        ClosePseudoConsole(_hpc);
        _hpc = IntPtr.Zero;
        _input.Dispose();
        _output.Dispose();
        CloseHandle(_thread);
        // The process handle stays open while the waiter may still use it.
        ThreadPool.QueueUserWorkItem(_ => { WaitForSingleObject(_process, 5000); CloseHandle(_process); });
    }

    [StructLayout(LayoutKind.Sequential)] private struct COORD { public short X, Y; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }
    [StructLayout(LayoutKind.Sequential)] private struct STARTUPINFOEX { public STARTUPINFO StartupInfo; public IntPtr lpAttributeList; }
    [StructLayout(LayoutKind.Sequential)] private struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, IntPtr attrs, int size);
    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(COORD size, SafeFileHandle input, SafeFileHandle output, uint flags, out IntPtr hpc);
    [DllImport("kernel32.dll")] private static extern int ResizePseudoConsole(IntPtr hpc, COORD size);
    [DllImport("kernel32.dll")] private static extern void ClosePseudoConsole(IntPtr hpc);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, nint attr, IntPtr value, nint size, IntPtr prev, IntPtr ret);
    [DllImport("kernel32.dll")] private static extern void DeleteProcThreadAttributeList(IntPtr list);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcess(string? app, StringBuilder commandLine, IntPtr procAttrs, IntPtr threadAttrs, bool inherit,
        uint flags, string environment, string directory, ref STARTUPINFOEX si, out PROCESS_INFORMATION pi);
    [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(IntPtr handle, uint ms);
    [DllImport("kernel32.dll")] private static extern bool GetExitCodeProcess(IntPtr process, out uint code);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
}
