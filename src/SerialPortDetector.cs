using System.IO.Ports;

namespace RemoteRadioHost;

/// <summary>
/// One-shot auto-detector for the FT-991A's CAT serial port.
/// We enumerate every port on the host, try each common baud rate, and
/// send the CAT "ID;" probe. The radio replies "ID0670;" — first match wins.
/// </summary>
public static class SerialPortDetector {
    /// <summary>
    /// Port and baud from the first successful probe, ready to pass to RadioController.
    /// </summary>
    public record DetectionResult(string PortName, int BaudRate);

    // FT-991A CAT default is 38400. Fall back to 9600, 4800 and 19200.
    private static readonly int[] CandidateBaudRates = { 38400, 9600, 4800, 19200 };
    private const string FT991AIdResponse = "ID0670";

    public static DetectionResult? Detect(int? preferredBaud = null) {
        var ports = SerialPort.GetPortNames();
        if (ports.Length == 0) {
            Console.WriteLine("[Detect] No COM ports available on this system.");
            return null;
        }

        Console.WriteLine($"[Detect] Scanning {ports.Length} COM port(s) for an FT-991A...");

        var baudList = new List<int>();
        if (preferredBaud is int p) baudList.Add(p);
        // A preferred baud is tried first and not repeated in the fallback list.
        foreach (var b in CandidateBaudRates) if (!baudList.Contains(b)) baudList.Add(b);

        // Ports are scanned in the outer loop, so every baud on one port is tried before moving
        // on; the first reply ends the whole scan.
        foreach (var port in ports) {
            foreach (var baud in baudList) {
                Console.Write($"[Detect]   {port} @ {baud}... ");
                if (TryProbe(port, baud)) {
                    Console.WriteLine("FT-991A found.");
                    return new DetectionResult(port, baud);
                }
                Console.WriteLine("no response.");
            }
        }

        Console.WriteLine("[Detect] No FT-991A found on any port.");
        return null;
    }

    /// <summary>
    /// Quick test on a single port: open it, send "ID;", expect the FT-991A
    /// response.
    /// </summary>
    public static bool ProbeSpecificPort(string portName, int baudRate) {
        return TryProbe(portName, baudRate);
    }

    private static bool TryProbe(string portName, int baudRate) {
        try {
            using var p = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One) {
                ReadTimeout = 600,
                WriteTimeout = 600,
                NewLine = ";",
                RtsEnable = true,
                DtrEnable = true,
            };
            // Both buffers are cleared so bytes left over from another program or an earlier probe
            // cannot be read as this reply.
            p.Open();
            p.DiscardInBuffer();
            p.DiscardOutBuffer();
            p.Write("ID;");
            // A short pause before reading; ReadLine still waits up to 600 ms for the ";"
            // terminator.
            Thread.Sleep(100);
            var resp = p.ReadLine();
            // Matching is ordinal on the prefix, and ReadLine has already dropped the ";", so
            // "ID0670" alone is enough.
            return resp.StartsWith(FT991AIdResponse, StringComparison.Ordinal);
        }
        catch (UnauthorizedAccessException) {
            return false; // port is held by another process
        }
        catch (TimeoutException) {
            return false;
        }
        catch (Exception ex) {
            // Surface unexpected status without crashing the whole detect loop.
            Console.Write($"({ex.GetType().Name}) ");
            return false;
        }
    }
}
