using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Concentus;
using Concentus.Enums;
using RemoteRadioHost;

namespace HamPalHost.Tests;

/// <summary>One host, started with a 1 kHz tone on its capture input, serving the tests of a client's session.</summary>
public sealed class SessionHost : Rig
{
    public SessionHost()
    {
        // This must come before Start, which passes HAMPAL_AUDIO_IN only when the file exists.
        File.WriteAllBytes(AudioIn, SessionTests.ToBytes(SessionTests.Tone(1000, 48_000)));
        Start("--port", Radio.Path);
    }
}

public class SessionTests(SessionHost rig) : IClassFixture<SessionHost>
{
    private static void Check(Client client, string json, Func<bool> reached)
    {
        client.Send(json);
        Rig.Until(reached, json);
    }

    [Fact]
    public void Client_gets_status_and_memories_and_a_second_client_replaces_it()
    {
        using var first = rig.Connect();
        // The prefix is compared byte for byte, so "type" must be the first property of the first
        // line.
        Assert.StartsWith("{\"type\":\"status\"", first.ReadLine());
        first.Next("memories");

        // A line that is not JSON and an unknown type must not end the session: the freq command
        // after them still has to reach the radio.
        first.Send("not json");
        first.Send("""{"type":"warp"}""");
        Check(first, """{"type":"freq","vfo":"B","hz":21074000}""", () => rig.Radio.VfoB == 21_074_000);
        rig.Printed("[Net] Bad control message");
        rig.Printed("[Net] Unknown command type: \"warp\"");

        // EX001 is the first menu read, so one more "< EX001;" in the log shows that the snapshot
        // requested next has started.
        var reads = rig.Radio.Log.Count(l => l.StartsWith("< EX001;"));
        first.Send("""{"type":"get_settings"}"""); // keeps the first's reader busy until the second has keyed up
        Rig.Until(() => rig.Radio.Log.Count(l => l.StartsWith("< EX001;")) > reads, "the menus read");
        using var second = rig.Connect();
        // The replaced client gets an error and then its connection closes, so reading on makes
        // ReadLine return null, and Next throws EndOfStreamException.
        Assert.Contains("Another client connected", first.Next("error").GetProperty("message").GetString());
        Assert.Throws<EndOfStreamException>(() => first.Next("never"));
        second.Next("status");
        Check(second, """{"type":"ptt","on":true}""", () => rig.Radio.Tx);
        // The second client sent no get_settings, so this snapshot is the one begun for the first
        // client.
        second.Next("settings_snapshot");
        Thread.Sleep(200);
        // Tx is still on 200 ms after the first session ended, showing that its teardown did not
        // unkey the radio.
        Assert.True(rig.Radio.Tx, "the first's end dropped the second's PTT");
    }

    [Fact]
    public void Dropped_client_stops_the_keyer_and_drops_PTT()
    {
        var client = rig.Connect();
        client.Send("""{"type":"cwpaddle","dit":true,"dah":false}""");
        Rig.Until(() => rig.Radio.Tx, "key down");
        // The client disconnects with the dit paddle still held; the host has to key up by itself.
        client.Dispose();
        Rig.Until(() => !rig.Radio.Tx, "key up");
        // If the count of key-downs stays the same over 500 ms, the keyer has stopped; merely
        // waiting for key-up could fall in a gap between elements.
        var sent = rig.Radio.Log.Count(l => l == "< TX1;");
        Thread.Sleep(500);
        Assert.Equal(sent, rig.Radio.Log.Count(l => l == "< TX1;"));
    }

    [Fact]
    public void Status_carries_the_radio_state_and_five_frequency_changes_are_a_scan()
    {
        // Locking the radio takes the same lock that Serve holds around Handle, so a poll cannot
        // see only part of this assignment. Expected mappings: mode 'C' reads as "DATA-U", Tone
        // "12" as ctcss_tone 12, Dcs "023" as dcs_code 23, and Nb 1 and Atu 1 as true. Meter 20 is
        // below Squelch 40, so BY answers 0 and busy is false.
        lock (rig.Radio)
            (rig.Radio.VfoA, rig.Radio.Mode, rig.Radio.Memory, rig.Radio.Squelch, rig.Radio.Meter, rig.Radio.Shift,
             rig.Radio.Offset, rig.Radio.Nb, rig.Radio.Agc, rig.Radio.Ctcss, rig.Radio.Tone, rig.Radio.Dcs, rig.Radio.Atu) =
                (50_313_000, 'C', true, 40, 20, 2, 1_000_000, 1, 2, 1, "12", "023", 1);
        using var client = rig.Connect();
        // three of them, so at least two come from polls (one may be the status on connect): the host saw it stay
        var status = default(JsonElement);
        for (int i = 0; i < 3; i++)
            status = client.Next("status", s => s.GetProperty("freq_a").GetInt64() == 50_313_000);
        var expected = $$"""
            {"type":"status","freq_a":50313000,"freq_b":{{rig.Radio.VfoB}},"tx":false,"mode":"DATA-U","scanning":false,
             "squelch":40,"txpower":{{rig.Radio.Power}},"radio_on":true,"smeter":20,"memory_mode":true,"nb":true,
             "nr":{{(rig.Radio.Nr == 1 ? "true" : "false")}},"agc":2,"shift_dir":2,"shift_offset":1000000,"busy":false,
             "ctcss_mode":1,"ctcss_tone":12,"dcs_code":23,"atu":true}
            """;
        // Both sides are re-serialized, so whitespace in the expected text does not count, while
        // property order and values do.
        Assert.Equal(JsonSerializer.Serialize(JsonDocument.Parse(expected).RootElement), JsonSerializer.Serialize(status));

        var changes = 0;
        long last = 50_313_000;
        // From here each IF read moves VFO A by 25 kHz, for example 50,313,000 to 50,338,000.
        // changes counts frequency changes across status lines up to and including the first line
        // that reports scanning, and that count must be exactly five.
        rig.Radio.Scanning = true;
        client.Next("status", s =>
        {
            var freq = s.GetProperty("freq_a").GetInt64();
            if (freq != last) changes++;
            last = freq;
            return s.GetProperty("scanning").GetBoolean();
        });
        Assert.Equal(5, changes);
        Check(client, """{"type":"scan","on":false}""", () => !rig.Radio.Scanning);
        client.Next("status", s => !s.GetProperty("scanning").GetBoolean());
    }

    [Fact]
    public void Tuning_reaches_the_radio()
    {
        using var client = rig.Connect();
        var radio = rig.Radio;
        Check(client, """{"type":"freq","vfo":"A","hz":7074000}""", () => radio.VfoA == 7_074_000);
        Check(client, """{"type":"freq","vfo":"B","hz":14195000}""", () => radio.VfoB == 14_195_000);
        // "lsb" is sent to the radio as mode '1'.
        Check(client, """{"type":"mode","mode":"lsb"}""", () => radio.Mode == '1');
        // The swap is checked against the values set just above: A gets 14,195,000 and B gets
        // 7,074,000.
        Check(client, """{"type":"vfo_swap"}""", () => radio.VfoA == 14_195_000 && radio.VfoB == 7_074_000);
        var memory = radio.Memory;
        Check(client, """{"type":"vfo_mode"}""", () => radio.Memory != memory);
        // Channel 1 of the radio's memories holds 145.5 MHz, so recall must move VFO A there.
        Check(client, """{"type":"memory_recall","channel":1}""", () => radio.Channel == 1 && radio.VfoA == 145_500_000);
        Check(client, """{"type":"scan","on":true}""", () => radio.Scanning);
        client.Next("status", s => s.GetProperty("scanning").GetBoolean());
        Check(client, """{"type":"scan","on":false}""", () => !radio.Scanning);
    }

    [Fact]
    public void Transmit_keys_the_radio_and_caps_its_power_by_band()
    {
        using var client = rig.Connect();
        Check(client, """{"type":"ptt","on":true}""", () => rig.Radio.Tx);
        Check(client, """{"type":"ptt","on":false}""", () => !rig.Radio.Tx);
        // A 1 W request raises the radio's power setting to 5, and a 150 W request lowers it to
        // 100.
        Check(client, """{"type":"txpower","watts":1}""", () => rig.Radio.Power == 5);
        Check(client, """{"type":"txpower","watts":150}""", () => rig.Radio.Power == 100);
        client.Send("""{"type":"freq","vfo":"A","hz":145000000}""");
        client.Next("status", s => s.GetProperty("freq_a").GetInt64() == 145_000_000);
        client.Next("status"); // a poll's: the one on connect may have read 145 MHz too
        // At 145 MHz a 100 W request is sent as PC050, and after the FA command for 145 MHz the
        // log must hold no PC100.
        Check(client, """{"type":"txpower","watts":100}""", () => rig.Radio.Log.Contains("< PC050;"));
        Assert.DoesNotContain("< PC100;", rig.Radio.Log.SkipWhile(l => l != "< FA145000000;"));
    }

    [Fact]
    public void Receive_controls_reach_the_radio()
    {
        using var client = rig.Connect();
        // A level of 300 is limited to 255.
        Check(client, """{"type":"squelch","level":300}""", () => rig.Radio.Squelch == 255);
        Check(client, """{"type":"nb","on":true}""", () => rig.Radio.Nb == 1);
        Check(client, """{"type":"nr","on":true}""", () => rig.Radio.Nr == 1);
        Check(client, """{"type":"agc","mode":1}""", () => rig.Radio.Agc == 1);
        client.Next("status", s => s.GetProperty("squelch").GetInt32() == 255 && s.GetProperty("nr").GetBoolean()
            && s.GetProperty("agc").GetInt32() == 1);
    }

    [Fact]
    public void Antenna_and_repeater_settings_reach_the_radio()
    {
        using var client = rig.Connect();
        Check(client, """{"type":"atu","on":false}""", () => rig.Radio.Atu == 0);
        Check(client, """{"type":"tune"}""", () => rig.Radio.Atu == 1 && rig.Radio.Log.Contains("< AC002;"));
        Check(client, """{"type":"shift","direction":1,"offset":5000000}""", () => rig.Radio.Shift == 1 && rig.Radio.Offset == 5_000_000);
        // Direction 0 changes only the shift; the log shows that the 600 kHz offset was never
        // written.
        Check(client, """{"type":"shift","direction":0,"offset":600000}""", () => rig.Radio.Shift == 0);
        Assert.DoesNotContain("< OF000600000;", rig.Radio.Log);
        // Tone index 9 is written as two digits, "09"; mode 3 with 23 writes the DCS code as three
        // digits, "023".
        Check(client, """{"type":"ctcss","mode":2,"tone":9}""", () => rig.Radio.Ctcss == 2 && rig.Radio.Tone == "09");
        Check(client, """{"type":"ctcss","mode":3,"tone":23}""", () => rig.Radio.Ctcss == 3 && rig.Radio.Dcs == "023");
    }

    [Fact]
    public void CW_keys_at_the_set_speed_and_sends_text_in_chunks()
    {
        using var client = rig.Connect();
        Check(client, """{"type":"cwkey","down":true}""", () => rig.Radio.Tx);
        Check(client, """{"type":"cwkey","down":false}""", () => !rig.Radio.Tx);
        Check(client, """{"type":"cwpitch","hz":600}""", () => rig.Radio.Pitch == 600);
        Check(client, """{"type":"cwspeed","wpm":60}""", () => rig.Radio.Speed == 60);

        var before = rig.Radio.Log.Count(l => l == "< TX1;");
        // With both paddles held, the keyer alternates dits and dahs; the clock measures from the
        // first key-down to the fifth.
        client.Send("""{"type":"cwpaddle","dit":true,"dah":true}""");
        Rig.Until(() => rig.Radio.Log.Count(l => l == "< TX1;") > before, "the first element");
        var clock = Stopwatch.StartNew();
        Rig.Until(() => rig.Radio.Log.Count(l => l == "< TX1;") >= before + 5, "five elements");
        clock.Stop();
        client.Send("""{"type":"cwpaddle","dit":false,"dah":false}""");
        // two dits and two dahs with their gaps take 12 dots: 240 ms at 60 WPM, 960 ms at the keyer's first 15
        Assert.InRange(clock.ElapsedMilliseconds, 150, 600);

        // The text is uppercased, '!', '<' and '>' are dropped, and it goes out as two KY
        // commands: the first 24 characters, "CQ CQ DE N0CALL N0CALL K", and then " 73 GL" with
        // its leading space.
        Check(client, """{"type":"cwtext","text":"cq cq de n0call! n0call <k> 73 gl"}""", () => rig.Radio.CwSent.Count >= 2);
        Assert.Equal(["CQ CQ DE N0CALL N0CALL K", " 73 GL"], rig.Radio.CwSent.TakeLast(2));
    }

    [Fact]
    public void Settings_snapshot_reads_every_menu_and_a_write_is_padded_to_the_width_read()
    {
        using var client = rig.Connect();
        // Gives menu 030 a two-digit value, so the later write of "7" must arrive padded as "07";
        // the radio changes a menu only when the new value has the same width.
        rig.Radio.Menus["030"] = "05";
        client.Send("""{"type":"get_settings"}""");
        var settings = client.Next("settings_snapshot").GetProperty("settings").EnumerateArray().ToList();
        // Menus 001 to 153 read back with their values, and 154, which the radio answers with "?",
        // is the only entry marked as an error.
        Assert.Equal(154, settings.Count);
        Assert.All(settings.Take(153), s => Assert.Equal(rig.Radio.Menus[s.GetProperty("id").GetString()!], s.GetProperty("value").GetString()));
        Assert.Equal(["154"], settings.Where(s => s.GetProperty("error").GetBoolean()).Select(s => s.GetProperty("id").GetString()));
        Check(client, """{"type":"set_setting","id":"030","value":"7"}""", () => rig.Radio.Menus["030"] == "07");
        // a menu whose width was never read is sent as given
        Check(client, """{"type":"set_setting","id":"154","value":"7"}""", () => rig.Radio.Log.Any(l => l.StartsWith("< EX1547;")));
    }

    [Fact]
    public void Memories_are_sent_on_connect()
    {
        using var client = rig.Connect();
        // Channel 5's empty tag is reported as "CH 05", mode '4' as FM and '2' as USB; the radio's
        // 12-character tags arrive without their padding.
        Assert.Equal("""
            [{"channel":1,"tag":"CALLING","hz":145500000,"mode":"FM"},{"channel":2,"tag":"FT8 40M","hz":7074000,"mode":"USB"},{"channel":5,"tag":"CH 05","hz":14230000,"mode":"USB"}]
            """, JsonSerializer.Serialize(client.Next("memories").GetProperty("presets")));
    }

    [Fact]
    public void Captured_audio_reaches_the_client_as_Opus()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Split yields one more piece than the text has matches, so equal counts mean every client
        // that connected has since disconnected.
        Rig.Until(() => rig.Output.Split("[Net] Client connected").Length == rig.Output.Split("[Net] Client disconnected").Length, "no client");
        udp.Client.ReceiveTimeout = 500;
        udp.Send(new byte[4], 4, new IPEndPoint(IPAddress.Loopback, rig.Udp));
        IPEndPoint? sender = null;
        Assert.Throws<SocketException>(() => udp.Receive(ref sender)); // only the control client's host gets audio

        using var client = rig.Connect();
        client.Next("status");
        udp.Client.ReceiveTimeout = 5000;
        // Once a control client is connected, this socket's 4-byte datagram is answered with audio
        // packets.
        udp.Send(new byte[4], 4, new IPEndPoint(IPAddress.Loopback, rig.Udp));
        var decoder = OpusCodecFactory.CreateDecoder(48_000, 1);
        var pcm = new List<short>();
        int? last = null;
        for (int i = 0; i < 50; i++)
        {
            IPEndPoint? from = null;
            var packet = udp.Receive(ref from);
            // The first two bytes hold a big-endian sequence number that must rise by one,
            // wrapping at 65,536. The Opus data starts at byte 4, and each frame is 480 samples,
            // 10 ms at 48 kHz.
            var seq = packet[0] << 8 | packet[1];
            if (last != null) Assert.Equal((last + 1) & 0xFFFF, seq);
            last = seq;
            var frame = new short[480];
            decoder.Decode(packet.AsSpan(4), frame, 480, false);
            pcm.AddRange(frame);
        }
        // Of the 24,000 decoded samples, the first 4,800 (100 ms) are skipped before the frequency
        // is measured.
        Assert.InRange(Frequency(pcm.Skip(4800).ToArray()), 950, 1050);
    }

    [Fact]
    public void Audio_from_the_client_is_played_out()
    {
        using var client = rig.Connect();
        client.Next("status");
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var encoder = OpusCodecFactory.CreateEncoder(48_000, 1, OpusApplication.OPUS_APPLICATION_AUDIO);
        // 25 frames of 480 samples, 250 ms of a 600 Hz tone, each sent as its own packet with
        // sequence number i.
        var tone = Tone(600, 480 * 25);
        // out.raw grows across tests, so only the bytes after its current length are examined.
        var start = new FileInfo(rig.AudioOut).Length;
        for (int i = 0; i < 25; i++)
        {
            var opus = new byte[512];
            var length = encoder.Encode(tone.AsSpan(i * 480, 480), 480, opus, opus.Length);
            var packet = AudioProtocol.BuildPacket((ushort)i, 0, opus, 0, length);
            udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, rig.Udp));
        }
        short[] played = [];
        Rig.Until(() =>
        {
            using var file = new FileStream(rig.AudioOut, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var bytes = new byte[file.Length - start];
            file.Position = start;
            file.ReadExactly(bytes);
            var samples = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 2);
            // Zero samples are dropped, then quiet samples below a magnitude of 2000 are trimmed
            // from both ends; the result stays reversed, which does not change its crossing count.
            // More than 9,600 samples, 200 ms, must remain.
            played = samples.Where(s => s != 0).SkipWhile(s => Math.Abs((int)s) < 2000).Reverse().SkipWhile(s => Math.Abs((int)s) < 2000).ToArray();
            return played.Length > 9600;
        }, "the tone played out");
        Assert.InRange(Frequency(played), 570, 630); // the gaps the player filled with zeros left out
    }

    /// <summary>
    /// Amplitude 8000 at a fixed 48 kHz sample rate, so Tone(1000, 48000) is exactly one second of
    /// a 1 kHz tone.
    /// </summary>
    public static short[] Tone(int hz, int samples) =>
        Enumerable.Range(0, samples).Select(i => (short)(8000 * Math.Sin(2 * Math.PI * hz * i / 48_000))).ToArray();

    /// <summary>
    /// BlockCopy writes the samples in the machine's own byte order.
    /// </summary>
    public static byte[] ToBytes(short[] samples)
    {
        var bytes = new byte[samples.Length * 2];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>The frequency of a tone, from its rising zero crossings.</summary>
    private static double Frequency(short[] samples) =>
        Enumerable.Range(1, samples.Length - 1).Count(i => samples[i - 1] < 0 && samples[i] >= 0) * 48_000.0 / samples.Length;
}
