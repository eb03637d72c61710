// Stand-in for the Yaesu FT-991A, a device these machines lack (see README). It opens a pseudo-terminal,
// links its other end at Path for the host's --port, keeps a handle of that end open itself, reads CAT
// commands up to ';' and answers from its own state, each reply ending in ';'. Written from what the host
// sends and reads (RadioController, SerialPortDetector).
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace RadioStandIn;

public sealed class StandInRadio : IDisposable
{
    public string Path { get; }
    public Action<string>? OnLog { get; set; }

    public long VfoA = 14_074_000, VfoB = 7_074_000, Offset = 600_000;
    public char Mode = '2';
    public bool Memory, Tx, Scanning;
    /// <summary>
    /// Meter is a plain field that tests set: SM0 returns it unchanged, and BY reports busy only
    /// while it is above Squelch, whereas the FT-991A's S-meter and busy flag follow the signal it
    /// actually receives.
    /// </summary>
    public int Channel = 1, Power = 100, Meter = 30, Squelch, Nb, Nr, Agc = 3, Atu, Shift, Ctcss, Pitch = 700, Speed = 15;
    public string Tone = "00", Dcs = "000";
    public readonly List<string> CwSent = [];
    public readonly Dictionary<int, (long Hz, char Mode, string Tag)> Memories = new()
    {
        [1] = (145_500_000, '4', "CALLING"),
        [2] = (7_074_000, '2', "FT8 40M"),
        [5] = (14_230_000, '2', ""),
    };
    /// <summary>Menus 001–153 with their values; menu 154 is not held and answers "?".</summary>
    public readonly Dictionary<string, string> Menus =
        Enumerable.Range(1, 153).ToDictionary(n => $"{n:D3}", _ => "000");

    private readonly List<string> _log = [];
    private readonly (Regex Pattern, Func<string, string?> Answer)[] _commands;
    private readonly Thread _thread;
    private const int OpenFlags = 0x80102; // O_RDWR | O_NOCTTY | O_CLOEXEC: the host started by a test must not inherit them
    private int _master = -1, _slave = -1;
    private volatile bool _running = true;

    public StandInRadio(string path)
    {
        Path = path;
        _commands = new (string, Func<string, string?>)[]
        {
            ("ID", _ => "ID0670"),
            ("IF", _ =>
            {
                // While Scanning is set, VFO A advances 25 kHz each time IF is read and never
                // between reads, whereas the radio's own scan steps on its own over time; how far
                // it moves therefore depends on how often the host polls.
                if (Scanning) VfoA += 25_000;
                return $"IF{Channel:D3}{VfoA:D9}+000000{Mode}{(Memory ? 1 : 0)}000{Shift}";
            }),
            (@"FA(\d{9})", v => Set(() => VfoA = long.Parse(v))),
            (@"FB(\d{9})", v => Set(() => VfoB = long.Parse(v))),
            ("FB", _ => $"FB{VfoB:D9}"),
            ("MD0([1-9A-E])", v => Set(() => Mode = v[0])),
            ("TX([01])", v => Set(() => Tx = v == "1")),
            ("TX", _ => $"TX{(Tx ? 1 : 0)}"),
            (@"PC(\d{3})", v => Set(() => Power = int.Parse(v))),
            ("PC", _ => $"PC{Power:D3}"),
            ("SM0", _ => $"SM0{Meter:D3}"),
            ("BY", _ => $"BY{(Meter > Squelch ? 1 : 0)}0"),
            (@"SQ0(\d{3})", v => Set(() => Squelch = int.Parse(v))),
            ("SQ0", _ => $"SQ0{Squelch:D3}"),
            (@"NB0(\d)", v => Set(() => Nb = int.Parse(v))),
            ("NB0", _ => $"NB0{Nb}"),
            (@"NR0(\d)", v => Set(() => Nr = int.Parse(v))),
            ("NR0", _ => $"NR0{Nr}"),
            (@"GT0(\d)", v => Set(() => Agc = int.Parse(v))),
            ("GT0", _ => $"GT0{Agc}"),
            ("AC00([012])", v => Set(() => Atu = v == "0" ? 0 : 1)),
            ("AC", _ => $"AC00{Atu}"),
            (@"OS0(\d)", v => Set(() => Shift = int.Parse(v))),
            (@"OF(\d{9})", v => Set(() => Offset = long.Parse(v))),
            ("OF", _ => $"OF{Offset:D9}"),
            (@"CT0(\d)", v => Set(() => Ctcss = int.Parse(v))),
            ("CT0", _ => $"CT0{Ctcss}"),
            (@"CN00(\d+)", v => Set(() => Tone = v)),
            ("CN00", _ => "CN00" + Tone),
            (@"CN01(\d{3})", v => Set(() => Dcs = v)),
            ("CN01", _ => "CN01" + Dcs),
            (@"KP(\d{4})", v => Set(() => Pitch = int.Parse(v))),
            (@"KS(\d{3})", v => Set(() => Speed = int.Parse(v))),
            ("KY (.*)", v => Set(() => CwSent.Add(v))),
            ("SV", _ => Set(() => (VfoA, VfoB) = (VfoB, VfoA))),
            ("VM", _ => Set(() => Memory = !Memory)),
            (@"MC(\d{3})", v => Memories.TryGetValue(int.Parse(v), out var m)
                ? Set(() => (Channel, VfoA, Mode, Memory) = (int.Parse(v), m.Hz, m.Mode, true)) : "?"),
            (@"MT(\d{3})", v => Memories.TryGetValue(int.Parse(v), out var m)
                ? $"MT{v}{m.Hz:D9}+000000{m.Mode}000000{m.Tag,-12}" : "?"),
            ("SC([01])", v => Set(() => Scanning = v == "1")),
            (@"EX(\d{3})", v => Menus.TryGetValue(v, out var value) ? $"EX{v}{value}" : "?"),
            (@"EX(\d{3}.+)", v => !Menus.TryGetValue(v[..3], out var value) ? "?"
                : Set(() => { if (v.Length - 3 == value.Length) Menus[v[..3]] = v[3..]; })),
            ("PS1", _ => null),
            ("PS0", _ => Set(Reopen)),
        }.Select(c => (new Regex($"^{c.Item1}$"), c.Item2)).ToArray();
        Open();
        _thread = new Thread(Serve) { IsBackground = true };
        _thread.Start();
    }

    public string[] Log
    {
        get { lock (_log) return _log.ToArray(); }
    }

    private static string? Set(Action apply)
    {
        apply();
        return null;
    }

    private string? Handle(string command)
    {
        foreach (var (pattern, answer) in _commands)
        {
            var match = pattern.Match(command);
            if (match.Success)
                return answer(match.Groups.Count > 1 ? match.Groups[1].Value : "");
        }
        return "?";
    }

    private void Serve()
    {
        var pending = "";
        var buffer = new byte[256];
        while (_running)
        {
            var fds = new PollFd { Fd = _master, Events = 1 /* POLLIN */ };
            if (poll(ref fds, 1, 100) <= 0) continue;
            var n = read(_master, buffer, buffer.Length);
            if (n <= 0) continue;
            pending += Encoding.ASCII.GetString(buffer, 0, (int)n);
            for (int end; (end = pending.IndexOf(';')) >= 0; )
            {
                var command = pending[..end];
                pending = pending[(end + 1)..];
                string? reply;
                lock (this) reply = Handle(command);
                Record($"< {command};" + (reply == null ? "" : $"  > {reply};"));
                if (reply != null)
                    write(_master, Encoding.ASCII.GetBytes(reply + ";"), reply.Length + 1);
            }
        }
    }

    private void Record(string line)
    {
        lock (_log) _log.Add(line);
        OnLog?.Invoke(line);
    }

    private void Open()
    {
        _master = posix_openpt(OpenFlags);
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            throw new IOException("Could not open a pseudo-terminal");
        var slavePath = Marshal.PtrToStringAnsi(ptsname(_master))!;
        _slave = open(slavePath, OpenFlags);
        var termios = new byte[256];
        tcgetattr(_slave, termios);
        cfmakeraw(termios);
        tcsetattr(_slave, 0, termios);
        File.Delete(Path);
        File.CreateSymbolicLink(Path, slavePath);
    }

    /// <summary>Power off cuts the link, as the real radio does; it comes back on a new pseudo-terminal.</summary>
    private void Reopen()
    {
        close(_slave);
        close(_master);
        Record("Power off: link cut");
        Open();
    }

    public void Dispose()
    {
        _running = false;
        _thread.Join();
        close(_slave);
        close(_master);
        File.Delete(Path);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Events, Revents;
    }

    [DllImport("libc")] private static extern int posix_openpt(int flags);
    [DllImport("libc")] private static extern int grantpt(int fd);
    [DllImport("libc")] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc")] private static extern int open(string path, int flags);
    [DllImport("libc")] private static extern int close(int fd);
    [DllImport("libc")] private static extern int poll(ref PollFd fds, nuint count, int timeout);
    [DllImport("libc")] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc")] private static extern int tcsetattr(int fd, int action, byte[] termios);
}
