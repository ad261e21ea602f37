/*
 * Stand-in for SIPSorcery's media parts and for SIPSorceryMedia.Abstractions and
 * SIPSorceryMedia.Windows (not served by the package registry). Audio formats, the RTP packet
 * reader and the decoder work for real: L16 and PCM_S16LE are decoded here, G.711 (PCMU, PCMA) by
 * NAudio's MuLawDecoder and ALawDecoder and G.722 by its G722Codec. GSM, which no served package
 * decodes, gives silence of the frame's length. The media session, the RTP channel and the Windows
 * audio endpoint open no socket and no device: they only let HelixPhone's code run.
 */
using System.Net;
using System.Net.Sockets;
using NAudio.Codecs;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Abstractions
{
    public enum AudioCodecsEnum { PCMU, GSM, PCMA, G722, L16, PCM_S16LE }

    public readonly record struct AudioFormat(AudioCodecsEnum Codec, int FormatID, int ClockRate = 8000);

    public record EncodedAudioFrame(AudioFormat AudioFormat, byte[] EncodedAudio);

    public interface IAudioSource;

    public interface IAudioSink;
}

namespace SIPSorcery.Media
{
    public class AudioEncoder(bool includeOpus = false, bool forceNoSilenceSuppression = false)
    {
        private const int GsmFrameBytes = 33, GsmFrameSamples = 160;
        private readonly G722CodecState _g722 = new(64000, G722Flags.None);
        private readonly G722Codec _g722Codec = new();

        public short[] DecodeAudio(byte[] encodedSample, AudioFormat format)
        {
            switch (format.Codec)
            {
                case AudioCodecsEnum.L16:
                    return Enumerable.Range(0, encodedSample.Length / 2)
                        .Select(i => (short)(encodedSample[2 * i] << 8 | encodedSample[2 * i + 1])).ToArray();
                case AudioCodecsEnum.PCM_S16LE:
                    return Enumerable.Range(0, encodedSample.Length / 2)
                        .Select(i => (short)(encodedSample[2 * i + 1] << 8 | encodedSample[2 * i])).ToArray();
                case AudioCodecsEnum.PCMU:
                    return encodedSample.Select(MuLawDecoder.MuLawToLinearSample).ToArray();
                case AudioCodecsEnum.PCMA:
                    return encodedSample.Select(ALawDecoder.ALawToLinearSample).ToArray();
                case AudioCodecsEnum.G722:
                    var samples = new short[encodedSample.Length * 2];
                    var count = _g722Codec.Decode(_g722, samples, encodedSample, encodedSample.Length);
                    return samples[..count];
                case AudioCodecsEnum.GSM:
                    return new short[encodedSample.Length / GsmFrameBytes * GsmFrameSamples];
                default:
                    throw new NotSupportedException($"No decoder for {format.Codec}.");
            }
        }
    }

    public class MediaEndPoints
    {
        public IAudioSource? AudioSource { get; set; }
        public IAudioSink? AudioSink { get; set; }
    }

    /// <summary>Holds the call's media; the stand-in negotiates nothing and opens no RTP channel.</summary>
    public class VoIPMediaSession(MediaEndPoints endPoints)
    {
        public MediaEndPoints EndPoints { get; } = endPoints;
        public bool AcceptRtpFromAny { get; set; }
        public AudioStream AudioStream { get; } = new();
        public bool IsClosed { get; private set; }

        public event Action<EncodedAudioFrame>? OnAudioFrameReceived;

        protected virtual RTPChannel CreateRtpChannel() => new(true, null);

        protected void OnReceive(int localPort, IPEndPoint remoteEndPoint, byte[] buffer) { }

        public void Close(string reason) => IsClosed = true;
    }
}

namespace SIPSorcery.Net
{
    public enum RTPChannelSocketsEnum { RTP, Control }

    public readonly record struct SDPAudioVideoMediaFormat(int ID, AudioFormat Format)
    {
        public AudioFormat ToAudioFormat() => Format;
    }

    public class AudioStream
    {
        public SDPAudioVideoMediaFormat NegotiatedFormat { get; set; }
        public int NegotiatedRtpEventPayloadID { get; set; }
    }

    /// <summary>Reads an RTP packet: the payload follows the fixed header, the CSRC list and any extension, less any padding.</summary>
    public class RTPPacket
    {
        public RTPPacket(byte[] packet)
        {
            var offset = 12 + 4 * (packet[0] & 0x0f);
            if ((packet[0] & 0x10) != 0)
                offset += 4 + 4 * (packet[offset + 2] << 8 | packet[offset + 3]);
            var padding = (packet[0] & 0x20) != 0 ? packet[^1] : 0;
            Payload = packet[offset..^padding];
        }

        public byte[] Payload { get; }
    }

    /// <summary>The stand-in channel binds no socket and sends nothing.</summary>
    public class RTPChannel(bool createControlSocket, IPAddress? bindAddress)
    {
        public event Action<int, IPEndPoint, byte[]>? OnRTPDataReceived;
        public event Action<int, IPEndPoint, byte[]>? OnControlDataReceived;
        public event Action<string>? OnClosed;

        public void Start() { }

        public virtual SocketError Send(RTPChannelSocketsEnum sendOn, IPEndPoint destination, byte[] buffer) => SocketError.Success;
    }
}

namespace SIPSorceryMedia.Windows
{
    /// <summary>Stands for the Windows audio devices; it opens none.</summary>
    public class WindowsAudioEndPoint(SIPSorcery.Media.AudioEncoder audioEncoder, int audioOutDeviceIndex, int audioInDeviceIndex,
        bool disableSource, bool disableSink) : IAudioSource, IAudioSink
    {
        public Func<AudioFormat, bool>? FormatFilter { get; private set; }

        public void RestrictFormats(Func<AudioFormat, bool> filter) => FormatFilter = filter;
        public Task Pause() => Task.CompletedTask;
        public Task Resume() => Task.CompletedTask;
        public Task Close() => Task.CompletedTask;
    }
}
