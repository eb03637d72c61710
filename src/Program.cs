namespace RemoteRadioHost;

class Program
{
    static async Task Main(string[] args)
    {
        // RunHost disposes the radio, audio and network resources before it returns,
        // so the relaunched process can bind the TCP/UDP/COM ports again.
        var shouldRestart = await RunHost(args);
        // Relaunch only after RunHost has returned, so every using-scoped resource is already
        // disposed.
        if (shouldRestart)
            Relaunch(args);
    }

    /// <summary>
    /// Returns true if the host should self-restart after RunHost disposes,
    /// i.e. a TCP client sent a restart command.
    /// </summary>
    private static async Task<bool> RunHost(string[] args)
    {
        Console.WriteLine("=== HamPal Host (FT-991A) ===\n");

        // String defaults so --port can be omitted (means "no explicit port — run the
        // detection ladder").
        var portName = GetArg(args, "--port", "");
        // int.Parse throws on a non-numeric value, which ends startup with an exception. This
        // happens before --list-audio or --help is looked at.
        var baudRate = int.Parse(GetArg(args, "--baud", "0")); // 0 = ladder decides
        var audioName = GetArg(args, "--audio", "USB Audio CODEC");
        var tcpPort = int.Parse(GetArg(args, "--tcp", "7300"));
        var udpPort = int.Parse(GetArg(args, "--udp", "7301"));
        var pollMs = int.Parse(GetArg(args, "--poll", "500"));
        var autoDetect = args.Contains("--auto-detect");

        if (args.Contains("--list-audio"))
        {
            AudioEngine.ListDevices();
            return false;
        }

        if (args.Contains("--help") || args.Contains("-h") || args.Contains("/?"))
        {
            PrintUsage();
            return false;
        }

        // Load never throws. With no file, LastComPort is null and the ladder goes straight to
        // detection.
        var settings = HostSettings.Load();
        var resolved = ResolveComPort(portName, baudRate, autoDetect, settings);
        if (resolved == null)
        {
            Console.WriteLine();
            Console.WriteLine("[Error] Could not connect to an FT-991A.");
            Console.WriteLine();
            Console.WriteLine("Plug the radio in and turn it on, then try one of:");
            Console.WriteLine("  HamPalHost                — use the last successful COM port");
            Console.WriteLine("  HamPalHost --auto-detect  — scan all COM ports for an FT-991A");
            Console.WriteLine("  HamPalHost --port COM4    — use a specific port");
            Console.WriteLine();
            PrintUsage();
            return false;
        }

        (portName, baudRate) = resolved.Value;

        // One partial name selects both the capture and the playback device; both must match.
        var audioIn = AudioEngine.FindDeviceIndex(audioName, capture: true);
        var audioOut = AudioEngine.FindDeviceIndex(audioName, capture: false);

        if (audioIn < 0 || audioOut < 0)
        {
            Console.WriteLine($"[Error] Could not find audio device matching \"{audioName}\"");
            AudioEngine.ListDevices();
            return false;
        }

        Console.WriteLine($"[Config] COM port:  {portName} @ {baudRate}");
        Console.WriteLine($"[Config] Audio in:  [{audioIn}]");
        Console.WriteLine($"[Config] Audio out: [{audioOut}]");
        Console.WriteLine($"[Config] TCP port:  {tcpPort}");
        Console.WriteLine($"[Config] UDP port:  {udpPort}");
        Console.WriteLine();

        // Remember this port for next time. Saving before the host actually initialises
        // the radio is deliberate — if the radio succeeds, next run goes straight to
        // this port (~1s total startup); if the port somehow no longer responds (radio
        // unplugged, laptop swapped), the ladder falls back to full detection.
        settings.LastComPort = portName;
        settings.LastBaudRate = baudRate;
        settings.Save();

        using var radio = new RadioController(portName, baudRate);
        using var audio = new AudioEngine(audioIn, audioOut);
        using var network = new NetworkServer(tcpPort, udpPort);
        using var opus = new OpusCodec();

        // ushort wraps from 65535 back to 0.
        ushort txSeq = 0;

        // Shared between the network event handlers and the poll loop below.
        bool scanning = false;
        long lastFreq = 0;
        int freqChangeCount = 0;
        // Stays empty if ReadMemories fails, and the connect handler then sends no MemoriesEvent.
        List<MemoryPreset> memories = [];

        using var cts = new CancellationTokenSource();
        bool restartRequested = false;

        audio.OnAudioCaptured += (buffer, count) =>
        {
            // Only whole 960-byte frames are encoded, and a trailing partial frame is dropped. For
            // example count 2000 gives two frames, and 80 bytes are lost.
            for (int offset = 0; offset + AudioProtocol.BytesPerFrame <= count;
                 offset += AudioProtocol.BytesPerFrame)
            {
                var encoded = opus.Encode(buffer, offset, AudioProtocol.BytesPerFrame);
                if (encoded != null)
                {
                    var packet = AudioProtocol.BuildPacket(txSeq++, 0, encoded, 0, encoded.Length);
                    network.SendAudio(packet);
                }
            }
        };

        network.OnAudioReceived += (data, length) =>
        {
            // A header-only or shorter datagram is ignored, which also meets ParsePacket's length
            // precondition.
            if (length > AudioProtocol.HeaderSize)
            {
                // Sequence and flags are discarded, so packets are decoded in arrival order.
                var (_, _, opusData) = AudioProtocol.ParsePacket(data, length);
                var pcm = opus.Decode(opusData, 0, opusData.Length);
                if (pcm != null)
                    audio.PlayAudio(pcm, 0, pcm.Length);
            }
        };

        network.OnControlMessage += msg =>
        {
            switch (msg)
            {
                case PttCommand ptt:
                    radio.SetPtt(ptt.On);
                    break;
                case FreqCommand freq:
                    radio.SetFrequency(freq.Hz, freq.Vfo);
                    // Keeps a client-requested tune from counting toward scan detection.
                    freqChangeCount = 0;
                    break;
                case ScanCommand scan:
                    if (scan.On) { radio.StartScan(); scanning = true; }
                    else { radio.StopScan(); scanning = false; freqChangeCount = 0; }
                    break;
                case ModeCommand mode:
                    radio.SetMode(mode.Mode);
                    break;
                case SquelchCommand sql:
                    radio.SetSquelch(sql.Level);
                    break;
                case PowerCommand pwr:
                    // "status" isn't handled here — the poll loop already includes
                    // radio_on in every StatusEvent, which gives the client all the
                    // information a status query would.
                    if (pwr.Action == "on") radio.PowerOn();
                    else if (pwr.Action == "off") radio.PowerOff();
                    break;
                case TxPowerCommand tx:
                    // lastFreq is the last polled VFO-A frequency, and 0 before the first
                    // successful poll.
                    radio.SetTxPower(tx.Watts, lastFreq);
                    break;
                case NbCommand nb:
                    radio.SetNoiseBlanker(nb.On);
                    break;
                case NrCommand nr:
                    radio.SetNoiseReduction(nr.On);
                    break;
                case AgcCommand agc:
                    radio.SetAgc(agc.Mode);
                    break;
                case VfoSwapCommand:
                    radio.SwapVfo();
                    freqChangeCount = 0;   // prevent a swap from looking like a scan
                    break;
                case MemoryRecallCommand mr:
                    radio.RecallMemory(mr.Channel);
                    freqChangeCount = 0;
                    break;
                case VfoModeCommand:
                    radio.ToggleVfoMemory();
                    freqChangeCount = 0;
                    break;
                case AtuCommand atu:
                    radio.SetAtu(atu.On);
                    break;
                case TuneCommand:
                    radio.Tune();
                    break;
                case ShiftCommand sh:
                    radio.SetShift(sh.Direction, sh.Offset);
                    break;
                case CtcssCommand c:
                    radio.SetCtcss(c.Mode, c.Tone);
                    break;
                case CwKeyCommand key:
                    Console.WriteLine($"[CW] Key {(key.Down ? "DOWN" : "UP")}");
                    radio.SetCwKey(key.Down);
                    break;
                case CwPaddleCommand paddle:
                    radio.SetCwPaddle(paddle.Dit, paddle.Dah);
                    break;
                case CwPitchCommand cp:
                    radio.SetCwPitch(cp.Hz);
                    break;
                case CwSpeedCommand cs:
                    radio.SetCwSpeed(cs.Wpm);
                    break;
                case CwTextCommand cwText:
                    radio.SendCwText(cwText.Text);
                    break;
                case GetSettingsCommand:
                    // Any failure still answers, so the client always gets a snapshot reply.
                    try
                    {
                        var snapshot = radio.ReadAllExMenus(FT991ASettingsCatalog.Entries);
                        network.SendControl(snapshot);
                        Console.WriteLine($"[Radio] Sent settings snapshot ({snapshot.Settings.Count} entries)");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[Radio] ReadAllExMenus failed: {ex.Message}");
                        network.SendControl(new SettingsSnapshotEvent());  // empty so HamPal stops waiting
                    }
                    break;
                case SetSettingCommand s:
                    // A failed write is only logged; the client gets no reply.
                    try { radio.WriteExMenu(s.Id, s.Value); }
                    catch (Exception ex) { Console.WriteLine($"[Radio] WriteExMenu failed: {ex.Message}"); }
                    break;
                case RestartCommand:
                    Console.WriteLine("[Net] Restart requested by client");
                    // Send the error first so the client banner can display a
                    // human-friendly reason before it sees the connection close.
                    network.SendControl(new ErrorEvent { Message = "Host is restarting. HamPal will reconnect automatically." });
                    radio.StopKeyer();  // cancel any chunked CW waiting between yields before PTT drops
                    try { radio.SetPtt(false); }
                    catch (Exception ex) { Console.WriteLine($"[Radio] Could not drop PTT before restart: {ex.Message}"); }
                    // Set before cancelling so the poll loop's exit returns true.
                    restartRequested = true;
                    cts.Cancel();
                    break;
            }
        };

        network.OnClientConnected += connected =>
        {
            if (connected)
            {
                try
                {
                    // Status is sent on connect so the client need not wait a full poll interval.
                    var status = radio.PollStatus();
                    status.Scanning = scanning;
                    status.RadioOn = true;  // opening the port confirmed reachability
                    network.SendControl(status);
                }
                catch { /* status poll failed, but we're connected to the port so radio still on */ }

                if (memories.Count > 0)
                    network.SendControl(new MemoriesEvent { Presets = memories });
            }
            else
            {
                // Client dropped — stop transmitting and key-out any in-flight CW.
                // A radio left keyed up because the app crashed is exactly the
                // scenario this guards against.
                radio.StopKeyer();
                // Also runs when a client is replaced, before the new client's connect handler, so
                // the new session starts with PTT released.
                radio.SetPtt(false);
            }
        };

        // The port is opened before network.Start, and all handlers are attached, before any
        // client can connect.
        radio.Open();

        try
        {
            memories = radio.ReadMemories();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Radio] Could not read memories (radio may be off): {ex.Message}");
        }

        // Captured frames sent before any client datagram are dropped by SendAudio.
        audio.Start();
        network.Start();

        Console.WriteLine("Host running. Press Ctrl+C to exit.\n");

        // e.Cancel = true keeps the process alive so the loop exits normally and the using blocks
        // dispose.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cts.Cancel();
        };

        try
        {
            while (!cts.Token.IsCancellationRequested)
            {
                // Throws OperationCanceledException on cancel, which the outer catch absorbs.
                await Task.Delay(pollMs, cts.Token);

                if (network.HasClient)
                {
                    try
                    {
                        var status = radio.PollStatus();

                        // Scan detection. Each poll where VFO-A changed counts up, and five in a
                        // row (2.5 s at the 500 ms default) marks scanning. The very first poll,
                        // with lastFreq 0, never counts.
                        if (status.FreqA != lastFreq && lastFreq != 0)
                        {
                            if (++freqChangeCount >= 5 && !scanning)
                            {
                                scanning = true;
                                Console.WriteLine("[Radio] Scan detected (freq changing)");
                            }
                        }
                        else
                        {
                            // A steady poll before reaching 5 resets the count. Once scanning, a
                            // steady poll also resets it, but scanning stays true until a
                            // ScanCommand turns it off.
                            if (freqChangeCount > 0 && freqChangeCount < 5)
                                freqChangeCount = 0;
                            if (scanning && freqChangeCount > 0)
                                freqChangeCount = 0;
                        }

                        lastFreq = status.FreqA;
                        status.Scanning = scanning;
                        status.RadioOn = true;
                        network.SendControl(status);
                    }
                    catch (Exception)
                    {
                        // Poll failed — the radio is almost certainly off (it cuts the
                        // USB bus when powered down). Tell HamPal so its indicator
                        // updates even though the TCP/UDP connection is still alive.
                        network.SendControl(new StatusEvent { RadioOn = false, Mode = "OFF" });
                    }
                }
            }
        }
        catch (OperationCanceledException) { }

        Console.WriteLine("\nShutting down...");
        // Everything else is disposed at method exit in reverse declaration order: opus, network,
        // audio, radio.
        audio.Stop();

        return restartRequested;
    }

    private static void Relaunch(string[] args)
    {
        Console.WriteLine("Restarting...\n");
        // Relaunches the same executable with the same arguments, so --port and other options
        // carry over.
        var startInfo = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = false,
        };
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        // The new process is not awaited; this one exits right after.
        System.Diagnostics.Process.Start(startInfo);
    }

    private static string GetArg(string[] args, string key, string defaultValue)
    {
        // A key in the last position has no value and yields the default. The first occurrence
        // wins.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == key) return args[i + 1];
        return defaultValue;
    }

    private static void PrintUsage()
    {
        Console.WriteLine("Usage: HamPalHost [options]");
        Console.WriteLine();
        Console.WriteLine("Options:");
        Console.WriteLine("  --port <COMx>    Use a specific serial port");
        Console.WriteLine("  --baud <rate>    Override baud rate (default: 38400 or last known)");
        Console.WriteLine("  --auto-detect    Scan all COM ports for an FT-991A and use the first match");
        Console.WriteLine("  --audio <name>   Partial name of USB audio device (default: USB Audio CODEC)");
        Console.WriteLine("  --tcp <port>     TCP control port (default: 7300)");
        Console.WriteLine("  --udp <port>     UDP audio port (default: 7301)");
        Console.WriteLine("  --poll <ms>      Status poll interval in ms (default: 500)");
        Console.WriteLine("  --list-audio     List available audio devices and exit");
        Console.WriteLine("  --help           Show this message");
        Console.WriteLine();
        Console.WriteLine("With no options, the host re-uses the last successful COM port from");
        Console.WriteLine("  " + HostSettings.SettingsPath);
        Console.WriteLine("If that port no longer responds (e.g. Windows reassigned COM numbers),");
        Console.WriteLine("the host falls back to auto-detection automatically.");
    }

    /// <summary>
    /// Picks the COM port to use, in priority:
    ///   1. Explicit <c>--port</c>          → trust it. No probe (the user's choice).
    ///   2. <c>--auto-detect</c>            → ignore saved port; scan all ports.
    ///   3. Last-known from settings file   → probe that one port at its last-known baud.
    ///                                         If it answers, use it. If not, drop through to (4).
    ///   4. Full detection                  → SerialPortDetector.Detect() scans everything.
    ///
    /// This makes "just open Start" fast when the radio is already where we left it,
    /// while still robust to a User-unplugs / Windows-reassigns-COM-numbers scenario.
    ///
    /// Returns null if the ladder bottoms out at step 4 without finding a radio.
    /// </summary>
    private static (string port, int baud)? ResolveComPort(
        string explicitPort, int explicitBaud, bool forceAutoDetect, HostSettings settings)
    {
        // An explicit port is not probed. Baud comes from --baud, else the saved baud, else 38400.
        if (!string.IsNullOrEmpty(explicitPort))
        {
            var baud = explicitBaud > 0 ? explicitBaud : (settings.LastBaudRate ?? 38400);
            return (explicitPort, baud);
        }

        if (forceAutoDetect)
        {
            Console.WriteLine("[Startup] --auto-detect requested");
            // Ignores the saved port but still tries the saved baud first.
            var det = SerialPortDetector.Detect(preferredBaud: settings.LastBaudRate);
            return det is null ? null : (det.PortName, det.BaudRate);
        }

        if (!string.IsNullOrEmpty(settings.LastComPort))
        {
            var baud = settings.LastBaudRate ?? 38400;
            Console.WriteLine($"[Startup] Trying last-known port {settings.LastComPort} @ {baud}...");
            // Probes only the saved port, at the saved baud.
            if (SerialPortDetector.ProbeSpecificPort(settings.LastComPort, baud))
            {
                Console.WriteLine("[Startup] Last-known port responded.");
                return (settings.LastComPort, baud);
            }
            Console.WriteLine("[Startup] Last-known port did not respond — falling back to auto-detect.");
        }
        else
        {
            Console.WriteLine("[Startup] No saved COM port — running auto-detect.");
        }

        var detected = SerialPortDetector.Detect(preferredBaud: settings.LastBaudRate);
        return detected is null ? null : (detected.PortName, detected.BaudRate);
    }
}
