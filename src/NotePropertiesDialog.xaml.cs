/*
 * Edits one note's length in ticks, its note-on and note-off velocities and, when allowed, its
 * accidental, and shows a picture of the matching note value. The constructor builds two 17-entry
 * tick tables from the ticks per quarter note. These tables are indexed like the duration types
 * and like the image list, and CalcDurationType, the picture and the plus and minus buttons all
 * read them. On OK the chosen values are copied into public fields for the caller to read after a
 * true dialog result; the passed note is only read, never changed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using RenroRel.MSong;

namespace RenroRel
{
    /// <summary>
    /// Interaction logic for NotePropertiesDialog.xaml
    /// </summary>
    public partial class NotePropertiesDialog : MahApps.Metro.Controls.MetroWindow
    {
        private MidiMsgNote note;
        private int ticksPerQuarterNote;

        /// <summary>
        /// Results for the caller, filled only by OKButton_Click.
        /// </summary>
        public int noteTicks;
        public byte noteVelocity, noteOffVelocity;

        /// <summary>
        /// Set on OK only while the accidental option is shown; otherwise it keeps its default
        /// value.
        /// </summary>
        public MidiMsgNote.AccidentalType accidentalType;

        /// <summary>
        /// Lowest tick count for each duration type index; a length belongs to the last type whose
        /// minimum it reaches.
        /// </summary>
        List<int> minNoteDurationsForType;
        /// <summary>
        /// Tick length that the plus and minus buttons set for each type index; index 11, for
        /// example, is one quarter note.
        /// </summary>
        List<int> noteDurations;
        List<BitmapImage> durationImages = new List<BitmapImage>();

        bool showAccidentalOpt;

        public NotePropertiesDialog(int iBars, int iBeats, int iTicks, MidiMsgNote theNote, int iTicksPerQuarterNote, bool showAccidentalOption)
        {
            InitializeComponent();
            showAccidentalOpt = showAccidentalOption;

            if(!showAccidentalOpt)
            {
                accidentalCombo.Visibility = Visibility.Hidden;
            }

            // Multipliers of a quarter note from 1/16 up to 4, in the same order as the images.
            // Each minimum lies roughly halfway between the nominal values of its neighbours, so a
            // length snaps to the nearer type. With 480 ticks per quarter, index 11 has 480
            // nominal and 420 minimum, and index 12 has 640 and 559.
            double[] nominalMult = { 1.0 / 16, 3.0 / 32, 1.0 / 8, 1.0 / 6, 3.0 / 16, 1.0 / 4, 1.0 / 3, 3.0 / 8, 1.0 / 2, 2.0 / 3, 3.0 / 4, 1.0, 4.0 / 3, 3.0 / 2, 2.0, 3.0, 4.0 };
            double[] minMult = { 0, 2.5 / 32, 3.5 / 32, 0.1458333332, 0.1770833332, 7.0 / 32, 0.2916666, 0.3541666, 14.0 / 32, 0.5833332, 0.7083332, 28.0 / 32, 1.16664, 1.4164, 56.0 / 32, 2.5, 3.5 };
            minNoteDurationsForType = new List<int>();
            noteDurations = new List<int>();
            for(int i = 0; i < 17; i++)
            {
                minNoteDurationsForType.Add((int)(minMult[i] * iTicksPerQuarterNote));
                noteDurations.Add((int)(nominalMult[i] * iTicksPerQuarterNote));
            }

            LoadNoteImages();

            ticksPerQuarterNote = iTicksPerQuarterNote;
            
            note = theNote;

            // Setting the box can raise noteTicksBox_ValueChanged, which looks up the tables and
            // images, so those are built first.
            noteTicksBox.Value = theNote.GetDuration().ticks;
            velocitySlider.Value = theNote.GetVelocity();
            noteOffVelocitySlider.Value = theNote.GetNoteOffVelocity();

            // Combo index and AccidentalType value are cast to each other here and on OK, so the
            // items must stay in enum order.
            accidentalCombo.SelectedIndex = (int)theNote.GetAccidental();
        }

        public MEnums.NoteDurationType CalcDurationType(int iTicksDuration)
        {
            // Finds the first minimum above the length and steps back one. With 480 ticks per
            // quarter, 500 ticks passes 420 but not 559, giving index 11. A negative length gives
            // NDT_64, and one at or above the last minimum (1680) gives NDT_1.
            for(int i = 0; i < minNoteDurationsForType.Count; ++i)
            {
                if(minNoteDurationsForType[i] > iTicksDuration)
                {
                    --i;
                    MEnums.NoteDurationType noteType = (MEnums.NoteDurationType)i;
                    if((int)noteType < 0)
                    {
                        return MEnums.NoteDurationType.NDT_64;
                    }
                    return noteType;
                }
            }
            return MEnums.NoteDurationType.NDT_1;
        }

        private void LoadNoteImages()
        {
            durationImages.Add(new BitmapImage(new Uri("pack://application:,,,/Images/Durations/SixtyFourth.png")));
            durationImages.Add(new BitmapImage(new Uri("pack://application:,,,/Images/Durations/SixtyFourthDotted.png")));
            durationImages.Add(new BitmapImage(new Uri("pack://application:,,,/Images/Durations/ThirtySecond.png")));
            durationImages.Add(new BitmapImage(new Uri("pack://application:,,,/Images/Durations/TwentyFourth.png")));
            durationImages.Add(new BitmapImage(new Uri("pack://application:,,,/Images/Durations/ThirtySecondDotted.png")));
            durationImages.Add(new BitmapImage(new Uri("pack://application:,,,/Images/Durations/Sixteenth.png")));
            durationImages.Add(new BitmapImage(new Uri("pack://application:,,,/Images/Durations/Twelfth.png")));
            durationImages.Add(new BitmapImage(new Uri("pack://application:,,,/Images/Durations/SixteenthDotted.png")));
            durationImages.Add(new BitmapImage(new Uri("pack://application:,,,/Images/Durations/Eighth.png")));
            durationImages.Add(new BitmapImage(new Uri("pack://application:,,,/Images/Durations/Sixth.png")));
            durationImages.Add(new BitmapImage(new Uri("pack://application:,,,/Images/Durations/EighthDotted.png")));
            durationImages.Add(new BitmapImage(new Uri("pack://application:,,,/Images/Durations/Quarter.png")));
            durationImages.Add(new BitmapImage(new Uri("pack://application:,,,/Images/Durations/Third.png")));
            durationImages.Add(new BitmapImage(new Uri("pack://application:,,,/Images/Durations/QuarterDotted.png")));
            durationImages.Add(new BitmapImage(new Uri("pack://application:,,,/Images/Durations/Half.png")));
            durationImages.Add(new BitmapImage(new Uri("pack://application:,,,/Images/Durations/HalfNoteDotted.png")));
            durationImages.Add(new BitmapImage(new Uri("pack://application:,,,/Images/Durations/WholeNote.png")));
        }

        private void SetNoteImage(int iNoteTicks)
        {
            MEnums.NoteDurationType noteType = CalcDurationType(iNoteTicks);

            // The enum value is used directly as the image index.
            noteImage.Source = durationImages[(int)noteType];
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // An emptied box keeps the note's own length.
            noteTicks = (int)(noteTicksBox.Value ?? note.GetDuration().ticks);
            noteVelocity = (byte)velocitySlider.Value;
            noteOffVelocity = (byte)noteOffVelocitySlider.Value;
            if (showAccidentalOpt)
            {
                accidentalType = (MidiMsgNote.AccidentalType)accidentalCombo.SelectedIndex;
            }
            this.DialogResult = true;
        }

        private void noteTicksBox_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (noteTicksBox.Value.HasValue)
                SetNoteImage((int)noteTicksBox.Value);
        }

        private void plusButton_Click(object sender, RoutedEventArgs e)
        {
            // An empty box counts as 0, the smallest type, so plus then sets index 1 (45 ticks at
            // 480 per quarter).
            MEnums.NoteDurationType noteType = CalcDurationType((int)(noteTicksBox.Value ?? 0));
            if(noteType < MEnums.NoteDurationType.NDT_1)
            {
                noteType = (MEnums.NoteDurationType)((int)noteType + 1);
                noteTicksBox.Value = noteDurations[(int)noteType];
            }
        }

        private void minusButton_Click(object sender, RoutedEventArgs e)
        {
            MEnums.NoteDurationType noteType = CalcDurationType((int)(noteTicksBox.Value ?? 0));
            // Steps down one type and replaces the length with that type's nominal ticks. At 480
            // per quarter, 500 ticks is index 11, so minus sets index 10, which is 360 ticks; at
            // index 0 nothing changes.
            if((int)noteType > 0)
            {
                noteType = (MEnums.NoteDurationType)((int)noteType - 1);
                noteTicksBox.Value = noteDurations[(int)noteType];
            }
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.LoadHelp("mm_cs71.html");
        }
    }
}
