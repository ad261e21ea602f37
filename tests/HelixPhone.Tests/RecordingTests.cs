/*
 * Exercises the call recording service. The recorder is started, fed audio in both directions, and
 * finished; the tests then check the WAV file it writes, the upload it sends to a loopback
 * endpoint, its G.711 and L16 decoding, and the silencing of outgoing packets. Recordings and logs
 * share one temporary folder, which is removed after the upload endpoint is closed.
 */
using System.Net.Sockets;
using HelixPhone.Models;
using HelixPhone.Services;
using NAudio.Wave;
using SIPSorceryMedia.Abstractions;
using SIPSorcery.Media;

namespace HelixPhone.Tests;

public sealed class RecordingTests : IDisposable
{
    /// <summary>
    /// Test audio is supplied as 16-bit little-endian PCM, so the bytes built by Samples carry
    /// exactly the sample values being checked.
    /// </summary>
    private static readonly AudioFormat Pcm = new(AudioCodecsEnum.PCM_S16LE, 96);
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly Loopback _upload = new();

    public void Dispose()
    {
        _upload.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// The API key set here is the one the upload test expects in the Bearer header.
    /// </summary>
    private CallRecordingService Recorder(bool enabled, string uploadUrl = "") =>
        new(new RecordingSettings { Enabled = enabled, UploadUrl = uploadUrl, ApiKey = "rec-key" }, new LogService(_folder), _folder);

    /// <summary>
    /// Repeats one sample value count times as little-endian byte pairs; for example, Samples(1000,
    /// 2) gives four bytes holding two samples of 1000.
    /// </summary>
    private static byte[] Samples(short value, int count) =>
        Enumerable.Repeat(BitConverter.GetBytes(value), count).SelectMany(b => b).ToArray();

    [Fact]
    public void BothDirectionsAreMixedIntoAnEightKilohertzWav()
    {
        var recorder = Recorder(enabled: true);
        recorder.Start("555", "1001");
        // Each direction receives a quiet chunk and then a loud chunk, so both a normal mix and an
        // overflowing mix reach the file.
        recorder.Audio(sent: true, Pcm, Samples(1000, 800));
        recorder.Audio(sent: false, Pcm, Samples(2000, 800));
        recorder.Audio(sent: true, Pcm, Samples(30000, 800));
        recorder.Audio(sent: false, Pcm, Samples(30000, 800));
        recorder.Finish();

        using var wav = new WaveFileReader(Assert.Single(Directory.GetFiles(_folder, "555_1001_*.wav")));
        Assert.Equal((8000, 16, 1), (wav.WaveFormat.SampleRate, wav.WaveFormat.BitsPerSample, wav.WaveFormat.Channels));
        var bytes = new byte[wav.Length];
        wav.ReadExactly(bytes);
        // The samples are collected into a set, so the checks only ask whether a value occurs and
        // ignore where it occurs.
        var mixed = Enumerable.Range(0, bytes.Length / 2).Select(i => BitConverter.ToInt16(bytes, 2 * i)).ToHashSet();
        // The quiet pair of 1000 and 2000 is expected to mix to 2100. The loud pair of 30000 each
        // exceeds the 16-bit range and must saturate at short.MaxValue instead of wrapping.
        Assert.Contains((short)2100, mixed);
        Assert.Contains(short.MaxValue, mixed);
    }

    [Fact]
    public void L16IsAveragedPairwise()
    {
        // The L16 payload is big-endian: 0x03E8 is 1000 and 0x0BB8 is 3000. Averaging the pair
        // gives the single sample 2000.
        var payload = new byte[] { 0x03, 0xE8, 0x0B, 0xB8 };
        Assert.Equal([2000], CallRecordingService.Decode(new AudioEncoder(), new AudioFormat(AudioCodecsEnum.L16, 11), payload));
    }

    [Fact]
    public void G711PacketsDecodeToTheirSamples()
    {
        // For µ-law, byte 0x80 must decode to 32124 and byte 0x00 to -32124.
        Assert.Equal([32124, -32124], CallRecordingService.Decode(new AudioEncoder(), new AudioFormat(AudioCodecsEnum.PCMU, 0), [0x80, 0x00]));
        // For A-law, byte 0xAA must decode to 32256 and byte 0x2A to -32256.
        Assert.Equal([32256, -32256], CallRecordingService.Decode(new AudioEncoder(), new AudioFormat(AudioCodecsEnum.PCMA, 8), [0xAA, 0x2A]));
    }

    [Fact]
    public void NothingIsWrittenWhenRecordingIsOff()
    {
        // An upload URL is set even though recording is off, so the test can also prove that no
        // upload is attempted.
        var recorder = Recorder(enabled: false, _upload.Url);
        recorder.Start("555", "1001");
        recorder.Audio(sent: true, Pcm, Samples(1000, 160));
        recorder.Finish();
        Assert.Empty(Directory.GetFiles(_folder, "*.wav"));
        Assert.True(_upload.Quiet(200));
    }

    [Fact]
    public void TheRecordingIsUploadedWithItsKey()
    {
        var recorder = Recorder(enabled: true, _upload.Url + "upload");
        // The remote number "+1 555" is expected to appear as 1555 in the uploaded file name.
        recorder.Start("+1 555", "1001");
        recorder.Audio(sent: false, Pcm, Samples(500, 160));
        recorder.Finish();

        var upload = _upload.Next();
        Assert.Equal("/upload", upload.Path);
        Assert.Equal("Bearer rec-key", upload.Headers["Authorization"]);
        Assert.StartsWith("multipart/form-data", upload.Headers["Content-Type"]);
        Assert.Contains("filename=1555_1001_", upload.Body);
        Assert.Contains("audio/wav", upload.Body);
        // The success is logged into the test folder after the reply, so it is awaited before cleanup.
        Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(_folder, "*.log")
            .Any(file => File.ReadAllText(file).Contains("Recording uploaded (200)")), 5000));
    }

    [Fact]
    public void OutgoingAudioDropsPacketsWhileSilenced()
    {
        var output = new OutgoingAudio();
        var log = new List<string>();
        // The first callback sends the packet and returns its result, and the second records it.
        // The log shows which callbacks ran and in what order.
        SocketError Send(SocketError result) => output.Send(() => { log.Add("sent"); return result; }, () => log.Add("recorded"));

        // While silenced, neither callback runs and Send still reports success.
        output.Silence(true);
        Assert.Equal(SocketError.Success, Send(SocketError.Success));
        Assert.Empty(log);
        output.Silence(false);
        // After a successful send the packet is recorded. After a failed send only the send runs,
        // and its error is returned unchanged.
        Send(SocketError.Success);
        Assert.Equal(SocketError.HostUnreachable, Send(SocketError.HostUnreachable));
        Assert.Equal(["sent", "recorded", "sent"], log);
    }
}
