/*
 * Extends the VoIP media session so each outgoing RTP audio packet passes through OutgoingAudio.
 * OutgoingAudio can drop the packet while silenced; after a successful send, the payload is handed
 * to AudioSent for recording. Received RTP and control data go to the session's normal receive
 * handler, and closing the channel closes the session.
 */
using System.Net.Sockets;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace HelixPhone.Services;

internal sealed class CallMediaSession(MediaEndPoints endpoints) : VoIPMediaSession(endpoints)
{
    public OutgoingAudio AudioOutput { get; } = new();
    public Action<AudioFormat, byte[]>? AudioSent { get; set; }
    protected override RTPChannel CreateRtpChannel()
    {
        var channel = new AudioChannel(this);
        channel.OnRTPDataReceived += OnReceive;
        channel.OnControlDataReceived += OnReceive;
        channel.OnClosed += Close;
        channel.Start();
        return channel;
    }

    private sealed class AudioChannel(CallMediaSession session) : RTPChannel(true, null)
    {
        public override SocketError Send(RTPChannelSocketsEnum socket, System.Net.IPEndPoint destination, byte[] bytes)
        {
            if (socket != RTPChannelSocketsEnum.RTP)
                return base.Send(socket, destination, bytes);
            // The payload type is the low seven bits of the second RTP header byte; the mask
            // removes the marker bit.
            var payloadType = bytes[1] & 0x7f;
            var stream = session.AudioStream;
            // RTP event packets skip silencing when the event type differs from the audio format.
            // An event ID of zero is treated as no event format negotiated.
            if (stream.NegotiatedRtpEventPayloadID != 0 && payloadType == stream.NegotiatedRtpEventPayloadID &&
                stream.NegotiatedFormat.ID != payloadType)
                return base.Send(socket, destination, bytes);
            return session.AudioOutput.Send(() => base.Send(socket, destination, bytes), () =>
            {
                var format = stream.NegotiatedFormat;
                if (format.ID == payloadType)
                    session.AudioSent?.Invoke(format.ToAudioFormat(), new RTPPacket(bytes).Payload);
            });
        }
    }
}

internal sealed class OutgoingAudio
{
    private readonly object _gate = new();
    private bool _silenced;

    public void Silence(bool value) { lock (_gate) _silenced = value; }

    public SocketError Send(Func<SocketError> transmit, Action record)
    {
        lock (_gate)
        {
            // While silenced, packets are dropped but reported as sent. The lock makes Silence
            // wait for any send already in progress.
            if (_silenced) return SocketError.Success;
            var result = transmit();
            if (result == SocketError.Success) record();
            return result;
        }
    }
}
