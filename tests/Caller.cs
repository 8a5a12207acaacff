using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// Runs ProcessAudio.exe under Mono as a child process, as its caller does; the stand-ins come from
/// LD_LIBRARY_PATH and the X display from DISPLAY, both set by the README's test command.
/// </summary>
static class Caller
{
    /// <summary>The LOOPBACK_AUDIO folder, where a target's audio is its pid's .pcm file.</summary>
    public static readonly string Audio = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ProcessAudio.Tests")).FullName;

    public static Process Start(params string[] args)
    {
        var start = new ProcessStartInfo("mono", "\"" + typeof(ProcessAudio).Assembly.Location + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.EnvironmentVariables["LOOPBACK_AUDIO"] = Audio;
        return Process.Start(start);
    }

    public static Process Xterm(string title)
    {
        return Process.Start(new ProcessStartInfo("xterm", "-T \"" + title + "\"") { UseShellExecute = false });
    }

    /// <summary>Runs --list, which must exit 0 with JSON that starts at its first byte.</summary>
    public static Dictionary<string, object>[] List()
    {
        using (var list = Start("--list"))
        {
            var output = new MemoryStream();
            list.StandardOutput.BaseStream.CopyTo(output);
            list.WaitForExit();
            Assert.Equal(0, list.ExitCode);
            byte[] bytes = output.ToArray();
            Assert.Equal((byte)'[', bytes[0]);
            var entries = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(bytes));
            return ((object[])entries).Cast<Dictionary<string, object>>().ToArray();
        }
    }

    /// <summary>The entry of a process, once its window is on the display.</summary>
    public static Dictionary<string, object> Listed(Process process)
    {
        for (int tries = 0; tries < 100; tries++, Thread.Sleep(100))
            foreach (var entry in List())
                if ((int)entry["pid"] == process.Id) return entry;
        throw new TimeoutException("No window of " + process.Id);
    }
}
