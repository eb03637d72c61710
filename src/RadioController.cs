using System.IO.Ports;
using System.Text;

namespace RemoteRadioHost;

/// <summary>
/// Owns one serial port and serialises every command/reply exchange on it through _lock, so
/// polling, setters and the keyer thread never interleave bytes on the link.
/// </summary>
public sealed class RadioController : IDisposable {
    public static readonly Dictionary<string, string> Modes = new() {
        ["LSB"] = "1", ["USB"] = "2", ["CW-U"] = "3", ["FM"] = "4", ["AM"] = "5",
        ["RTTY-L"] = "6", ["CW-L"] = "7", ["DATA-L"] = "8", ["RTTY-U"] = "9", ["DATA-FM"] = "A",
        ["FM-N"] = "B", ["DATA-U"] = "C", ["AM-N"] = "D", ["C4FM"] = "E",
    };

    // Reverse lookup: mode code → name, built from Modes
    private static readonly Dictionary<string, string> ModesByCode =
        Modes.ToDictionary(kv => kv.Value, kv => kv.Key);

    private readonly SerialPort _port;
    private volatile bool _ditPressed;
    private volatile bool _dahPressed;
    private Task? _keyerTask;
    private CancellationTokenSource? _keyerCts;
    private readonly object _lock = new();

    // CW keyer settings
    private int _cwWpm = 15;

    /// <summary>
    /// 8N1 with RTS and DTR raised; NewLine ";" makes ReadLine stop at the CAT terminator and
    /// return the reply without it.
    /// </summary>
    public RadioController(string portName, int baudRate = 38400) {
        _port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One) {
            ReadTimeout = 1000,
            WriteTimeout = 1000,
            NewLine = ";",
            RtsEnable = true,
            DtrEnable = true,
        };
    }

    public void Open() {
        _port.Open();
        Console.WriteLine($"[Radio] Opened {_port.PortName} @ {_port.BaudRate}");
    }

    public void Close() => _port.Close();

    /// <summary>
    /// Stale bytes are discarded before writing so the next ReadLine returns this command's reply,
    /// not a leftover one. A timeout yields "", so every caller must treat an empty reply as "no
    /// data".
    /// </summary>
    private string SendCommand(string cmd) {
        lock (_lock) {
            _port.DiscardInBuffer();
            _port.Write(cmd);
            // Command terminator is ";" on both sides (CAT protocol)
            try {
                return _port.ReadLine();
            }
            catch (TimeoutException) {
                return "";
            }
        }
    }

    /// <summary>
    /// No read follows, so any reply the radio sends stays buffered until the next SendCommand
    /// discards it.
    /// </summary>
    private void SendCommandNoReply(string cmd) {
        lock (_lock) {
            _port.Write(cmd);
        }
    }

    public void SetFrequency(long hz, string vfo = "A") {
        var code = vfo == "B" ? "FB" : "FA";
        // Frequency is zero-padded to nine digits, e.g. 7074000 Hz becomes "FA007074000;". Any
        // other vfo string selects VFO-A.
        SendCommandNoReply($"{code}{hz:D9};");
        Console.WriteLine($"[Radio] Set VFO-{vfo} = {hz} Hz");
    }

    public void PowerOn() {
        SendCommandNoReply("PS1;");
        Console.WriteLine("[Radio] Power ON");
    }

    public void PowerOff() {
        SendCommandNoReply("PS0;");
        Console.WriteLine("[Radio] Power OFF");
    }

    public int GetTxPower() {
        var resp = SendCommand("PC;");
        // The digits after the two-letter prefix are the watts; a short or unparsable reply reads
        // as 0.
        if (resp.Length >= 4 && int.TryParse(resp[2..], out var w)) return w;
        return 0;
    }

    /// FT-991A hardware limits: 100W below 144MHz, 50W on 144MHz and above.
    public static int MaxTxPower(long frequencyHz) {
        // VHF band (144MHz and above) = 50W, HF bands = 100W
        if (frequencyHz >= 144_000_000) return 50;
        return 100;
    }

    public void SetTxPower(int watts, long currentFreqHz = 0) {
        // Without a known frequency the cap is 100 W, so the lower VHF limit is applied only when
        // a positive frequency is passed.
        int maxW = currentFreqHz > 0 ? MaxTxPower(currentFreqHz) : 100;
        // The floor is 5 W; e.g. 150 at 145 MHz is sent as "PC050;".
        watts = Math.Clamp(watts, 5, maxW);
        SendCommandNoReply($"PC{watts:D3};");
        Console.WriteLine($"[Radio] TX Power = {watts}W");
    }

    public void SetPtt(bool on) {
        SendCommandNoReply(on ? "TX1;" : "TX0;");
        Console.WriteLine($"[Radio] PTT {(on ? "ON" : "OFF")}");
    }

    public bool GetPtt() {
        var resp = SendCommand("TX;");
        // Any non-'0' state character counts as transmitting; an empty reply from a timeout reads
        // as receive.
        return resp.Length >= 3 && resp[2] != '0';
    }

    /// <summary>
    /// Synchronous key-down/up.
    /// </summary>
    public void SetCwKey(bool down) => SetPtt(down);

    /// <summary>
    /// Iambic paddle support. Key is held during TX. The keyer loop runs
    /// until both dit and dah are released.
    /// </summary>
    public void SetCwPaddle(bool dit, bool dah) {
        _ditPressed = dit;
        _dahPressed = dah;
        if ((dit || dah) && _keyerTask == null) {
            _keyerCts = new CancellationTokenSource();
            var token = _keyerCts.Token;
            _keyerTask = Task.Run(() => KeyerLoop(token));
        }
    }

    private void KeyerLoop(CancellationToken ct) {
        var lastWasDit = false;
        try {
            // The loop exits once both paddles are released or StopKeyer cancels, and it finishes
            // the element in progress first.
            while (!ct.IsCancellationRequested && (_ditPressed || _dahPressed)) {
                // Standard PARIS timing, 1200 ms divided by WPM; at 15 WPM a dit is 80 ms and a
                // dah 240 ms. Max guards against division by zero.
                var dotTime = 1200 / Math.Max(_cwWpm, 1); // ms per dit
                bool wantDit, wantDah;
                if (_ditPressed && _dahPressed) {
                    // Iambic mode A: alternate
                    wantDit = !lastWasDit;
                    wantDah = lastWasDit;
                } else {
                    wantDit = _ditPressed;
                    wantDah = _dahPressed;
                }

                if (wantDit) {
                    KeyDown();
                    Thread.Sleep(dotTime);
                    KeyUp();
                    Thread.Sleep(dotTime); // inter-element
                    lastWasDit = true;
                }
                else if (wantDah) {
                    KeyDown();
                    Thread.Sleep(dotTime * 3);
                    KeyUp();
                    Thread.Sleep(dotTime); // inter-element
                    lastWasDit = false;
                }
            }
        }
        finally {
            // Key-up runs even if the loop throws, so the transmitter is never left keyed.
            // Clearing _keyerTask allows the next paddle press to start a new loop; a press that came
            // while this loop was ending starts it here.
            KeyUp();
            _keyerTask = null;
            if (_ditPressed || _dahPressed) SetCwPaddle(_ditPressed, _dahPressed);
        }
    }

    private void KeyDown() => SendCommandNoReply("TX1;");
    private void KeyUp() => SendCommandNoReply("TX0;");

    /// <summary>
    /// Clearing the flags alone already ends the loop after the current element; cancel makes it
    /// stop at the next check.
    /// </summary>
    public void StopKeyer() {
        _ditPressed = false;
        _dahPressed = false;
        _keyerCts?.Cancel();
        _keyerCts = null;
    }

    public void SetCwPitch(int hz) {
        hz = Math.Clamp(hz, 300, 1000);
        SendCommandNoReply($"KP{hz:D4};");
        Console.WriteLine($"[Radio] CW Pitch = {hz} Hz");
    }

    /// <summary>Set keyer speed in WPM, clamped to 4..60.</summary>
    public void SetCwSpeed(int wpm) {
        // _cwWpm drives only the host paddle keyer; the KS command sets the radio's own keyer for
        // SendCwText.
        wpm = Math.Clamp(wpm, 4, 60);
        _cwWpm = wpm;
        SendCommandNoReply($"KS{wpm:D3};");
        Console.WriteLine($"[Radio] CW Speed = {wpm} WPM");
    }

    /// <summary>Send CW text via the radio's internal electronic keyer (KY command). The radio handles timing.</summary>
    public void SendCwText(string text) {
        if (string.IsNullOrEmpty(text)) return;
        // Strip characters CW doesn't represent.
        var sb = new StringBuilder();
        // Input is upper-cased first, so lower-case letters are kept rather than dropped.
        foreach (var chRaw in text.ToUpperInvariant()) {
            if ((chRaw >= 'A' && chRaw <= 'Z') || (chRaw >= '0' && chRaw <= '9') ||
                chRaw is ' ' or '/' or '?' or '.' or ',' or '=' or '+' or '-' or '@')
                sb.Append(chRaw);
        }
        var clean = sb.ToString();
        // Text with nothing sendable produces no command at all.
        if (clean.Length == 0) return;
        // FT-991A KY accepts up to 24 chars per command; longer must be chunked.
        const int MaxPerCmd = 24;
        // Chunks of at most 24 characters; a 50-character message goes out as 24, 24 and 2.
        for (int i = 0; i < clean.Length; i += MaxPerCmd) {
            var chunk = clean.Substring(i, Math.Min(MaxPerCmd, clean.Length - i));
            SendCommandNoReply("KY " + chunk + ";");
            Console.WriteLine($"[Radio] CW TX: \"{chunk}\"");
        }
    }

    public void SetMode(string mode) {
        // Lookup is case-insensitive; unknown names only log and send nothing.
        if (Modes.TryGetValue(mode.ToUpper(), out var code)) {
            SendCommandNoReply("MD0" + code + ";");
            Console.WriteLine($"[Radio] Mode = {mode}");
        }
        else {
            Console.WriteLine($"[Radio] Unknown mode: {mode}");
        }
    }

    public int GetSMeter() {
        var resp = SendCommand("SM0;");
        // The level comes from the digits after the "SM0" echo; anything else reads as 0.
        if (resp.Length >= 4 && resp.StartsWith("SM0") && int.TryParse(resp[3..], out var level))
            return level;
        return 0;
    }

    public void ToggleVfoMemory() {
        SendCommandNoReply("VM;");
        Console.WriteLine("[Radio] VFO/MEM toggled");
    }

    // ---- ATU ----

    public bool GetAtu() {
        var resp = SendCommand("AC;");
        // AC00X — X = 0 off, 1 on, 2 tune
        return resp.Length >= 5 && int.TryParse(resp[2..5], out var v) && v > 0;
    }

    public void SetAtu(bool on) {
        SendCommandNoReply(on ? "AC001;" : "AC000;");
        Console.WriteLine($"[Radio] ATU {(on ? "ON" : "OFF")}");
    }

    public void Tune() {
        SendCommandNoReply("AC002;");
        Console.WriteLine("[Radio] ATU tune cycle requested");
    }

    // ---- Repeater shift ----

    public void SetShift(int direction, long offset) {
        // 0 simplex, 1 plus, 2 minus. The offset is sent only when a shift is set, as nine
        // zero-padded digits.
        direction = Math.Clamp(direction, 0, 2);
        SendCommandNoReply($"OS0{direction};");
        if (direction != 0)
            SendCommandNoReply($"OF{offset:D9};");
        var dirName = new[] { "Simplex", "+", "-" }[direction];
        Console.WriteLine($"[Radio] Shift = {dirName} {offset} Hz");
    }

    // ---- CTCSS / DCS ----

    public int GetCtcssMode() {
        var resp = SendCommand("CT0;");
        // Only the single digit after "CT0" is read as the mode.
        if (resp.Length >= 4 && int.TryParse(resp[3].ToString(), out var m)) return m;
        return 0;
    }

    public int GetCtcssTone() {
        var resp = SendCommand("CN00;");
        if (resp.Length >= 6 && int.TryParse(resp[4..], out var t)) return t;
        return 0;
    }

    /// <summary>Read current DCS code via CN01. FT-991A CTCSS/DCS CN01; format: "CN01 ddd".</summary>
    public int GetDcsCode() {
        var resp = SendCommand("CN01;");
        if (resp.Length >= 7 && int.TryParse(resp[4..], out var d)) return d;
        return 0;
    }

    public void SetCtcss(int mode, int tone) {
        mode = Math.Clamp(mode, 0, 3);
        SendCommandNoReply($"CT0{mode};");
        // Mode 0 sends only CT00 with no tone. Modes 1 and 2 send the tone as two digits, mode 3
        // the DCS code as three.
        if (mode == 1 || mode == 2)           // CTCSS Enc Only / Enc+Dec
            SendCommandNoReply($"CN00{tone:D2};");
        else if (mode == 3)                   // DCS
            SendCommandNoReply($"CN01{tone:D3};");
        Console.WriteLine($"[Radio] CTCSS mode={mode} tone/dcs={tone}");
    }

    // ---- Receive controls ----

    public bool GetBusy() {
        var resp = SendCommand("BY;");
        return resp.Length >= 3 && resp[2] == '1';
    }

    public int GetSquelch() {
        var resp = SendCommand("SQ0;");
        if (resp.Length >= 6 && int.TryParse(resp[3..], out var sq)) return sq;
        return 0;
    }

    public void SetSquelch(int level) {
        level = Math.Clamp(level, 0, 255);
        SendCommandNoReply($"SQ0{level:D3};");
        Console.WriteLine($"[Radio] Squelch = {level}");
    }

    public void SetNoiseBlanker(bool on) {
        SendCommandNoReply(on ? "NB01;" : "NB00;");
        Console.WriteLine($"[Radio] NB {(on ? "ON" : "OFF")}");
    }

    public bool GetNoiseBlanker() {
        var resp = SendCommand("NB0;");
        return resp.Length >= 4 && resp[3] == '1';
    }

    public void SetNoiseReduction(bool on) {
        SendCommandNoReply(on ? "NR01;" : "NR00;");
        Console.WriteLine($"[Radio] NR {(on ? "ON" : "OFF")}");
    }

    public bool GetNoiseReduction() {
        var resp = SendCommand("NR0;");
        return resp.Length >= 4 && resp[3] == '1';
    }

    public int GetAgc() {
        var resp = SendCommand("GT0;");
        if (resp.Length >= 4 && int.TryParse(resp[3..], out var a)) return a;
        // Falls back to 3 when the reply is missing or unparsable.
        return 3;
    }

    public void SetAgc(int mode) {
        mode = Math.Clamp(mode, 0, 3);
        SendCommandNoReply($"GT0{mode};");
        var names = new[] { "OFF", "FAST", "MID", "SLOW" };
        Console.WriteLine($"[Radio] AGC = {names[mode]}");
    }

    // ---- VFO ----

    public void SwapVfo() {
        SendCommandNoReply("SV;");
        Console.WriteLine("[Radio] VFO A/B swapped");
    }

    // ---- Shift read ----

    public (int Direction, long Offset) GetShift() {
        int dir = 0;
        long off = 0;
        var resp = SendCommand("OS0;");
        // The offset is queried only for a non-zero direction, saving a round trip in simplex.
        if (resp.Length >= 4 && int.TryParse(resp[3..], out var d)) dir = d;
        if (dir != 0) {
            resp = SendCommand("OF;");
            if (resp.Length >= 4 && long.TryParse(resp[2..], out var o)) off = o;
        }
        return (dir, off);
    }

    // ---- Scanning ----

    public void StartScan() {
        SendCommandNoReply("SC1;");
        Console.WriteLine("[Radio] Scan started (up)");
    }

    public void StopScan() {
        SendCommandNoReply("SC0;");
        Console.WriteLine("[Radio] Scan stopped");
    }

    // ---- Memory ----

    public void RecallMemory(int channel) {
        SendCommandNoReply($"MC{channel:D3};");
        Console.WriteLine($"[Radio] Recall memory {channel:D2}");
    }

    public List<MemoryPreset> ReadMemories() {
        var result = new List<MemoryPreset>();
        // FT-991A has 99 memory channels (001..099). Some may be empty.
        for (int i = 1; i <= 99; i++) {
            var resp = SendCommand($"MT{i:D3};");
            // Response shape: MT<ch3><freq9><clarif+/-4><rxCtcss1><txCtcss1><wideNarrow1><mode1><split1><tagW><tag12>
            // Real response has variable-length tag. Minimum 25 chars for empty channel.
            if (string.IsNullOrEmpty(resp) || resp.StartsWith("?") || resp.Length < 25) continue;
            try {
                // Nine frequency digits start at index 5; a zero frequency also marks an empty
                // channel.
                if (!long.TryParse(resp.Substring(5, 9), out var hz) || hz == 0) continue;
                var modeCode = resp[21].ToString();
                // An unknown mode code is kept as the raw code rather than dropped.
                var mode = ModesByCode.GetValueOrDefault(modeCode, modeCode);
                // Tag starts at position 28 (after width digit at 27).
                var tag = resp.Length > 28 ? resp[28..].Trim() : "";
                // Channels without a tag get a placeholder name such as "CH 07".
                if (string.IsNullOrEmpty(tag)) tag = $"CH {i:D2}";
                result.Add(new MemoryPreset { Channel = i, Tag = tag, Hz = hz, Mode = mode });
                Console.WriteLine($"[Radio] Memory {i:D2}: {tag} = {hz} Hz ({mode})");
            }
            catch {
                // Skip malformed entries
            }
        }
        Console.WriteLine($"[Radio] Read {result.Count} memory presets");
        return result;
    }

    // ---- EX menu access (generic settings) ----

    /// <summary>
    /// Cache of menu-number → expected value width (e.g. "001" → 3, "030" → 2).
    /// FT-991A silently "rejects" EX writes whose value length doesn't match
    /// the menu's canonical width — the firmware drops the command mid-flight
    /// instead of sending a "?;" error, so callers could not tell whether the
    /// write took effect.  Populated lazily on the first read of each menu.
    /// </summary>
    private readonly Dictionary<string, int> _exWidthCache = new();

    /// <summary>
    /// EX-menu commands are terminated with ';' and replied with the same
    /// command echoed back (then the value). We strip the prefix and return
    /// the remaining value as string. On timeout, returns empty string.
    /// </summary>
    public (string Value, bool Ok) ReadExMenu(string menuNumber) {
        var resp = SendCommand($"EX{menuNumber};");
        var prefix = $"EX{menuNumber}";
        if (string.IsNullOrEmpty(resp) || resp.StartsWith("?")) return ("", false);
        // Only a reply echoing this menu number records a width; a reply for some other command is
        // returned with Ok false.
        if (resp.StartsWith(prefix)) {
            var v = resp[prefix.Length..];
            // Record the menu's canonical value width on first observation.
            _exWidthCache[menuNumber] = v.Length;
            return (v, true);
        }
        return (resp, false);
    }

    public void WriteExMenu(string menuNumber, string value) {
        // Normalise to the menu's canonical width (zero-padded) before
        // sending. FT-991A silently drops EX commands whose value field is
        // unexpectedly short, so passing "5" for a 3-digit menu
        // would be ignored without a "?;" error.
        var paddedValue = FormatExWriteValue(menuNumber, value);
        SendCommandNoReply($"EX{menuNumber}{paddedValue};");
        Console.WriteLine($"[Radio] EX{menuNumber} <- \"{paddedValue}\"");
    }

    private string FormatExWriteValue(string menuNumber, string raw) {
        if (string.IsNullOrEmpty(raw)) return raw;
        if (!_exWidthCache.TryGetValue(menuNumber, out var width)) {
            // Unknown width — leave value untouched and let the firmware
            // decide.
            return raw;
        }
        // Values already at or past the cached width are sent unchanged.
        if (raw.Length >= width) return raw;
        // Numeric values: pad with leading zeros (e.g. "5" becomes "005"
        // for a menu that is 3 digits wide).
        if (int.TryParse(raw, out var n) && n >= 0) {
            // A custom format of zeros pads to the width, e.g. width 3 turns 5 into "005".
            // Negative numbers are never padded.
            return n.ToString(new string('0', width));
        }
        // Non-numeric values are left as they are.
        return raw;
    }

    /// <summary>
    /// Read each entry in the catalog and build a SettingsSnapshotEvent.
    /// Menu numbers that the firmware doesn't answer are returned with
    /// Error = true so the UI can show "—" instead of stale text.
    /// </summary>
    public SettingsSnapshotEvent ReadAllExMenus(IEnumerable<FT991ASettingsCatalog.Entry> entries) {
        var snap = new SettingsSnapshotEvent();
        foreach (var entry in entries) {
            string value = "";
            bool ok = true;
            // One failed menu does not abort the snapshot; it is marked Error and the remaining
            // entries are still read.
            try {
                (value, ok) = ReadExMenu(entry.MenuNumber);
            } catch {
                ok = false;
            }
            snap.Settings.Add(new RadioSettingDescriptor {
                Id = entry.MenuNumber,
                Label = entry.Label,
                Group = entry.Group,
                Value = value,
                Kind = entry.Kind,
                Options = entry.Options?.ToList(),
                Hint = entry.Hint,
                Min = entry.Min,
                Max = entry.Max,
                Step = entry.Step,
                ReadOnly = entry.ReadOnly,
                Error = !ok,
            });
        }
        return snap;
    }

    // ---- Polling ----

    public StatusEvent PollStatus() {
        // IF; response: IF<freq11><clar+/-4><rxCtcss1><txCtcss1><wideNarrow1><mode1><split1>...
        var resp = SendCommand("IF;");
        long freqA = 0;
        string mode = "?";
        bool memoryMode = false;
        int shiftDir = 0;
        // Offsets in the IF reply: frequency at 5..13, mode code at 21, memory flag at 22, shift
        // direction at 26. Shorter replies leave the defaults.
        if (resp.Length >= 27 && resp.StartsWith("IF")) {
            if (long.TryParse(resp.Substring(5, 9), out var f)) freqA = f;
            var modeCode = resp[21].ToString();
            mode = ModesByCode.GetValueOrDefault(modeCode, modeCode);
            memoryMode = (resp[22] != '0');
            if (int.TryParse(resp[26].ToString(), out var sd)) shiftDir = sd;
        }

        // FB; returns VFO-B frequency
        long freqB = 0;
        var fb = SendCommand("FB;");
        if (fb.Length >= 3 && long.TryParse(fb.Substring(2), out var fbHz)) freqB = fbHz;

        long shiftOffset = 0;
        if (shiftDir != 0) {
            var of = SendCommand("OF;");
            if (of.Length >= 4 && long.TryParse(of.Substring(2), out var o)) shiftOffset = o;
        }

        // Each remaining field costs its own round trip. Scanning is always reported false here.
        return new StatusEvent {
            FreqA = freqA,
            FreqB = freqB,
            Mode = mode,
            Tx = GetPtt(),
            Scanning = false,
            Squelch = GetSquelch(),
            TxPower = GetTxPower(),
            SMeter = GetSMeter(),
            MemoryMode = memoryMode,
            NoiseBlanker = GetNoiseBlanker(),
            NoiseReduction = GetNoiseReduction(),
            Agc = GetAgc(),
            ShiftDirection = shiftDir,
            ShiftOffset = shiftOffset,
            Busy = GetBusy(),
            CtcssMode = GetCtcssMode(),
            CtcssTone = GetCtcssTone(),
            DcsCode = GetDcsCode(),
            Atu = GetAtu(),
        };
    }

    public void Dispose() {
        if (_port.IsOpen) _port.Close();
        _port.Dispose();
    }
}
