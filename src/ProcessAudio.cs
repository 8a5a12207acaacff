/*
 * Lists processes that own visible titled windows as JSON, or streams one process's audio output
 * to standard output as raw 16-bit mono samples. Main picks the mode from the arguments. List
 * pairs each process id with a window title and a start time, and Capture uses that start time to
 * confirm the target before it asks for a loopback audio client for that pid. The request
 * completes asynchronously through a Completion object, and Capture then copies packets to stdout
 * until a stdin line arrives or the target exits. Status and errors go to stderr, one JSON object
 * per line, and the static stop flag is shared between the capture loop and a stdin-watching
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public static partial class ProcessAudio
{
    /// <summary>
    /// Receives the outcome of the asynchronous activation, possibly on another thread. Done is set
    /// in finally, so the waiter in Capture is released even when GetActivateResult throws. The
    /// method always returns 0, and the real outcome is read from Result.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class Completion : ICompletion, IAgile
    {
        public object Instance;
        public int Result;
        public ManualResetEvent Done = new ManualResetEvent(false);
        public int ActivateCompleted(IOperation operation)
        {
            try
            {
                object instance;
                int status;
                int hr = operation.GetActivateResult(out status, out instance);
                // A failing call keeps its own HRESULT; otherwise the activation status is stored,
                // which may itself be negative and is checked by Capture.
                Result = hr < 0 ? hr : status;
                Instance = instance;
            }
            catch (Exception e)
            {
                Result = e.HResult;
            }
            finally
            {
                Done.Set();
            }
            return 0;
        }
    }

    /// <summary>
    /// Copied into unmanaged memory and passed through Variant.Data, so the field order and types
    /// fix its layout.
    /// </summary>
    public struct Activation
    {
        public int Type;
        public uint Pid;
        public int Mode;
    }

    /// <summary>
    /// Volatile because the stdin thread writes it and the capture loop reads it without a lock.
    /// </summary>
    static volatile bool stop;
    /// <summary>
    /// Pack = 2 gives 2+2+4+4+2+2+2 = 18 bytes with no trailing padding, where default packing
    /// would round it to 20.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct Wave
    {
        public ushort Tag;
        public ushort Channels;
        public uint Rate;
        public uint Bytes;
        public ushort Align;
        public ushort Bits;
        public ushort Extra;
    }
    /// <summary>
    /// Explicit offsets put Size at 8 and the pointer at 16, so a 64-bit pointer fits inside the 24
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public struct Variant
    {
        [FieldOffset(0)] public ushort Type;
        [FieldOffset(8)] public uint Size;
        [FieldOffset(16)] public IntPtr Data;
    }
    /// <summary>
    /// Method order must match the interface's vtable, and PreserveSig hands back raw HRESULTs for
    /// Check.
    /// </summary>
    [ComImport, Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IClient
    {
        [PreserveSig] int Initialize(int mode, uint flags, long duration, long period, ref Wave format, IntPtr session);
        [PreserveSig] int GetBufferSize(out uint size);
        [PreserveSig] int GetStreamLatency(out long value);
        [PreserveSig] int GetCurrentPadding(out uint value);
        [PreserveSig] int IsFormatSupported(int mode, IntPtr format, out IntPtr closest);
        [PreserveSig] int GetMixFormat(out IntPtr format);
        [PreserveSig] int GetDevicePeriod(out long normal, out long minimum);
        [PreserveSig] int Start();
        [PreserveSig] int Stop();
        [PreserveSig] int Reset();
        [PreserveSig] int SetEventHandle(IntPtr handle);
        [PreserveSig] int GetService(ref Guid id, [MarshalAs(UnmanagedType.IUnknown)] out object service);
    }
    [ComVisible(true), Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICompletion
    {
        [PreserveSig] int ActivateCompleted(IOperation operation);
    }
    [ComVisible(true), Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAgile
    {
    }
    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOperation
    {
        [PreserveSig] int GetActivateResult(out int result, [MarshalAs(UnmanagedType.IUnknown)] out object instance);
    }
    [ComImport, Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICapture
    {
        [PreserveSig] int GetBuffer(out IntPtr data, out uint frames, out uint flags, out ulong devicePosition, out ulong qpc);
        [PreserveSig] int ReleaseBuffer(uint frames);
        [PreserveSig] int GetNextPacketSize(out uint frames);
    }
    [DllImport("Mmdevapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern int ActivateAudioInterfaceAsync(string device, ref Guid iid, ref Variant args, ICompletion callback, out IOperation operation);
    delegate bool EnumCallback(IntPtr window, IntPtr param);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumCallback callback, IntPtr param);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowText(IntPtr window, StringBuilder text, int count);
    /// <summary>
    /// Only negative HRESULTs throw, so non-zero success codes pass.
    /// </summary>
    static void Check(int hr) { if (hr < 0) Marshal.ThrowExceptionForHR(hr); }
    /// <summary>
    /// Flushing after each line lets a reader act on every status as soon as it is written.
    /// </summary>
    static void Report(object value) { Console.Error.WriteLine(new JavaScriptSerializer().Serialize(value)); Console.Error.Flush(); }
    static object[] List()
    {
        var titles = new Dictionary<uint, string>();
        // Returning true continues the enumeration, and only the first titled visible window seen
        // for a pid is kept.
        EnumWindows(delegate(IntPtr window, IntPtr param)
        {
            if (IsWindowVisible(window))
            {
                var text = new StringBuilder(512); GetWindowText(window, text, text.Capacity);
                if (text.Length > 0) { uint pid; GetWindowThreadProcessId(window, out pid); if (!titles.ContainsKey(pid)) titles[pid] = text.ToString(); }
            }
            return true;
        }, IntPtr.Zero);
        var items = new List<object>();
        // Processes that have exited or whose start time can't be read throw here and are skipped.
        // The UTC tick count is emitted as a string and is what Capture expects as its third
        // argument.
        foreach (uint id in titles.Keys) try { using (var p = Process.GetProcessById((int)id)) items.Add(new { pid = p.Id, name = p.ProcessName, title = titles[id], started = p.StartTime.ToUniversalTime().Ticks.ToString() }); } catch { }
        return items.ToArray();
    }
    static void Capture(int pid, string started)
    {
        using (var p = Process.GetProcessById(pid))
        {
            // Checks that the pid still belongs to the process that was listed, since a pid can be
            // reused after its process exits. The tick counts are compared within one second, because
            // a runtime may estimate the start time anew in each process, a few milliseconds apart.
            if (Math.Abs(p.StartTime.ToUniversalTime().Ticks - long.Parse(started)) >= TimeSpan.TicksPerSecond) throw new InvalidOperationException("Target changed");
            var activation = new Activation { Type = 1, Pid = (uint)pid, Mode = 0 };
            // Freed in the outer finally, after the client that used it has been released.
            IntPtr parameters = Marshal.AllocHGlobal(Marshal.SizeOf(activation));
            IClient client = null; object capture = null; IOperation operation = null;
            var completion = new Completion(); var ready = new AutoResetEvent(false);
            try
            {
                Marshal.StructureToPtr(activation, parameters, false);
                // Data points at the marshalled Activation, and Size is its byte count.
                var args = new Variant { Type = 65, Size = (uint)Marshal.SizeOf(activation), Data = parameters };
                Guid iid = typeof(IClient).GUID;
                Check(ActivateAudioInterfaceAsync("VAD\\Process_Loopback", ref iid, ref args, completion, out operation));
                if (!completion.Done.WaitOne(10000)) throw new TimeoutException();
                // Result is checked before the cast, so a failed activation throws here rather
                // than with a null client.
                Check(completion.Result); client = (IClient)completion.Instance;
                // Align = Channels × Bits / 8 = 1 × 16 / 8 = 2, and Bytes = Rate × Align = 24000 ×
                // 2 = 48000; changing the rate or channels needs both updated.
                var format = new Wave { Tag = 1, Channels = 1, Rate = 24000, Bytes = 48000, Align = 2, Bits = 16, Extra = 0 };
                Check(client.Initialize(0, 0x80060000u, 0, 0, ref format, IntPtr.Zero));
                Guid captureIid = typeof(ICapture).GUID; Check(client.GetService(ref captureIid, out capture));
                // The engine signals this auto-reset event when data is ready, which wakes the
                // wait in the loop.
                Check(client.SetEventHandle(ready.SafeWaitHandle.DangerousGetHandle()));
                Check(client.Start());
                Report(new { state = "ready", pid, rate = format.Rate });
                // Any input line, end of input or a read error sets stop. Making the thread a
                // background thread keeps it from holding the process open.
                new Thread(delegate()
                {
                    try { Console.ReadLine(); } catch { }
                    stop = true;
                }) { IsBackground = true }.Start();
                using (var stream = Console.OpenStandardOutput())
                {
                    while (!stop)
                    {
                        if (p.HasExited) { Report(new { state = "target-exited" }); break; }
                        // The 100 ms cap means the stop flag and target exit are still polled when
                        // no audio event arrives.
                        ready.WaitOne(100);
                        // Inner loop drains every pending packet before waiting again.
                        uint count; Check(((ICapture)capture).GetNextPacketSize(out count));
                        while (count > 0 && !stop)
                        {
                            IntPtr data; uint frames, flags; ulong position, timestamp;
                            Check(((ICapture)capture).GetBuffer(out data, out frames, out flags, out position, out timestamp));
                            try
                            {
                                // For example 480 frames × 2 bytes gives 960 bytes, and checked
                                // makes an overflowing size throw.
                                byte[] bytes = new byte[checked((int)frames * format.Align)];
                                // When the silent flag (2) is set, the array stays zeroed, so
                                // silence is still written and the stream keeps its timing.
                                if ((flags & 2u) == 0) Marshal.Copy(data, bytes, 0, bytes.Length);
                                stream.Write(bytes, 0, bytes.Length); stream.Flush();
                            }
                            finally { Check(((ICapture)capture).ReleaseBuffer(frames)); }
                            Check(((ICapture)capture).GetNextPacketSize(out count));
                        }
                    }
                }
            }
            finally
            {
                // The capture service is released before the client that produced it. KeepAlive
                // holds the callback object until the operation is released.
                if (client != null) client.Stop();
                if (capture != null) Marshal.ReleaseComObject(capture);
                if (client != null) Marshal.ReleaseComObject(client);
                if (operation != null) Marshal.ReleaseComObject(operation);
                Marshal.FreeHGlobal(parameters); GC.KeepAlive(completion); ready.Dispose();
            }
        }
    }
    /// <summary>
    /// The main thread blocks on events, and in an MTA the activation callback can arrive without
    /// message pumping.
    /// </summary>
    [MTAThread]
    public static int Main(string[] args)
    {
        try
        {
            if (args.Length == 1 && args[0] == "--list")
            {
                // UTF-8 without a byte order mark keeps non-ASCII titles intact. The list goes to
                // stdout, unlike status reports.
                Console.OutputEncoding = new UTF8Encoding(false); Console.Write(new JavaScriptSerializer().Serialize(List()));
                return 0;
            }
            // Exit codes: 2 for bad arguments, 1 for any exception, 0 on success.
            if (args.Length != 3 || args[0] != "--capture") return 2;
            Capture(int.Parse(args[1]), args[2]); return 0;
        }
        catch (Exception exception)
        {
            // X8 prints the HRESULT as eight hex digits of its two's complement, e.g. -2147467259
            // becomes 0x80004005.
            Report(new { state = "error", code = String.Format("0x{0:X8}", exception.HResult) });
            return 1;
        }
    }
}
