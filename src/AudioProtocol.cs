/*
 * Fixes the audio format at 48 kHz mono 16-bit PCM in 10 ms frames, and puts each payload behind a
 * four-byte header holding a sequence number and a flags word; BuildPacket writes that header and
 * ParsePacket reads it back.
 */
namespace RemoteRadioHost;

public static class AudioProtocol
{
    public const int SampleRate = 48000;
    public const int Channels = 1;
    public const int BitsPerSample = 16;
    public const int FrameMs = 10;
    public const int SamplesPerFrame = SampleRate * FrameMs / 1000; // 480
    public const int BytesPerFrame = SamplesPerFrame * Channels * (BitsPerSample / 8); // 960
    public const int HeaderSize = 4;
    public const int PacketSize = HeaderSize + BytesPerFrame; // 964

    public static byte[] BuildPacket(ushort seq, ushort flags, byte[] pcm, int offset, int length)
    {
        var packet = new byte[HeaderSize + length];
        // Both header words are big-endian, so seq 0x1234 becomes byte 0x12 followed by 0x34.
        packet[0] = (byte)(seq >> 8);
        packet[1] = (byte)(seq & 0xFF);
        packet[2] = (byte)(flags >> 8);
        packet[3] = (byte)(flags & 0xFF);
        Buffer.BlockCopy(pcm, offset, packet, HeaderSize, length);
        return packet;
    }

    public static (ushort seq, ushort flags, byte[] pcm) ParsePacket(byte[] data, int length)
    {
        var seq = (ushort)((data[0] << 8) | data[1]);
        var flags = (ushort)((data[2] << 8) | data[3]);
        // length counts the valid bytes in data and must be at least HeaderSize; the payload after
        // the header is copied into a new array.
        var pcm = new byte[length - HeaderSize];
        Buffer.BlockCopy(data, HeaderSize, pcm, 0, pcm.Length);
        return (seq, flags, pcm);
    }
}
