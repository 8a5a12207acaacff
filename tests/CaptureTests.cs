/*
 * Exercises the --capture mode end to end: each test opens an xterm, gets its list entry via
 * Caller.Listed, and passes its pid and listed start value to a capture child. Status comes as
 * JSON lines on standard error, audio as raw bytes on standard output, and a line on standard
 * input stops the capture.
 */
using System;
using System.IO;
using Xunit;

public class CaptureTests
{
    static byte[] Read(Stream stream, int count)
    {
        var bytes = new byte[count];
        // Read may return fewer bytes than asked, so this loops until count arrive; a zero return
        // means the stream ended early and fails the test instead of looping forever.
        for (int done = 0, read; done < count; done += read)
            Assert.NotEqual(0, read = stream.Read(bytes, done, count - done));
        return bytes;
    }

    [Fact]
    public void StreamsTheTargetsAudioThenSilenceUntilALine()
    {
        var xterm = Caller.Xterm("Playing");
        var entry = Caller.Listed(xterm);
        // 24000 / 4 * 2 gives 12000 bytes, that is 6000 16-bit samples.
        var audio = new byte[24000 / 4 * 2];
        // Samples run 1 to 6000, none zero, so they can't be mistaken for the silence that
        // follows.
        for (int i = 0; i < audio.Length; i += 2) BitConverter.GetBytes((short)(i / 2 + 1)).CopyTo(audio, i);
        string file = Path.Combine(Caller.Audio, xterm.Id + ".pcm");
        File.WriteAllBytes(file, audio);
        try
        {
            using (var capture = Caller.Start("--capture", xterm.Id.ToString(), (string)entry["started"]))
            {
                Assert.Equal("{\"state\":\"ready\",\"pid\":" + xterm.Id + ",\"rate\":24000}", capture.StandardError.ReadLine());
                Assert.Equal(audio, Read(capture.StandardOutput.BaseStream, audio.Length));
                Assert.Equal(new byte[4800], Read(capture.StandardOutput.BaseStream, 4800));
                capture.StandardInput.WriteLine();
                // Draining standard output lets the child finish its writes and exit.
                capture.StandardOutput.BaseStream.CopyTo(Stream.Null);
                capture.WaitForExit();
                Assert.Equal(0, capture.ExitCode);
            }
        }
        finally { File.Delete(file); xterm.Kill(); xterm.WaitForExit(); }
    }

    [Fact]
    public void ReportsThatTheTargetExited()
    {
        var xterm = Caller.Xterm("Closing");
        using (var capture = Caller.Start("--capture", xterm.Id.ToString(), (string)Caller.Listed(xterm)["started"]))
        {
            // Output is drained in the background so pending audio can't fill the pipe while the
            // test waits on standard error.
            capture.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            Assert.StartsWith("{\"state\":\"ready\"", capture.StandardError.ReadLine());
            xterm.Kill(); xterm.WaitForExit();
            Assert.Equal("{\"state\":\"target-exited\"}", capture.StandardError.ReadLine());
            capture.WaitForExit();
            Assert.Equal(0, capture.ExitCode);
        }
    }

    [Fact]
    public void RefusesWrongArgumentsAndAStaleStart()
    {
        var xterm = Caller.Xterm("Listed");
        try
        {
            long started = long.Parse((string)Caller.Listed(xterm)["started"]);
            // Omitting the start value is a usage error with exit code 2.
            using (var capture = Caller.Start("--capture", xterm.Id.ToString()))
            {
                capture.WaitForExit();
                Assert.Equal(2, capture.ExitCode);
            }
            // A start value an hour before the listed one is refused with an error line and exit
            // code 1.
            using (var capture = Caller.Start("--capture", xterm.Id.ToString(), (started - TimeSpan.TicksPerHour).ToString()))
            {
                Assert.Equal("{\"state\":\"error\",\"code\":\"0x80131509\"}", capture.StandardError.ReadLine());
                capture.WaitForExit();
                Assert.Equal(1, capture.ExitCode);
            }
        }
        finally { xterm.Kill(); xterm.WaitForExit(); }
    }
}
