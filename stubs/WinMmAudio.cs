// Stand-in for the radio's USB audio codec, in place of NAudio's WinMM classes (winmm.dll and NAudio's
// Windows Forms package are not on these machines). It lists one device, "USB Audio CODEC", for capture and
// playback. Capture raises DataAvailable every BufferMilliseconds with the next stretch of PCM read from the
// raw file named by HAMPAL_AUDIO_IN (from its start again at its end), or silence when it is unset. Playback
// reads DesiredLatency ms from the provider at that pace and appends it to the raw file named by
// HAMPAL_AUDIO_OUT, or drops it when unset.
using System.Diagnostics;

namespace NAudio.Wave;

public struct WaveInCapabilities
{
    public string ProductName => "USB Audio CODEC";
}

public struct WaveOutCapabilities
{
    public string ProductName => "USB Audio CODEC";
}

public static class WaveOut
{
    public static int DeviceCount => 1;

    public static WaveOutCapabilities GetCapabilities(int devNumber) => new();
}

public sealed class WaveInEvent : IDisposable
{
    private Thread? _thread;
    private volatile bool _recording;

    public static int DeviceCount => 1;

    public static WaveInCapabilities GetCapabilities(int devNumber) => new();

    public int DeviceNumber { get; set; }
    public WaveFormat WaveFormat { get; set; } = new(8000, 16, 1);
    public int BufferMilliseconds { get; set; } = 100;

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public void StartRecording()
    {
        var path = Environment.GetEnvironmentVariable("HAMPAL_AUDIO_IN");
        var source = string.IsNullOrEmpty(path) ? [] : File.ReadAllBytes(path);
        var buffer = new byte[WaveFormat.AverageBytesPerSecond * BufferMilliseconds / 1000];
        long position = 0;
        _recording = true;
        _thread = PacedThread.Start(BufferMilliseconds, () => _recording, () =>
        {
            for (int i = 0; i < buffer.Length && source.Length > 0; i++, position = (position + 1) % source.Length)
                buffer[i] = source[position];
            DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
        });
    }

    public void StopRecording()
    {
        _recording = false;
        _thread?.Join();
        _thread = null;
    }

    public void Dispose() => StopRecording();
}

public sealed class WaveOutEvent : IDisposable
{
    private IWaveProvider? _provider;
    private Thread? _thread;
    private volatile bool _playing;

    public int DeviceNumber { get; set; }
    public int DesiredLatency { get; set; } = 300;

    public void Init(IWaveProvider waveProvider) => _provider = waveProvider;

    public void Play()
    {
        var provider = _provider!;
        var path = Environment.GetEnvironmentVariable("HAMPAL_AUDIO_OUT");
        var output = string.IsNullOrEmpty(path) ? null : new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        var buffer = new byte[provider.WaveFormat.AverageBytesPerSecond * DesiredLatency / 1000];
        _playing = true;
        _thread = PacedThread.Start(DesiredLatency, () => _playing, () =>
        {
            var read = provider.Read(buffer, 0, buffer.Length);
            output?.Write(buffer, 0, read);
            output?.Flush();
        }, () => output?.Dispose());
    }

    public void Stop()
    {
        _playing = false;
        _thread?.Join();
        _thread = null;
    }

    public void Dispose() => Stop();
}

/// <summary>One background thread that runs <c>tick</c> every <c>periodMs</c>, one call at a time.</summary>
internal static class PacedThread
{
    public static Thread Start(int periodMs, Func<bool> running, Action tick, Action? done = null)
    {
        var thread = new Thread(() =>
        {
            var clock = Stopwatch.StartNew();
            for (long n = 1; ; n++)
            {
                var wait = n * periodMs - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
                if (!running()) break;
                tick();
            }
            done?.Invoke();
        }) { IsBackground = true };
        thread.Start();
        return thread;
    }
}
