using System;
using System.Threading.Tasks;
using System.Windows;
using MahApps.Metro.Controls;
using RenroRel.MSong;
using WaveToNoteOptions;
using WaveToNoteResult;

namespace RenroRel
{
    /// <summary>
    /// Turns recorded or loaded samples into notes: the conversion runs while the dialog shows its
    /// progress, then the user picks the key the notes are corrected to, and OK builds outSong
    /// from them in the caller's track, channel, instrument, tempo, resolution and snap grid.
    /// </summary>
    public partial class VoiceToNPostWin : MetroWindow
    {
        public Song outSong = null;
        /// <summary>
        /// The song's key as the caller gives it (NO_SPECIFIC_KEY when it has none), and after OK
        /// the key of the corrected notes.
        /// </summary>
        public WaveToNote.WaveToNote.MusicalKey correctToKey;

        private WaveToNotesOptions options;
        private short[] samples;
        private uint numSamples;
        private uint sampleRate;
        private ushort track;
        private byte channel;
        private Instrument instrument;
        private uint tempo;
        private int ticksPerQuarter;
        private double snapResolution;
        private WaveToNote.WaveToNote wtn = new WaveToNote.WaveToNote();

        public VoiceToNPostWin(WaveToNotesOptions wtnOptions, short[] shortArray, uint uNumSamples, uint uSampleRate,
            ushort uTrack, byte ucChannel, Instrument oInstrument, uint uTempo, int iTicksPerQuarter,
            double dSnapResolution, WaveToNote.WaveToNote.MusicalKey eCorrectToKey)
        {
            InitializeComponent();
            options = wtnOptions;
            samples = shortArray;
            numSamples = uNumSamples;
            sampleRate = uSampleRate;
            track = uTrack;
            channel = ucChannel;
            instrument = oInstrument;
            tempo = uTempo;
            ticksPerQuarter = iTicksPerQuarter;
            snapResolution = dSnapResolution;
            correctToKey = eCorrectToKey;
        }

        private void Progress(string message, int percent)
        {
            // The conversion reports from its own thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                statusLabel.Content = message;
                progressBar.Value = percent;
            }));
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            wtn.SetCallback(Progress);
            await Task.Run(() => wtn.ConvertWaveToNotes(samples, 0, numSamples, sampleRate, options));
            progressBar.Value = 100;
            if (wtn._eError != WaveToFrequenciesResult.WTNConvertError.CONVERT_OK || wtn._aWMNotes.Count == 0)
            {
                statusLabel.Content = "No notes were found.";
                return;
            }
            // Without a key from the song, one is guessed when the notes are varied enough.
            WaveToNote.WaveToNote.MusicalKey key = correctToKey;
            if (key == WaveToNote.WaveToNote.MusicalKey.NO_SPECIFIC_KEY && wtn.NumUniqueNotes(wtn._aWMNotes) >= options.iMinNotesForKeyCorrection)
                key = wtn.MostLikelyKey();
            keyCombo.SelectedIndex = (int)key;
            statusLabel.Content = string.Format("{0} notes found.", wtn._aWMNotes.Count);
            keyCombo.IsEnabled = true;
            OKButton.IsEnabled = true;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            correctToKey = (WaveToNote.WaveToNote.MusicalKey)keyCombo.SelectedIndex;
            wtn.CorrectNotesBasedOnKey(ref correctToKey, Properties.Settings.Default.WTNKeyCorrectionFraction, options);
            NotesToSong.ConvertNotesToSong(wtn, ticksPerQuarter, snapResolution, out outSong, tempo, track, channel, instrument);
            DialogResult = true;
        }
    }
}
