/*
 * Records both directions of a call into an 8 kHz, 16-bit mono WAV file and can upload it
 * afterwards. Start opens the writer and a 20 ms timer. Audio decodes each sent or received
 * payload into its own sample queue, and the timer mixes both queues into the file. Finish drains
 * what is left, closes the file and starts the upload. All queue and writer access happens under
 * one lock. When recording is disabled or Start failed, the writer stays null, so Audio and Finish
 * do nothing.
 */
using NAudio.Wave;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using HelixPhone.Models;

namespace HelixPhone.Services;

internal sealed class CallRecordingService(RecordingSettings config, LogService log, string? directory = null)
{
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly LogService _log = log;
    private readonly object _gate = new();
    private readonly Queue<short> _local = [];
    private readonly Queue<short> _remote = [];
    /// <summary>
    /// Separate decoders keep the sent and received streams apart.
    /// </summary>
    private readonly AudioEncoder _localDecoder = new(includeOpus: false, forceNoSilenceSuppression: false);
    private readonly AudioEncoder _remoteDecoder = new(includeOpus: false, forceNoSilenceSuppression: false);
    private WaveFileWriter? _writer;
    private Timer? _timer;
    private string? _path;

    public void Start(string to, string from)
    {
        string digits(string number) => Regex.Replace(number, "[^0-9]", "");
        if (!config.Enabled) return;
        try
        {
            var folder = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HelixPhone", "recordings");
            Directory.CreateDirectory(folder);
            // The name holds only the digits of both numbers, the local time to the minute and a
            // GUID, so two calls in the same minute still get different files.
            var name = $"{digits(to)}_{digits(from)}_{DateTime.Now:yyyy_MM_dd_HH_mm}_{Guid.NewGuid():N}.wav";
            lock (_gate)
            {
                _path = Path.Combine(folder, name);
                _writer = new WaveFileWriter(_path, new WaveFormat(8000, 16, 1));
                // After a 60 ms start delay, the timer writes 160 samples every 20 ms, which is 20
                // ms of audio at 8000 samples per second.
                _timer = new Timer(_ =>
                {
                    try { lock (_gate) if (_writer is not null) Mix(160); }
                    catch (Exception ex) { _log.Error("Recording timer", ex); }
                }, null, 60, 20);
            }
        }
        catch (Exception ex) { _log.Error("Start recording", ex); }
    }
    public static bool Supported(AudioFormat format) => format.Codec is
        AudioCodecsEnum.PCMU or AudioCodecsEnum.PCMA or
        AudioCodecsEnum.GSM or AudioCodecsEnum.G722 or AudioCodecsEnum.L16 or AudioCodecsEnum.PCM_S16LE;

    internal static short[] Decode(AudioEncoder decoder, AudioFormat format, byte[] payload)
    {
        // Packets in any other codec decode to nothing, so they add no samples to the queue.
        if (!Supported(format)) return [];
        var decoded = decoder.DecodeAudio(payload, format);
        // L16 output is read as sample pairs, and each pair is averaged into one sample. For
        // example, 1000 and 3000 become 2000, which halves the count.
        if (format.Codec != AudioCodecsEnum.L16) return decoded;
        var mono = new short[decoded.Length / 2];
        for (var i = 0; i < mono.Length; i++) mono[i] = (short)((decoded[2 * i] + decoded[2 * i + 1]) / 2);
        return mono;
    }

    public void Audio(bool sent, AudioFormat format, byte[] payload)
    {
        lock (_gate)
        {
            if (_writer is null) return;
            try
            {
                var decoded = Decode(sent ? _localDecoder : _remoteDecoder, format, payload);
                var dest = sent ? _local : _remote;
                foreach (var sample in decoded) dest.Enqueue(sample);
            }
            catch (Exception ex) { _log.Warn("Recording decode", ex); }
        }
    }

    private void Mix(int count)
    {
        var output = new short[count];
        for (var i = 0; i < output.Length; i++)
        {
            // An empty queue yields zero, so a silent or missing direction does not stall the mix.
            _local.TryDequeue(out var localSample);
            _remote.TryDequeue(out var remoteSample);
            // The sum is scaled by 0.7 and clamped. For example, 20000 plus 20000 gives 28000,
            // while 30000 plus 30000 gives 42000, which is clamped to 32767.
            output[i] = (short)Math.Clamp((localSample + remoteSample) * 0.7, short.MinValue, short.MaxValue);
        }
        _writer!.WriteSamples(output, 0, output.Length);
    }

    public void Finish()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            if (_writer is null) return;
            try
            {
                while (_local.Count + _remote.Count > 0) Mix(Math.Min(8000, Math.Max(_local.Count, _remote.Count)));
            }
            finally
            {
                _writer.Dispose();
                _writer = null;
            }
        }
        // The upload starts after the lock is released and is not awaited.
        if (_path is not null && !string.IsNullOrWhiteSpace(config.UploadUrl))
            _ = UploadRecordingAsync(_path, config.UploadUrl!, config.ApiKey);
    }

    private async Task UploadRecordingAsync(string filePath, string uploadUrl, string? apiKey)
    {
        var attempt = 0;
        // Makes up to three attempts, pausing two seconds after each failed one except the last.
        // Both a non-success status and an exception count as a failed attempt.
        while (attempt < 3)
        {
            try
            {
                using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                using var content = new MultipartFormDataContent();
                var fileContent = new StreamContent(fileStream);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
                content.Add(fileContent, "file", Path.GetFileName(filePath));
                using var request = new HttpRequestMessage(HttpMethod.Post, uploadUrl) { Content = content };
                if (!string.IsNullOrWhiteSpace(apiKey))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
                if (response.IsSuccessStatusCode) { _log.Log($"Recording uploaded ({(int)response.StatusCode})"); return; }
                _log.Warn($"Recording upload attempt {attempt + 1} failed: {response.StatusCode}");
            }
            catch (Exception ex) { _log.Warn("Upload recording", ex); }
            if (attempt < 2) await Task.Delay(2000);
            attempt++;
        }
        _log.Error("Recording upload failed after three attempts.");
    }
}
