/*
 * Wraps NAudio for the settings screen: lists the input and output devices by WaveIn and WaveOut
 * index, and plays a short test tone on a chosen output. Enumeration errors are logged and a
 * possibly partial list is returned instead of throwing.
 */
using HelixPhone.Models;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace HelixPhone.Services;

public class AudioDevice
{
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;

    public override string ToString() => Name;
}

public class AudioService
{
    private readonly LogService _log;

    public AudioService(LogService log)
    {
        _log = log;
    }
    public List<AudioDevice> GetInputDevices()
    {
        var devices = new List<AudioDevice>();
        try
        {
            // Each device's list position equals its WaveIn index, which is what the view model's
            // selected index relies on.
            for (int i = 0; i < WaveIn.DeviceCount; i++)
            {
                var info = WaveIn.GetCapabilities(i);
                devices.Add(new AudioDevice { Index = i, Name = info.ProductName });
            }
        }
        catch (Exception error)
        {
            _log.Error("Error enumerating input devices", error);
        }
        return devices;
    }

    public List<AudioDevice> GetOutputDevices()
    {
        var devices = new List<AudioDevice>();
        try
        {
            for (int i = 0; i < WaveOut.DeviceCount; i++)
            {
                var info = WaveOut.GetCapabilities(i);
                devices.Add(new AudioDevice { Index = i, Name = info.ProductName });
            }
        }
        catch (Exception error)
        {
            _log.Error("Error enumerating output devices", error);
        }
        return devices;
    }

    public bool TestAudio(int outputDeviceIndex)
    {
        WaveOut? output = null;
        try
        {
            output = new WaveOut { DeviceNumber = outputDeviceIndex };
            // A 440 Hz sine at 8000 samples per second, mono, cut to 500 ms.
            ISampleProvider provider = new SignalGenerator(8000, 1)
            {
                Frequency = 440,
                Type = SignalGeneratorType.Sin
            }.Take(TimeSpan.FromMilliseconds(500));

            output.Init(provider);
            output.Play();
            // Not awaited, so TestAudio returns as soon as playback starts; cleanup happens in the
            // background.
            _ = FinishTestAsync(output);
            return true;
        }
        catch (Exception ex)
        {
            output?.Dispose();
            _log.Error("Audio test failed", ex);
            return false;
        }
    }

    private async Task FinishTestAsync(WaveOut output)
    {
        try
        {
            // Waits 600 ms, 100 ms more than the tone, before stopping; with ConfigureAwait(false)
            // the stop and dispose run on a thread-pool thread.
            await Task.Delay(600).ConfigureAwait(false);
            using (output)
                output.Stop();
        }
        catch (Exception error)
        {
            _log.Error("Stop audio test", error);
        }
    }
}
