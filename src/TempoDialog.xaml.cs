using System;
using System.Windows;
using System.Windows.Controls;


namespace RenroRel
{
    // class to hold data for Tempo list box data
    class TempoItem
    {
        /// <summary>
        /// These names are bound by name in the list columns; renaming them blanks the columns.
        /// </summary>
        public string atTime { get; set; }
        public string tempoValue { get; set; }
        public TempoItem(string AtTime, string TempoVal)
        {
            this.atTime = AtTime;
            this.tempoValue = TempoVal;
        }
    };

    public partial class TempoDialog : MahApps.Metro.Controls.MetroWindow
    {
        MSong.Song song;
        MCommand.CommandProcessor cmmdProcessor;

        public TempoDialog(MSong.Song theSong, MCommand.CommandProcessor cmdPr)
        {
            InitializeComponent();

            song = theSong;
            cmmdProcessor = cmdPr;
            UpdateListBox();

            // set list box selection to first item
            temposListView.SelectedIndex = 0;
        }

        void UpdateListBox()
        {
            temposListView.Items.Clear();
            UInt32 microsecondsPerBeat = 0;
            MSong.MidiTime tempoTime = new MSong.MidiTime();

            // add each tempo to the list box
            tempoTime = 0;
            int iMeasure = 0, iBeat = 0, iTick = 0;

            // The first tempo is always listed at time zero, and the do-loop always adds it, so
            // the list is never empty.
            song.FirstTempo(ref microsecondsPerBeat);
            do
            {
                // convert time to bar time
                MSong.MidiTime timeRemainder = new MSong.MidiTime();
                song.TicksToBarTime(tempoTime, ref iMeasure, ref iBeat, ref iTick, ref timeRemainder);

                // 6e8 divided by microseconds per beat gives tenths of BPM, truncated: 500000
                // gives 1200, shown as 120; 444444 gives 135.
                double bpm = ((int)((60 * 10000000.0) / microsecondsPerBeat)) / 10.0;
                // Measure and beat are shown from 1 and ticks from 0, so bar time 0,0,0 displays
                // as 1:1:0.
                temposListView.Items.Add(new TempoItem(String.Format("{0}:{1}:{2}",
                    iMeasure + 1, iBeat + 1, iTick),
                    bpm.ToString()));
            } while (song.NextTempo(ref tempoTime, ref microsecondsPerBeat));
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void temposListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            EnableDisableDelete();
        }

        private void addButton_Click(object sender, RoutedEventArgs e)
        {
            CallSetTempoDialog(false);
            EnableDisableDelete();
        }

        /// <summary>
        /// The first tempo cannot be deleted; deleteButton_Click checks the same rule.
        /// </summary>
        private void EnableDisableDelete()
        {
            if (temposListView.SelectedIndex == 0)
                deleteButton.IsEnabled = false;
            else
                deleteButton.IsEnabled = true;
        }

        private void CallSetTempoDialog(bool bJustChange)
        {
            // get the current values from the selected item
            MSong.MidiTime tempoInTicks = new MSong.MidiTime();
            UInt32 microsecondsPerBeat = 0;

            // With no selection the time keeps its initial value and the tempo is 500000
            // microseconds per beat, which is 60,000,000 / 500,000 = 120 BPM.
            if (temposListView.SelectedIndex >= 0)
                song.GetTempoInfo(temposListView.SelectedIndex,
                    ref tempoInTicks, ref microsecondsPerBeat);
            else
                // else use default of 120
                microsecondsPerBeat = 500000;

            MSong.MidiTime tempoOverhang = new MSong.MidiTime();
            int iMeasure = 0, iBeat = 0, iTick = 0;
            song.TicksToBarTime(tempoInTicks, ref iMeasure, ref iBeat, ref iTick,
                ref tempoOverhang);

            // then bring up set Tempo dialog with this item as default
            ChangeTempoDialog dlg = new ChangeTempoDialog(microsecondsPerBeat,
                iMeasure, iBeat, iTick, bJustChange, song);
            dlg.ShowInTaskbar = false;
            dlg.Owner = this;
            if (dlg.ShowDialog() == true)
            {
                MSong.MidiTime time_of_New_Tempo = new MSong.MidiTime();
                // A beat past the bar's meter steps back to the bar's last beat; the dialog keeps
                // the ticks within one beat, so the loop ends.
                while (!song.BarTimeToTicks(dlg.bars, dlg.beats, dlg.ticks, ref time_of_New_Tempo))
                    dlg.beats--;

                // check first that tempo is after previous tempo
                MSong.MidiTime lastTempoInTicks = new MSong.MidiTime();
                UInt32 lastMicroSecPerBeat = 0;
                if (temposListView.SelectedIndex > 0)
                    song.GetTempoInfo(temposListView.SelectedIndex - 1,
                        ref lastTempoInTicks, ref lastMicroSecPerBeat);

                // Equal times are rejected too; the first row has no earlier entry to check
                // against.
                if (temposListView.SelectedIndex > 0
                    && time_of_New_Tempo <= lastTempoInTicks)
                {
                    MessageBox.Show(this,
                        "Cannot accept time value: Time is before previous tempo entry's time.",
                        "Music MasterWorks",
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                    // Returns before any command runs, so the song and the list are unchanged.
                    return;
                }

                // get differerence between time of new Tempo and current time; this will be added to
                // all subsequent notes if we are only changing ticks time
                MSong.MidiTime offset_Ticks = time_of_New_Tempo;
                // Moving a tempo from tick 960 to 1440 gives an offset of 480, which is added to
                // every later tempo.
                offset_Ticks -= tempoInTicks;

                // call SetTempo command, and record index, because adding the tempo will reorder
                // tempos by time
                MC_SetTempo command = new MC_SetTempo(song, time_of_New_Tempo, dlg.microsecondsPerBeat,
                    temposListView.SelectedIndex, bJustChange);
                cmmdProcessor.Execute(command);
                // Reselect at the position the command reports, because re-sorting by time may
                // move the entry; the shift loop below starts after it.
                temposListView.SelectedIndex = command.iTempoIndexPos;

                // if we are only changing the tempo, not the time at which the change occurs, we now have to go
                // through subsequent tempi and change their time to this tempo's time + the saved off_Ticks
                if (bJustChange && offset_Ticks != 0)
                {
                    // adjust times of other tempos
                    for (int i = temposListView.SelectedIndex + 1;
                        i < temposListView.Items.Count; i++)
                    {
                        MSong.MidiTime time = new MSong.MidiTime();
                        UInt32 uTempo = 0;
                        song.GetTempoInfo(i, ref time, ref uTempo);

                        // time is changed by offset_ticks
                        time += offset_Ticks;

                        // call Set Tempo command, with justChangeTempo = true. Our new tempo
                        // has the same time as the last, so we don't need the index back
                        MC_SetTempo command2 = new MC_SetTempo(song, time, uTempo,
                            i, bJustChange);
                        cmmdProcessor.Execute(command2);
                    }
                }
                // Rebuilds the rows from the song so the list shows the new order and times.
                UpdateListBox();
            }
        }

        private void deleteButton_Click(object sender, RoutedEventArgs e)
        {
            int i = temposListView.SelectedIndex;
            if (i > 0)
            {
                // Song and list are removed at the same index so they stay in step; the same index
                // then selects the entry that followed.
                song.DeleteTempo(i);
                temposListView.Items.RemoveAt(i);
                temposListView.SelectedIndex = i;

                EnableDisableDelete();
            }
        }

        private void changeButton_Click(object sender, RoutedEventArgs e)
        {
            CallSetTempoDialog(true);
            EnableDisableDelete();
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.LoadHelp("mm_cs28.html");
        }
    }
}
