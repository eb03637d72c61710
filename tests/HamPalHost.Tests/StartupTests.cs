/*
 * End-to-end tests that run the host as a separate process, one fresh Rig per test, and check what
 * it prints, what it saves to its settings file and what the simulated radio logs. Some tests use
 * Run, which passes command-line options and returns the output of a host expected to exit by
 * itself. Others use Start to keep a host running, then connect a client and wait for typed JSON
 * messages such as "status" or "error". Shutdown and restart are driven by a signal or by a client
 * message.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace HamPalHost.Tests;

/// <summary>The host's start, port and device choice, restart and shutdown, each on a host of its own.</summary>
public class StartupTests
{
    /// <summary>
    /// Bound to the C library's kill, so the Ctrl+C test sends signal 2 (SIGINT) straight to the
    /// host's process ID.
    /// </summary>
    [DllImport("libc")] private static extern int kill(int pid, int signal);

    [Fact]
    public void Help_prints_the_usage_with_the_settings_path()
    {
        using var rig = new Rig();
        var output = rig.Run("--help");
        Assert.Contains("Usage: HamPalHost [options]", output);
        Assert.Contains(rig.SettingsFile, output);
    }

    [Fact]
    public void List_audio_prints_the_devices_and_exits()
    {
        using var rig = new Rig();
        var output = rig.Run("--list-audio");
        Assert.Contains("(WaveIn) ===\n  [0] USB Audio CODEC", output);
        Assert.Contains("(WaveOut) ===\n  [0] USB Audio CODEC", output);
    }

    [Fact]
    public void Port_given_is_saved_and_found_again_by_its_ID_probe()
    {
        using var rig = new Rig();
        using (var host = rig.Start("--port", rig.Radio.Path, "--baud", "9600"))
        {
            // The settings are read only after the host is killed, so port and baud must already
            // be saved by the time a client gets its first status.
            rig.Connect().Next("status");
            host.Kill();
            host.WaitForExit();
        }
        var saved = JsonDocument.Parse(File.ReadAllText(rig.SettingsFile)).RootElement;
        Assert.Equal(rig.Radio.Path, saved.GetProperty("last_com_port").GetString());
        Assert.Equal(9600, saved.GetProperty("last_baud_rate").GetInt32());

        // A start with no options must fall back to the saved port, and the radio log must show
        // the ID query and its reply.
        rig.Start();
        using var client = rig.Connect();
        client.Next("status");
        rig.Printed("[Startup] Last-known port responded.");
        rig.Printed($"COM port:  {rig.Radio.Path} @ 9600");
        Assert.Contains("< ID;  > ID0670;", rig.Radio.Log);
    }

    [Fact]
    public void Silent_saved_port_and_nothing_found_prints_the_error_and_usage()
    {
        using var rig = new Rig();
        // Saves a path in the test directory that no radio answers on, so the last-known port
        // check fails.
        rig.SaveSettings($"{rig.Dir}/gone");
        var output = rig.Run();
        Assert.Contains("[Startup] Last-known port did not respond", output);
        Assert.Contains("[Error] Could not connect to an FT-991A.", output);
        Assert.Contains("Usage: HamPalHost", output);
    }

    [Fact]
    public void Auto_detect_passes_over_the_saved_port()
    {
        using var rig = new Rig();
        // The saved path is the working radio, yet connecting still fails, which shows
        // --auto-detect never tries the saved port.
        rig.SaveSettings(rig.Radio.Path);
        var output = rig.Run("--auto-detect");
        Assert.Contains("[Startup] --auto-detect requested", output);
        Assert.DoesNotContain("Last-known", output);
        Assert.Contains("[Error] Could not connect to an FT-991A.", output);
    }

    [Fact]
    public void Audio_name_with_no_match_prints_the_error_and_the_devices()
    {
        using var rig = new Rig();
        var output = rig.Run("--port", rig.Radio.Path, "--audio", "No Such Card");
        Assert.Contains("[Error] Could not find audio device matching \"No Such Card\"", output);
        Assert.Contains("[0] USB Audio CODEC", output);
    }

    [Fact]
    public void Power_on_reaches_the_radio_and_power_off_reports_it_off()
    {
        using var rig = new Rig();
        rig.Start("--port", rig.Radio.Path);
        using var client = rig.Connect();
        client.Send("""{"type":"power","action":"on"}""");
        // Until polls the condition; the label names what was awaited if it times out.
        Rig.Until(() => rig.Radio.Log.Contains("< PS1;"), "PS1");
        client.Send("""{"type":"power","action":"off"}""");
        // The predicate skips earlier status messages until one reports the radio off.
        client.Next("status", s => !s.GetProperty("radio_on").GetBoolean() && s.GetProperty("mode").GetString() == "OFF");
    }

    [Fact]
    public void Restart_tells_the_client_drops_PTT_and_starts_again()
    {
        using var rig = new Rig();
        rig.Start("--port", rig.Radio.Path);
        using (var client = rig.Connect())
        {
            client.Send("""{"type":"ptt","on":true}""");
            Rig.Until(() => rig.Radio.Tx, "PTT on");
            client.Send("""{"type":"restart"}""");
            Assert.Contains("restarting", client.Next("error").GetProperty("message").GetString());
            // Reading until end of stream waits for the host to close the connection, so PTT is
            // checked only after the restart tore things down.
            while (client.ReadLine() != null) { }
            Assert.False(rig.Radio.Tx);
        }
        // Connecting fails while the host restarts, so each failure counts as not ready, with a
        // longer 30-second limit.
        Rig.Until(() =>
        {
            try { using var client = rig.Connect(); client.Next("status"); return true; }
            catch (Exception) { return false; }
        }, "the restarted host", 30_000);
        rig.Printed("Restarting...");
    }

    [Fact]
    public void Ctrl_C_shuts_down_cleanly()
    {
        using var rig = new Rig();
        using var host = rig.Start("--port", rig.Radio.Path);
        using (var client = rig.Connect())
        {
            client.Next("status");
            client.Next("status"); // from the poll loop, which starts once Ctrl+C is handled
        }
        kill(host.Id, 2);
        // WaitForExit returns false if the host is still running after 15 seconds.
        Assert.True(host.WaitForExit(15_000));
        Assert.Equal(0, host.ExitCode);
        rig.Printed("Shutting down...");
    }
}
