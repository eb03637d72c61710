/*
 * Wraps a Concentus Opus encoder and decoder that work on fixed 10 ms frames. Encode reads PCM
 * bytes as 16-bit samples in machine byte order and compresses exactly one frame. Decode expands
 * one packet back to PCM bytes, and DecodePLC synthesizes a frame when no packet is available.
 * Every failure returns null instead of throwing.
 */
using Concentus;
using Concentus.Enums;

namespace RemoteRadioHost;

public sealed class OpusCodec : IDisposable
{
    private readonly IOpusEncoder _encoder;
    private readonly IOpusDecoder _decoder;
    /// <summary>
    /// Samples per channel in one frame; at 48 kHz that is 48000 × 10 / 1000 = 480.
    /// </summary>
    private readonly int _frameSize;

    public OpusCodec(int sampleRate = AudioProtocol.SampleRate, int channels = AudioProtocol.Channels, int bitrate = 16000)
    {
        _frameSize = sampleRate * AudioProtocol.FrameMs / 1000; // 10ms frames at 48kHz = 480 samples

        _encoder = OpusCodecFactory.CreateEncoder(sampleRate, channels, OpusApplication.OPUS_APPLICATION_AUDIO);
        // The bitrate is in bits per second, so at 16000 a 10 ms frame averages about 20 bytes.
        _encoder.Bitrate = bitrate;

        _decoder = OpusCodecFactory.CreateDecoder(sampleRate, channels);
    }

    public byte[]? Encode(byte[] pcm, int offset, int byteCount)
    {
        try
        {
            var shorts = new short[byteCount / 2];
            Buffer.BlockCopy(pcm, offset, shorts, 0, byteCount);

            // 512 bytes is the most one encoded frame may take; at 16 kbps a frame needs about 20.
            var output = new byte[512];
            // Only the first frame's samples are encoded. byteCount must cover at least 960 bytes
            // for mono, or AsSpan throws and the catch returns null.
            var actual = _encoder.Encode(shorts.AsSpan(0, _frameSize * _encoder.NumChannels), _frameSize, output, output.Length);
            if (actual <= 0) return null;

            var result = new byte[actual];
            Buffer.BlockCopy(output, 0, result, 0, actual);
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Opus] Encode error: {ex.Message}");
            return null;
        }
    }

    public byte[]? Decode(byte[] opus, int offset, int count)
    {
        try
        {
            // Holds exactly one frame's samples for every channel.
            var outputShorts = new short[_frameSize * _decoder.NumChannels];
            var actual = _decoder.Decode(opus.AsSpan(offset, count),
                outputShorts.AsSpan(), _frameSize, false);
            if (actual <= 0) return null;

            // actual counts samples per channel, so 480 mono samples become 960 bytes.
            var result = new byte[actual * 2 * _decoder.NumChannels];
            Buffer.BlockCopy(outputShorts, 0, result, 0, result.Length);
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Opus] Decode error: {ex.Message}");
            return null;
        }
    }

    public byte[]? DecodePLC()
    {
        try
        {
            var outputShorts = new short[_frameSize * _decoder.NumChannels];
            // Empty input makes the decoder conceal a lost packet, filling the frame from its own
            // state instead of from data.
            var actual = _decoder.Decode(ReadOnlySpan<byte>.Empty,
                outputShorts.AsSpan(), _frameSize, false);
            if (actual <= 0) return null;

            var result = new byte[actual * 2 * _decoder.NumChannels];
            Buffer.BlockCopy(outputShorts, 0, result, 0, result.Length);
            return result;
        }
        catch { return null; }
    }

    public void Dispose() { }
}
