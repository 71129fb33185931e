/*
 * Captures live audio through NAudio, either an MME WaveIn device or a WASAPI capture endpoint,
 * and turns each delivered block into 16-bit mono samples appended to one growing buffer.
 * WaveToNote analyses the part of that buffer it has not yet consumed into frequency segments.
 * Menu items built in Window_Loaded choose the device: DeviceClick stops capture and keeps the
 * header text, then StartRecording rebuilds the device through CreateWaveInDevice before it may
 * open a WAV writer. InTuneD2D draws the segments onto a Direct2D canvas, from OnDataAvailable for
 * MME input and from a 10 ms timer for WASAPI input. Pitch-range changes from the numeric control
 * or from InTuneD2D callbacks are clamped, saved to settings and pushed into the analysis options.
 */
using RenroRel.GenericDraw;
using JalreLin;
using MahApps.Metro.Controls;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SharpDX.Direct2D1;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using WaveToNote;
using WaveToNoteOptions;

namespace RenroRel
{
    public partial class VoiceToNoteWin : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Selects where redrawing happens: timer_Tick draws only for WASAPI_INPUT and
        /// OnDataAvailable draws only for MME_INPUT. The value stays UNDEFINED_INPUT until
        /// CreateWaveInDevice first runs.
        /// </summary>
        private enum WaveInputType
        {
            UNDEFINED_INPUT,
            MME_INPUT,
            WASAPI_INPUT
        }

        /// <summary>
        /// DURING writes each raw captured block as it arrives. ON_CLOSE writes the whole converted
        /// sample buffer in one go when recording stops. The constructor sets DURING from settings,
        /// and DeviceClick clears it for WASAPI devices.
        /// </summary>
        private enum RecordToFile
        {
            NO_RECORD_TO_FILE,
            RECORD_TO_FILE_DURING,
            RECORD_TO_FILE_ON_CLOSE
        }

        private int iSelectedString = 1;
        private GenericDraw.DeviceDrawSDX drawDevice = null;
        /// <summary>
        /// Passed by ref into InTuneD2D.Draw together with currentTimeOffset and latestScrollPos.
        /// scrollBar_Scroll sets it to a fraction of currentTimeOffset, and latestScrollPos true
        /// snaps it back to the newest data.
        /// </summary>
        private int timeXOffset = 0;
        private int currentTimeOffset = 0;
        /// <summary>
        /// MainDraw recomputes graphRect and volumeRect on every draw, while instrumentRect keeps
        /// its zero size in this code.
        /// </summary>
        private JalreLin.DrawRect graphRect = new JalreLin.DrawRect(0, 0, 0, 0);
        private JalreLin.DrawRect volumeRect = new JalreLin.DrawRect(0, 0, 0, 0);
        private JalreLin.DrawRect instrumentRect = new JalreLin.DrawRect(0, 0, 0, 0);
        private bool latestScrollPos = true;
        private InTuneD2D.InTuneD2D inTuneD2D = null;
        private VoiceToNoteWin.RecordToFile recordToFile = VoiceToNoteWin.RecordToFile.NO_RECORD_TO_FILE;
        private WaveFileWriter writer;
        private Stopwatch stopwatch = new Stopwatch();
        private DispatcherTimer timer = new DispatcherTimer();

        /// <summary>
        /// Re-entrancy guard: a call that finds it set returns at once, so the samples of that
        /// block are not added to waveBuffer.
        /// </summary>
        private bool inOnDataAvailable = false;
        // WASAPI input runs OnDataAvailable on its capture thread while the UI timer draws, so
        // the segments and the volume level are changed and read under this lock.
        private readonly Object segmentsLock = new Object();
        /// <summary>
        /// Mean segment volume of the latest block divided by 32768, so an average level of 16384
        /// gives 0.5.
        /// </summary>
        private double volumeLevelNormed = 0;
        private double currentFrequency = 0;
        private double avgFrequency = 0;

        /// <summary>
        /// Holds the full menu header, including its " (MME)" or " (WASAPI)" suffix, because
        /// CreateWaveInDevice matches devices by substring. Null selects MME device 0.
        /// </summary>
        private String selectedDevice = null;
        private IWaveIn waveIn = null;
        private List<WaveInCapabilities> waveInDevices = null;
        private List<MMDevice> devices = null;

        public WaveToNote.WaveToNote wtn;
        public WaveToNotesOptions options;

        /// <summary>
        /// Every converted mono sample since the window opened. bufferStartPos is the first sample
        /// the analysis has not consumed, and bufferEndPos is one past the last sample written.
        /// </summary>
        public short[] waveBuffer;
        private int bufferStartPos;
        public int bufferEndPos;
        public UInt32 samplesPerSecond = 0;
        /// <summary>
        /// Parallel to waveFormatEnums, so index i pairs a rate with its 16-bit mono format flag.
        /// CreateWaveInDevice searches both arrays from a chosen index downward.
        /// </summary>
        private UInt32[] samplesPerSecondOptions = new UInt32[] { 11025, 22050, 44100, 48000, 96000 };
        private SupportedWaveFormat[] waveFormatEnums = new SupportedWaveFormat[] { SupportedWaveFormat.WAVE_FORMAT_1M16, SupportedWaveFormat.WAVE_FORMAT_2M16, SupportedWaveFormat.WAVE_FORMAT_4M16, SupportedWaveFormat.WAVE_FORMAT_48M16, SupportedWaveFormat.WAVE_FORMAT_96M16 };
        private WaveInputType waveInputType = WaveInputType.UNDEFINED_INPUT;

        /// <summary>
        /// A null paramWTNOptions gives default analysis options.
        /// </summary>
        public VoiceToNoteWin(ref WaveToNotesOptions paramWTNOptions)
        {
            InitializeComponent();

            if (RenroRel.Properties.Settings.Default.WTNRecordWave == true)
            {
                recordToFile = RecordToFile.RECORD_TO_FILE_DURING;
            }

            // The control holds half the saved span. For example, low 40 and high 80 give (80 - 40
            // + 1) / 2 = 20 by integer division. If this raises ValueChanged, the handler does
            // nothing because options is still null here.
            pitchRange.Value = (RenroRel.Properties.Settings.Default.WTNHighPitch - RenroRel.Properties.Settings.Default.WTNLowPitch + 1) / 2;

            // The buffer starts at 33,554,432 samples, which is about 761 seconds at 44100 Hz or 699
            // seconds at 48000 Hz; OnDataAvailable doubles it when a block would not fit.
            waveBuffer = new short[1024 * 32 * 1024];
            bufferStartPos = 0;
            bufferEndPos = 0;
            wtn = new WaveToNote.WaveToNote();
            if (paramWTNOptions == null)
                options = new WaveToNotesOptions();
            else
                options = paramWTNOptions;

            inTuneD2D = new InTuneD2D.InTuneD2D(SelectString, ChangePitchRange);
            inTuneD2D.stringLineWidth = 2.0f;
            inTuneD2D.traceLineWidth = 1.0f;
            inTuneD2D.graphHorizontalLineWidth = 1.0f;
            // The displayed range is the detection range narrowed by two semitones at each end,
            // the reverse of the ±2 margin that ChangePitchRange adds.
            inTuneD2D.SetOptions(options, options.iLowestMIDIPitchDetected + 2, options.iHighestMIDIPitchDetected - 2);
        }

        /// <summary>
        /// Lists MME devices first, in device-number order, then active WASAPI capture endpoints.
        /// It starts the 10 ms draw timer and begins capture with selectedDevice still null, which
        /// means MME device 0.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            int deviceCount = WaveIn.DeviceCount;
            waveInDevices = new List<WaveInCapabilities>();

            for (int device = 0; device < deviceCount; device++)
            {
                var capability = WaveIn.GetCapabilities(device);
                waveInDevices.Add(capability);
                var deviceMenu = new MenuItem();
                deviceMenu.Header = capability.ProductName;
                deviceMenu.Header = capability.ProductName + " (MME)";
                deviceMenu.Click += DeviceClick;
                deviceMenu.IsCheckable = true;
                deviceMenu.IsChecked = false;
                devicesMenu.Items.Add(deviceMenu);
            }

            var deviceEnumerator = new MMDeviceEnumerator();
            devices = deviceEnumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).ToList();
            foreach (var device in devices)
            {
                var deviceMenu = new MenuItem();
                deviceMenu.Header = device.FriendlyName + " (WASAPI)";
                deviceMenu.Click += DeviceClick;
                deviceMenu.IsCheckable = true;
                deviceMenu.IsChecked = false;
                devicesMenu.Items.Add(deviceMenu);
            }

            timer.Tick += new EventHandler(timer_Tick);
            timer.Interval = new TimeSpan(0, 0, 0, 0, 10);
            timer.Start();

            StartRecording();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            if (waveInputType == WaveInputType.WASAPI_INPUT)
            {
                MainDraw();
            }
        }

        /// <summary>
        /// The clicked header identifies the device, and the old capture must be stopped before
        /// CreateWaveInDevice replaces it. Choosing a WASAPI device turns off writing to file. A
        /// header equal to "Default Windows Input" maps to null, which means MME device 0.
        /// </summary>
        private void DeviceClick(object sender, RoutedEventArgs e)
        {
            StopRecording();
            selectedDevice = ((MenuItem)sender).Header.ToString();
            if (selectedDevice.Contains("(WASAPI)") == true)
            {
                recordToFile = VoiceToNoteWin.RecordToFile.NO_RECORD_TO_FILE;
            }
            else if (selectedDevice == "Default Windows Input")
            {
                selectedDevice = null;
            }
            StartRecording();
        }

        private void SelectString(int iString)
        {
            iSelectedString = iString;
        }

        /// <summary>
        /// Clamps the range to MIDI 12..108, saves it, and widens detection by two semitones on
        /// each side. For example, 5..120 becomes 12..108, and detection then covers 10..110. The
        /// frequency limits are reset to 0 alongside the MIDI limits.
        /// </summary>
        private void ChangePitchRange(int lowMIDIPitch, int highMIDIPitch, int targetPitch)
        {
            lowMIDIPitch = Math.Max(lowMIDIPitch, 12);
            highMIDIPitch = Math.Min(highMIDIPitch, 108);

            RenroRel.Properties.Settings.Default.WTNLowPitch = (byte)lowMIDIPitch;
            RenroRel.Properties.Settings.Default.WTNHighPitch = (byte)highMIDIPitch;
            RenroRel.Properties.Settings.Default.Save();

            options.iLowestMIDIPitchDetected = lowMIDIPitch - 2;
            options.iHighestMIDIPitchDetected = highMIDIPitch + 2;
            options.dLowestFrequencyDetected = 0;
            options.dHighestFrequencyDetected = 0;
            if (inTuneD2D != null)
            {
                inTuneD2D.ChangePitchRange(lowMIDIPitch, highMIDIPitch);
            }
            MainDraw();
        }

        /// <summary>
        /// Reuses the cached drawing wrapper while the canvas render target keeps the same native
        /// pointer. A different target gets a new wrapper bound to it.
        /// </summary>
        private GenericDraw.DeviceDraw GetDeviceDraw(Object renderToTarget)
        {
            if (drawDevice == null || ((RenderTarget)drawDevice.GetRenderDevice()).NativePointer != ((RenderTarget)renderToTarget).NativePointer)
            {
                drawDevice = new GenericDraw.DeviceDrawSDX();
                drawDevice.SetRenderDevice(renderToTarget);
            }
            return drawDevice;
        }

        /// <summary>
        /// For a canvas 1000 wide, the graph spans x 0–950 and the volume bar spans 980–1000.
        /// Drawing holds segmentsLock so the segment list cannot grow during a WASAPI capture
        /// callback.
        /// </summary>
        private void MainDraw()
        {
            if (mainCanvas.TwoDRenderTarget != null && (wtn != null))
            {
                graphRect.Left = 0f;
                graphRect.Top = 1;
                graphRect.Width = (float)(mainCanvas.Width * 0.95f);
                graphRect.Height = (float)mainCanvas.Height - 2;

                volumeRect.Left = (float)(mainCanvas.Width * 0.98f);
                volumeRect.Top = 1; ;
                volumeRect.Width = (float)(mainCanvas.Width * 0.02f);
                volumeRect.Height = (float)mainCanvas.Height - 2;

                mainCanvas.BeginDraw();
                lock (segmentsLock)
                {
                    inTuneD2D.Draw(GetDeviceDraw(mainCanvas.TwoDRenderTarget), wtn._aFreqAnalysisSegments, 
                    volumeLevelNormed, instrumentRect, graphRect, volumeRect, null,
                    iSelectedString, ref timeXOffset, ref currentTimeOffset, ref latestScrollPos, samplesPerSecond);
                }
                mainCanvas.EndDraw();
            }
        }

        private void Menu_Tuning_Options(object sender, RoutedEventArgs e)
        {
            MainDraw();
        }

        private void mainCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The pitch-range half-width is passed along with the click position so InTuneD2D can
            // apply it to the clicked note.
            inTuneD2D.HandleClick(e.GetPosition(mainCanvas).X, e.GetPosition(mainCanvas).Y, (int)pitchRange.Value.Value, 0);
        }

        /// <summary>
        /// Keeps the centre of the displayed notes and applies the control value as half-width. For
        /// example, displayed 40..80 with value 12 gives 48..72. ChangePitchRange then clamps and
        /// saves again, so the clamped values overwrite the settings written here.
        /// </summary>
        private void pitchRange_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (this.options != null)
            {
                int noteRangeCenter = (inTuneD2D.lowNoteDisplayed + inTuneD2D.highNoteDisplayed) / 2;
                int noteRangeOffset = (int)pitchRange.Value.Value;

                RenroRel.Properties.Settings.Default.WTNHighPitch = (byte)(noteRangeCenter + noteRangeOffset);
                RenroRel.Properties.Settings.Default.WTNLowPitch = (byte)(noteRangeCenter - noteRangeOffset);
                RenroRel.Properties.Settings.Default.Save();

                ChangePitchRange(noteRangeCenter - noteRangeOffset, noteRangeCenter + noteRangeOffset, noteRangeCenter);
            }
        }

        /// <summary>
        /// At 0.95 or more the view snaps to the newest data and keeps following it. Below that,
        /// with currentTimeOffset 2000 and NewValue 0.5, timeXOffset becomes 1000 and following
        /// stops.
        /// </summary>
        private void scrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            if (e.NewValue >= 0.95)
            {
                timeXOffset = currentTimeOffset;
                latestScrollPos = true;
            }
            else
            {
                timeXOffset = (int)(currentTimeOffset * e.NewValue);
                latestScrollPos = false;
            }
        }

        /// <summary>
        /// Any existing device is disposed and its WAV file finalized before a new one is created.
        /// </summary>
        private void CreateWaveInDevice()
        {
            if (waveIn != null)
            {
                waveIn.Dispose();
                waveIn = null;
                FinalizeWaveFile();
            }

            if (selectedDevice == null || selectedDevice.Contains("(MME)"))
            {
                waveIn = new WaveIn();
                waveInputType = WaveInputType.MME_INPUT;
                if (selectedDevice == null)
                    ((WaveIn)waveIn).DeviceNumber = 0;
                else
                {
                    // The first device whose product name appears in the header is taken.
                    for (var device = 0; device < waveInDevices.Count; device++)
                    {
                        if (selectedDevice.Contains(waveInDevices[device].ProductName))
                        {
                            ((WaveIn)waveIn).DeviceNumber = device;
                            break;
                        }
                    }
                }
                // The start index is 2 + WTNHighRecordSpeed, clamped to 2..4. A setting of 0 tries
                // 44100 first, 1 tries 48000 and 2 or more tries 96000. The loop below then steps
                // down to the first rate the device supports, down to 11025.
                int samplesRateMultipliersIndex = samplesPerSecondOptions.Length - 3 + 
                                                  RenroRel.Properties.Settings.Default.WTNHighRecordSpeed;
                if (samplesRateMultipliersIndex >= samplesPerSecondOptions.Length)
                {
                    samplesRateMultipliersIndex = samplesPerSecondOptions.Length - 1;
                }
                if (samplesRateMultipliersIndex < (samplesPerSecondOptions.Length - 3))
                {
                    samplesRateMultipliersIndex = samplesPerSecondOptions.Length - 3;
                }
                for (int multipliersIndex = samplesRateMultipliersIndex; multipliersIndex >= 0; multipliersIndex--)
                {
                    if (waveInDevices[((WaveIn)waveIn).DeviceNumber].SupportsWaveFormat(waveFormatEnums[multipliersIndex]))
                    {
                        samplesPerSecond = samplesPerSecondOptions[multipliersIndex];
                        // This format is 16-bit mono, so OnDataAvailable takes its 16-bit mono
                        // branch for MME input.
                        waveIn.WaveFormat = new WaveFormat((int)samplesPerSecond, 1);
                        break;
                    }
                }
            }
            else
            {
                // The WASAPI device keeps its own capture format, and samplesPerSecond is taken
                // from it. 32-bit data is read as IEEE floats in OnDataAvailable.
                waveInputType = WaveInputType.WASAPI_INPUT;
                foreach (var device in devices)
                {
                    if (selectedDevice.Contains(device.FriendlyName))
                    {
                        waveIn = new WasapiCapture(device);
                        samplesPerSecond = (uint)waveIn.WaveFormat.SampleRate;
                    }
                }
            }

            waveIn.DataAvailable += OnDataAvailable;
            waveIn.RecordingStopped += OnRecordingStopped;
        }

        /// <summary>
        /// Converts each block to 16-bit mono, keeping only the first channel of stereo frames. For
        /// example, 3840 bytes of 32-bit stereo give 480 frames and 480 samples, and a float of 0.5
        /// becomes 16383. It then analyses from bufferStartPos to bufferEndPos and averages over
        /// only the segments this call added.
        /// </summary>
        private void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            if (inOnDataAvailable == true)
                return;
            inOnDataAvailable = true;

            int currentAvgStartPos = 0;
            // The segment count before analysis, which marks where this block's new segments
            // begin.
            if (wtn._aFreqAnalysisSegments != null)
                currentAvgStartPos = wtn._aFreqAnalysisSegments.Count;

            uint nNewSamples = 0;
            // Every format below gives at most one sample per two bytes.
            if (bufferEndPos + e.BytesRecorded / 2 > waveBuffer.Length)
                Array.Resize(ref waveBuffer, waveBuffer.Length * 2);
            if (waveIn.WaveFormat.BitsPerSample == 32 && waveIn.WaveFormat.Channels == 2)
            {
                int bytesRecordedInUShorts = e.BytesRecorded / 8;
                for (int s = 0; s < bytesRecordedInUShorts; s++)
                {
                    var newSample = System.BitConverter.ToSingle(e.Buffer, s * 8) * Int16.MaxValue;
                    waveBuffer[s + bufferEndPos] = (short)newSample;
                }
                bufferEndPos += bytesRecordedInUShorts;
            }
            else if (waveIn.WaveFormat.BitsPerSample == 32 && waveIn.WaveFormat.Channels == 1)
            {
                int bytesRecordedInUShorts = e.BytesRecorded / 4;
                for (int s = 0; s < bytesRecordedInUShorts; s++)
                {
                    var newSample = System.BitConverter.ToSingle(e.Buffer, s * 4) * Int16.MaxValue;
                    waveBuffer[s + bufferEndPos] = (short)newSample;
                }
                bufferEndPos += bytesRecordedInUShorts;
            }
            else if (waveIn.WaveFormat.BitsPerSample == 16 && waveIn.WaveFormat.Channels == 1)
            {
                int bytesRecordedInUShorts = e.BytesRecorded / 2;
                for (int s = 0; s < bytesRecordedInUShorts; s++)
                {
                    waveBuffer[s + bufferEndPos] = System.BitConverter.ToInt16(e.Buffer, s * 2);
                }
                bufferEndPos += bytesRecordedInUShorts;
            }
            else if (waveIn.WaveFormat.BitsPerSample == 16 && waveIn.WaveFormat.Channels == 2)
            {
                int bytesRecordedInUShorts = e.BytesRecorded / 4;
                for (int s = 0; s < bytesRecordedInUShorts; s++)
                {
                    waveBuffer[s + bufferEndPos] = System.BitConverter.ToInt16(e.Buffer, s * 4);
                }
                bufferEndPos += bytesRecordedInUShorts;
            }

            lock (segmentsLock)
            {
                wtn.ConvertWaveToFrequencies(waveBuffer, (UInt32)bufferStartPos, (UInt32)bufferEndPos, samplesPerSecond, options);

                double dTotalFrequency = 0.0;
                int nAvgFrequencyCount = 0;
                double dTotalVolumeLevel = 0;
                int nVolumeCount = wtn._aFreqAnalysisSegments.Count - currentAvgStartPos;
                for (int f = currentAvgStartPos; f < wtn._aFreqAnalysisSegments.Count; f++)
                {
                    if (wtn._aFreqAnalysisSegments[f].dFrequency > 0)
                    {
                        dTotalFrequency += wtn._aFreqAnalysisSegments[f].dFrequency;
                        nAvgFrequencyCount++;
                        currentFrequency = wtn._aFreqAnalysisSegments[f].dFrequency;
                    }
                    dTotalVolumeLevel += wtn._aFreqAnalysisSegments[f].usAverageVolumeLevel;
                    nNewSamples += wtn._aFreqAnalysisSegments[f].uSampledSize;
                }

                if (nAvgFrequencyCount > 0)
                    avgFrequency = dTotalFrequency / nAvgFrequencyCount;

                if (nVolumeCount > 0)
                {
                    volumeLevelNormed = dTotalVolumeLevel / nVolumeCount;
                    volumeLevelNormed /= 32768.0;
                    // The start moves forward only by the samples the new segments consumed, so a
                    // tail too short for a segment is analysed again with the next block.
                    bufferStartPos += (int)nNewSamples;
                }
                else
                {
                    volumeLevelNormed = 0.0;
                }
            }

            if (waveInputType == WaveInputType.MME_INPUT)
            {
                MainDraw();
            }

            if (recordToFile == VoiceToNoteWin.RecordToFile.RECORD_TO_FILE_DURING)
            {
                if (writer != null)
                {
                    // Raw bytes in the device format, which matches the format StartRecording gave
                    // the writer.
                    writer.Write(e.Buffer, 0, e.BytesRecorded);
                }
            }
            inOnDataAvailable = false;
        }

        private void OnRecordingStopped(object sender, StoppedEventArgs e)
        {
            if (recordToFile == VoiceToNoteWin.RecordToFile.RECORD_TO_FILE_DURING)
            {
                FinalizeWaveFile();
            }
            else if (recordToFile == VoiceToNoteWin.RecordToFile.RECORD_TO_FILE_ON_CLOSE)
            {
                if (writer != null)
                {
                    // Two bytes per short sample, so the whole buffer from index 0 is written in
                    // its converted 16-bit form.
                    int totalBytes = bufferEndPos * 2;
                    byte[] writeBuffer = new byte[totalBytes];
                    Buffer.BlockCopy(waveBuffer, 0, writeBuffer, 0, totalBytes);
                    writer.Write(writeBuffer, 0, bufferEndPos * 2);
                    FinalizeWaveFile();
                }
            }
        }

        /// <summary>
        /// The device is created first because the writer takes its WaveFormat. Each start
        /// overwrites WaveToNote.wav in the ApplicationData folder.
        /// </summary>
        private void StartRecording()
        {
            CreateWaveInDevice();
            if (recordToFile != VoiceToNoteWin.RecordToFile.NO_RECORD_TO_FILE)
            {
                if (writer != null)
                {
                    writer.Dispose();
                    writer = null;
                }

                string fullPath = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WaveToNote.wav");

                writer = new WaveFileWriter(fullPath, waveIn.WaveFormat);
            }
            stopwatch.Start();
            waveIn.StartRecording();
        }

        private void FinalizeWaveFile()
        {
            if (writer != null)
            {
                writer.Close();
                writer.Dispose();
                writer = null;
            }
        }

        private void StopRecording()
        {
            if (waveIn != null)
            {
                // The stopwatch is stopped only for WASAPI input before the device is stopped and
                // disposed.
                if (waveInputType == VoiceToNoteWin.WaveInputType.WASAPI_INPUT)
                {
                    stopwatch.Stop();
                }
                waveIn.StopRecording();
                waveIn.Dispose();
                waveIn = null;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The timer is stopped first so no tick draws while capture is being torn down.
            timer.Stop();
            StopRecording();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {

        }

        private void Window_LayoutUpdated(object sender, EventArgs e)
        {

        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog and reports true to the
            // caller.
            this.DialogResult = true;
        }
    }
}
