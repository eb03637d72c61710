/*
 * Test harness that runs the host on a throwaway setup. A Rig makes a temporary folder, picks free
 * loopback ports and starts a StandInRadio whose link lies inside that folder. Start then launches
 * the host executable from HostDir with those ports and collects everything it prints into one
 * shared buffer. Tests wait on that buffer through Printed or Until, and they talk to the host
 * through Client, which exchanges JSON lines over TCP. Field initializers run before the
 * constructor body, so Dir and both ports exist before the radio is created.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using RadioStandIn;

namespace HamPalHost.Tests;

/// <summary>
/// A temporary folder (settings, audio files), free ports and the stand-in radio, and the host's own
/// executable started on them as the README starts it. Dispose ends every host on this rig's TCP port,
/// the relaunched ones too.
/// </summary>
public class Rig : IDisposable
{
    /// <summary>
    /// The host's folder comes from an assembly metadata attribute keyed "HostDir"; Single throws
    /// if the attribute is missing or appears twice, which fails every use of Rig.
    /// </summary>
    public static readonly string HostDir = typeof(Rig).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "HostDir").Value!;

    public readonly string Dir = Directory.CreateTempSubdirectory("hampal-").FullName;
    /// <summary>
    /// FreePort binds the unbound listener socket to loopback port 0 so the system picks a port,
    /// reads that port and closes the socket, so the host can bind it itself.
    /// </summary>
    public readonly int Tcp = FreePort(new TcpListener(IPAddress.Loopback, 0).Server);
    /// <summary>
    /// UdpClient(0) is already bound when constructed, so FreePort skips its Bind call and only
    /// reads the port.
    /// </summary>
    public readonly int Udp = FreePort(new UdpClient(0).Client);
    public readonly StandInRadio Radio;
    private readonly StringBuilder _output = new();
    private readonly List<Process> _hosts = [];

    public Rig()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "config"));
        // The radio's pseudo-terminal is linked at Dir/ft991a; tests pass Radio.Path to the host
        // as --port.
        Radio = new StandInRadio(Path.Combine(Dir, "ft991a"));
    }

    /// <summary>
    /// Locked because OutputDataReceived appends from a background thread while tests read.
    /// </summary>
    public string Output { get { lock (_output) return _output.ToString(); } }
    public string SettingsFile => Path.Combine(Dir, "config", "HamPalHost", "settings.json");
    public string AudioIn => Path.Combine(Dir, "in.raw");
    public string AudioOut => Path.Combine(Dir, "out.raw");

    private static int FreePort(Socket socket)
    {
        using (socket)
        {
            if (!socket.IsBound) socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)socket.LocalEndPoint!).Port;
        }
    }

    public void SaveSettings(string port)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, $"{{\"last_com_port\":\"{port}\"}}");
    }

    public Process Start(params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(HostDir, "HamPalHost")) { RedirectStandardOutput = true };
        // The caller's arguments come first and the fixed --tcp, --udp and --poll 100 follow, so
        // every host this rig starts uses the rig's own ports.
        foreach (var arg in args.Concat(["--tcp", $"{Tcp}", "--udp", $"{Udp}", "--poll", "100"]))
            info.ArgumentList.Add(arg);
        info.Environment["LD_PRELOAD"] = Path.Combine(HostDir, "ptymodem.so");
        // Points the config root at the rig's folder, the same root under which SettingsFile lies.
        info.Environment["XDG_CONFIG_HOME"] = Path.Combine(Dir, "config");
        info.Environment["HAMPAL_AUDIO_OUT"] = AudioOut;
        // HAMPAL_AUDIO_IN is set only when in.raw already exists, so the audio file must be
        // written before Start; when unset, the audio capture in WinMmAudio delivers silence.
        // HAMPAL_AUDIO_OUT is always set, so played audio is appended to out.raw.
        if (File.Exists(AudioIn)) info.Environment["HAMPAL_AUDIO_IN"] = AudioIn;
        var process = new Process { StartInfo = info };
        // At end of stream e.Data is null, and AppendLine(null) adds just a line break.
        process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        process.Start();
        // Asynchronous reading can begin only after the process has started.
        process.BeginOutputReadLine();
        // Kept so that Dispose can release each Process object.
        _hosts.Add(process);
        return process;
    }

    /// <summary>Runs the host to its end and returns what it printed.</summary>
    public string Run(params string[] args)
    {
        var process = Start(args);
        // The timed wait returns false on timeout and fails the test; the untimed wait that
        // follows also waits for the redirected output to be fully read, so Output is complete.
        Assert.True(process.WaitForExit(30_000), "host did not exit");
        process.WaitForExit();
        return Output;
    }

    public Client Connect() => new(Tcp);

    /// <summary>Waits until the host has printed the text: its output is read in the background.</summary>
    public void Printed(string text) => Until(() => Output.Contains(text), text);

    /// <summary>
    /// Polls every 20 ms and fails the test once more than ms milliseconds have passed; a condition
    /// that is already true returns at once.
    /// </summary>
    public static void Until(Func<bool> condition, string what, int ms = 10_000)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > ms) Assert.Fail($"Timed out waiting for {what}");
            Thread.Sleep(20);
        }
    }

    public virtual void Dispose()
    {
        // Looks through /proc, where cmdline holds a process's arguments separated by NUL bytes. A
        // process is killed when its first argument ends in HamPalHost and any argument equals
        // this rig's TCP port. This also catches hosts started by other hosts, which are not in
        // _hosts. Non-numeric entries fail in the read or in int.Parse and are skipped.
        foreach (var dir in Directory.GetDirectories("/proc"))
        {
            try
            {
                var cmdline = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0');
                if (cmdline[0].EndsWith("HamPalHost") && cmdline.Contains($"{Tcp}"))
                    Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill();
            }
            catch (Exception) { /* not a process, or already gone */ }
        }
        _hosts.ForEach(host => host.Dispose());
        Radio.Dispose();
        // The recursive delete removes the settings and audio files; Radio.Dispose has already
        // removed the link.
        Directory.Delete(Dir, true);
    }
}

/// <summary>A control client: JSON lines over TCP.</summary>
public sealed class Client : IDisposable
{
    private readonly TcpClient _tcp = new();
    private readonly StreamReader _reader;

    public Client(int port)
    {
        // Connecting is retried for up to 30 s, because a SocketException only means the host is
        // not listening yet.
        Rig.Until(() =>
        {
            try { _tcp.Connect(IPAddress.Loopback, port); return true; }
            catch (SocketException) { return false; }
        }, "the host to listen", 30_000);
        // With a 10 s receive timeout, ReadLine throws instead of blocking forever.
        _tcp.ReceiveTimeout = 10_000;
        // UTF-8 without byte-order-mark detection, matching Send, which writes UTF-8 lines ending
        // in "\n".
        _reader = new StreamReader(_tcp.GetStream(), new UTF8Encoding(false), detectEncodingFromByteOrderMarks: false);
    }

    public string? ReadLine() => _reader.ReadLine();

    public void Send(string json) => _tcp.GetStream().Write(Encoding.UTF8.GetBytes(json + "\n"));

    /// <summary>The next message of this type that matches, skipping others.</summary>
    public JsonElement Next(string type, Func<JsonElement, bool>? match = null)
    {
        // The 10 s limit is checked only between lines, so one blocking read can add up to the 10
        // s ReceiveTimeout. A null line means the host closed the connection. GetProperty throws
        // on a line with no type. Clone gives an element that does not depend on the parsed
        // document.
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < 10_000)
        {
            var line = ReadLine() ?? throw new EndOfStreamException($"closed before a {type} line");
            var message = JsonDocument.Parse(line).RootElement;
            if (message.GetProperty("type").GetString() == type && (match == null || match(message)))
                return message.Clone();
        }
        throw new TimeoutException($"no matching {type} line");
    }

    public void Dispose() => _tcp.Dispose();
}
