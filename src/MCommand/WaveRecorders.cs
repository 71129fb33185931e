using System;
using System.Collections.Generic;
using DrawWave;
using NAudio.Wave;
using NAudio.CoreAudioApi;

namespace RenroRel.MCommand
{
    /// <summary>
    /// Records what the machine plays (the default render endpoint) into a .wav file, for the
    /// render-song-to-wave job. The file is closed by StopRecording itself, so it is complete when
    /// that returns.
    /// </summary>
    public class LoopbackRecorder
    {
        public bool _isRecording = false;
        private WasapiLoopbackCapture capture = null;
        private WaveFileWriter writer = null;
        private readonly Object writerLock = new Object();

        public bool IsRecording
        {
            get { return _isRecording; }
        }

        public void StartRecording(string sWavFileName)
        {
            capture = new WasapiLoopbackCapture();
            WaveFormat format = capture.WaveFormat;
            // The shared-mode mix format is 32-bit float in an extensible header; the same bytes
            // are written under a plain float (or PCM) header.
            if (format.BitsPerSample == 32)
                format = WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, format.Channels);
            else
                format = new WaveFormat(format.SampleRate, format.BitsPerSample, format.Channels);
            writer = new WaveFileWriter(sWavFileName, format);
            capture.DataAvailable += OnDataAvailable;
            capture.StartRecording();
            _isRecording = true;
        }

        private void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            lock (writerLock)
            {
                if (writer != null)
                    writer.Write(e.Buffer, 0, e.BytesRecorded);
            }
        }

        public void StopRecording()
        {
            _isRecording = false;
            capture.StopRecording();
            lock (writerLock)
            {
                writer.Dispose();
                writer = null;
            }
            capture.Dispose();
            capture = null;
        }
    }

    /// <summary>
    /// Records the chosen input into a plain 16-bit mono PCM .wav and hands each buffer to the
    /// streaming waveform, so the wave track redraws while recording. The device is chosen by the
    /// name the device lists give, as VoiceToNoteWin does: null or a name with "(MME)" is a wave-in
    /// device (null is device 0), any other name a WASAPI capture endpoint.
    /// </summary>
    public class WaveRecorder
    {
        public NAStreamingWaveform streamingWave;
        private IWaveIn waveIn = null;
        private WaveFileWriter writer = null;
        private bool _bRecording = false;
        private readonly Object writerLock = new Object();

        public WaveRecorder(string selRecordDev, List<WaveInCapabilities> waveInDevices, List<MMDevice> wasapiDevices, string sWavFileName, NAStreamingWaveform stream)
        {
            streamingWave = stream;
            if (selRecordDev != null && !selRecordDev.Contains("(MME)") && wasapiDevices != null)
            {
                foreach (var device in wasapiDevices)
                {
                    if (selRecordDev.Contains(device.FriendlyName))
                        waveIn = new WasapiCapture(device);
                }
            }
            if (waveIn == null)
            {
                WaveIn mmeIn = new WaveIn();
                mmeIn.DeviceNumber = 0;
                if (selRecordDev != null && waveInDevices != null)
                {
                    for (var device = 0; device < waveInDevices.Count; device++)
                    {
                        if (selRecordDev.Contains(waveInDevices[device].ProductName))
                        {
                            mmeIn.DeviceNumber = device;
                            break;
                        }
                    }
                }
                // The stream was made for one channel at 44100 samples per second.
                mmeIn.WaveFormat = new WaveFormat(44100, 1);
                waveIn = mmeIn;
            }
            // WASAPI records at the endpoint's own rate; the stream is told that rate so the live
            // drawing keeps time.
            streamingWave.samplesPerSecond = waveIn.WaveFormat.SampleRate;
            writer = new WaveFileWriter(sWavFileName, new WaveFormat(waveIn.WaveFormat.SampleRate, 16, 1));
            waveIn.DataAvailable += OnDataAvailable;
        }

        public bool IsRecording
        {
            get { return _bRecording; }
        }

        public void StartRecording()
        {
            waveIn.StartRecording();
            _bRecording = true;
        }

        /// <summary>
        /// Reduces each buffer to 16-bit mono (the first channel of each frame; float samples are
        /// scaled by 32767), writes it and feeds it to the streaming waveform.
        /// </summary>
        private void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            WaveFormat format = waveIn.WaveFormat;
            int iBytesPerSample = format.BitsPerSample / 8;
            int iFrameBytes = iBytesPerSample * format.Channels;
            int iNumSamples = e.BytesRecorded / iFrameBytes;
            byte[] monoBytes = new byte[iNumSamples * 2];
            for (int s = 0; s < iNumSamples; s++)
            {
                short sample;
                if (iBytesPerSample == 4)
                    sample = (short)Math.Max(Int16.MinValue, Math.Min(Int16.MaxValue, BitConverter.ToSingle(e.Buffer, s * iFrameBytes) * Int16.MaxValue));
                else
                    sample = BitConverter.ToInt16(e.Buffer, s * iFrameBytes);
                monoBytes[s * 2] = (byte)sample;
                monoBytes[s * 2 + 1] = (byte)(sample >> 8);
            }
            lock (writerLock)
            {
                if (writer == null)
                    return;
                writer.Write(monoBytes, 0, monoBytes.Length);
            }
            streamingWave.AddStreamingChunk(monoBytes, monoBytes.Length);
            streamingWave.NewWaveDataFunc();
        }

        /// <summary>
        /// The file is closed before this returns, so the caller can read it back at once.
        /// </summary>
        public void StopRecording()
        {
            _bRecording = false;
            waveIn.StopRecording();
            lock (writerLock)
            {
                writer.Dispose();
                writer = null;
            }
            waveIn.Dispose();
        }
    }
}
