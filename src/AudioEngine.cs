/*
 * Wraps NAudio capture and playback devices in one PCM format taken from AudioProtocol. Captured
 * buffers go out through the OnAudioCaptured event, and remote PCM passed to PlayAudio is queued
 * in a buffer that the output device drains. The constructor wires everything up, Start and Stop
 * run both directions together, and Dispose releases the devices. Static helpers list devices and
 * resolve a name to the index the constructor expects.
 */
using NAudio.Wave;

namespace RemoteRadioHost;

public sealed class AudioEngine : IDisposable
{
    private readonly WaveInEvent _capture;
    private readonly WaveOutEvent _playback;
    private readonly BufferedWaveProvider _playbackBuffer;
    private readonly WaveFormat _format;

    // Fires on every captured buffer — caller encodes and sends
    public event Action<byte[], int>? OnAudioCaptured;

    public AudioEngine(int captureDeviceIndex, int playbackDeviceIndex)
    {
        _format = new WaveFormat(AudioProtocol.SampleRate, AudioProtocol.BitsPerSample, AudioProtocol.Channels);

        _capture = new WaveInEvent
        {
            DeviceNumber = captureDeviceIndex,
            WaveFormat = _format,
            BufferMilliseconds = 40
        };
        // Handlers get the raw buffer and the recorded byte count, so they should read only the
        // first count bytes.
        _capture.DataAvailable += (s, e) => OnAudioCaptured?.Invoke(e.Buffer, e.BytesRecorded);

        // When more than 300 ms of audio is queued, overflow makes AddSamples drop the new bytes
        // instead of throwing.
        _playbackBuffer = new BufferedWaveProvider(_format)
        {
            DiscardOnBufferOverflow = true,
            BufferDuration = TimeSpan.FromMilliseconds(300)
        };

        _playback = new WaveOutEvent
        {
            DeviceNumber = playbackDeviceIndex,
            DesiredLatency = 80
        };
        // Init must come before the Play call in Start.
        _playback.Init(_playbackBuffer);
    }

    public void Start()
    {
        _capture.StartRecording();
        _playback.Play();
        Console.WriteLine("[Audio] Capture and playback started");
    }

    public void Stop()
    {
        _capture.StopRecording();
        _playback.Stop();
        Console.WriteLine("[Audio] Capture and playback stopped");
    }

    // Feed received PCM from client into the playback buffer
    public void PlayAudio(byte[] pcm, int offset, int count)
    {
        _playbackBuffer.AddSamples(pcm, offset, count);
    }

    public void Dispose()
    {
        _capture.Dispose();
        _playback.Dispose();
    }

    public static void ListDevices()
    {
        Console.WriteLine("\n=== Audio Capture Devices (WaveIn) ===");
        // These indices are the ones the constructor and FindDeviceIndex use.
        for (int i = 0; i < WaveInEvent.DeviceCount; i++)
        {
            var cap = WaveInEvent.GetCapabilities(i);
            Console.WriteLine($"  [{i}] {cap.ProductName}");
        }

        Console.WriteLine("\n=== Audio Playback Devices (WaveOut) ===");
        for (int i = 0; i < WaveOut.DeviceCount; i++)
        {
            var cap = WaveOut.GetCapabilities(i);
            Console.WriteLine($"  [{i}] {cap.ProductName}");
        }
        Console.WriteLine();
    }

    // Find device index by partial name match
    public static int FindDeviceIndex(string partialName, bool capture)
    {
        if (capture)
        {
            for (int i = 0; i < WaveInEvent.DeviceCount; i++)
                if (WaveInEvent.GetCapabilities(i).ProductName.Contains(partialName, StringComparison.OrdinalIgnoreCase))
                    return i;
        }
        else
        {
            for (int i = 0; i < WaveOut.DeviceCount; i++)
                if (WaveOut.GetCapabilities(i).ProductName.Contains(partialName, StringComparison.OrdinalIgnoreCase))
                    return i;
        }
        // Returns the first match, or -1 if there is none; an empty partialName matches index 0
        // whenever a device exists.
        return -1;
    }
}
