using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MahApps.Metro.Controls;
using System.Collections.ObjectModel;
using System.Collections.Generic;

using RenroRel.MSong;
using static RenroRel.UI.NoteSubWindow;

namespace RenroRel
{
    /// <summary>
    /// this is the data-structure for instrument images
    /// </summary>
    public class InstrumentType
    {
        /// <summary>
        /// name of instrument
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// image of instrument
        /// </summary>
        public ImageSource Img { get; set; }
        /// <summary>
        /// constructor for InstrumentType
        /// </summary>
        /// <param name="name"></param>
        /// <param name="img"></param>
        public InstrumentType(string name, ImageSource img)
        {
            Name = name;
            Img = img;
        }
    }

    /// <summary>
    /// Description of the ViewSettings
    /// Creates the pop-up window for changing the view filter settings.
    /// </summary>
    public partial class ViewSettings : MetroWindow
    {
        MSong.Song song;
        ViewFilter viewFilter;
        public NoteTrackType trackType;
        /// <summary>
        /// WPF bindings need a property, so the Instruments binding in the XAML goes through this
        /// instead of the field.
        /// </summary>
        public ObservableCollection<InstrumentType> Instruments { get { return instruments; } }
        public ObservableCollection<InstrumentType> instruments = new ObservableCollection<InstrumentType>();

        /// <summary>
        /// Bank is -1 when "No Bank Selection" is chosen.
        /// </summary>
        public Instrument selectedInstrument = new Instrument();
        /// <summary>
        /// Zero-based track indices, e.g. "Track 3" is stored as 2.
        /// </summary>
        public List<int> selectedTracks = new List<int>();
        /// <summary>
        /// Zero-based channel: "Channel 1" is 0.
        /// </summary>
        public byte selectedChannel;

        /// <summary>
        /// You set the channel for a track. 
        /// This boolean will tell useful information: if this is True, then the track properties of that particular track 
        /// Have been modified.
        /// </summary>
        public bool trackPropertiesChanged;
        /// <summary>
        /// Set only by the type options button, so the caller can open the staff or piano roll
        /// options after the dialog closes.
        /// </summary>
        public bool bringUpStaffPianoRollOptions;

        /// <summary>
        /// FIll the variables of this settings object with their default values, the values that should be show in this dialog window
        /// </summary>
        /// <param name="theSong"></param>
        /// <param name="viewFilt"></param>
        /// <param name="trkType"></param>
        public ViewSettings(Song theSong, ViewFilter viewFilt, NoteTrackType trkType)
        {
            song = theSong;
            viewFilter = viewFilt;
            trackType = trkType;
            // Set before InitializeComponent so the Instruments binding finds this object when the
            // XAML is loaded.
            DataContext = this;
            InitializeComponent();
        }

        /// <summary>
        /// Initializes all the widgets in the Dialog View window with the appropriate values.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ViewTypeCombo.Items.Add("Piano Roll View");
            ViewTypeCombo.Items.Add("Staff View");

            for (int i = 0; i < song.NumActiveTracks(); i++)
            {
                // SetTrackOptions and OKButton_Click parse this text back with Substring(6), which
                // skips "Track ". For example, "Track 12" becomes index 11, so the label format
                // must not change.
                trackSelector.Items.Add("Track " + (i + 1));
            }
            //setup the allowable instruments in the list view - the ordering should not change the instrument number
            for (int i = 0; i < MEnums.saMidiMap.Length; i++)
                instruments.Add(new InstrumentType("" + MEnums.saMidiMap[i] + "   ", new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Images/instrument/"+MEnums.saMidiMapBitmap[i]))));

            //add player banks to the list of options
            for (int i = -1; i < 256; i++)
            {
                if (i == -1)
                    BankCombo.Items.Add("No Bank Selection");
                else
                {
                    BankCombo.Items.Add("Bank " + i);
                }
            }

            //add player channels to the list of options (effects the color of the notes)
            for (int i = 0; i < 16; i++)
            {
                // Shown as 1–16, but the combo index 0–15 is used directly as the channel.
                ChannelCombo.Items.Add("Channel " + (i + 1));
            }

            SelectTracksBasedOnViewFilter();
            // Cleared last because selecting tracks above sets the bank combo, and its handler
            // sets this flag.
            trackPropertiesChanged = false;
        }

        /// <summary>
        /// Loads the existing view filter into the created filter.
        /// </summary>
        void SelectTracksBasedOnViewFilter()
        {
            // Any other track type leaves the view combo unselected.
            if (trackType == NoteTrackType.PIANO_ROLL_VIEW)
            {
                ViewTypeCombo.SelectedIndex = 0;
            }
            else if (trackType == NoteTrackType.STAFF_VIEW)
            {
                ViewTypeCombo.SelectedIndex = 1;
            }

            // tracks
            for (ushort i = 0; i < song.NumActiveTracks(); i++)
            {
                if (viewFilter.IsTrackShown(i))
                {
                    // Each added selection raises trackSelector_SelectionChanged, which refills
                    // the instrument, bank and channel widgets.
                    trackSelector.SelectedItems.Add(trackSelector.Items[i]);
                }
            }
        }

        /// <summary>
        /// Per-track widgets are disabled when several tracks are selected. With none selected they
        /// stay enabled and keep their values.
        /// </summary>
        private void SetTrackOptions()
        {
            //if we have multiple items in the selector for tracks
            if (trackSelector.SelectedItems.Count > 1)
            {
                instrumentSelector.IsEnabled = false;
                BankCombo.IsEnabled = false;
                ChannelCombo.IsEnabled = false;
                return;
            }

            instrumentSelector.IsEnabled = true;
            BankCombo.IsEnabled = true;
            ChannelCombo.IsEnabled = true;

            if (trackSelector.SelectedItems.Count == 0)
                return;

            int trackNum = int.Parse(trackSelector.SelectedItems[0].ToString().Substring(6)) - 1;

            byte channel = 0;
            Instrument inst = new Instrument();
            song.GetTrackDefaults(trackNum, ref channel, ref inst);

            // Works because the instrument list index equals the instrument number.
            instrumentSelector.SelectedIndex = inst.instrument;
            instrumentSelector.ScrollIntoView(instrumentSelector.Items[inst.instrument]);

            if (inst.GetBank() == -1)
                BankCombo.SelectedIndex = 0;
            else
                BankCombo.SelectedIndex = inst.GetBank() + 1;
            ChannelCombo.SelectedIndex = channel;
        }

        /// <summary>
        /// Saves the values selected from the widgets when the OK button is clicked (select channel, tracks, instruments...)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // The combo index is used as the enum value, so the item order must match
            // NoteTrackType's numbering.
            trackType = (NoteTrackType)ViewTypeCombo.SelectedIndex;
            // tracks 
            for (int i = 0; i < trackSelector.SelectedItems.Count; i++)
            {
                int trackNum = int.Parse(trackSelector.SelectedItems[i].ToString().Substring(6)) - 1;
                selectedTracks.Add(trackNum);
            }
            // Checks all 1024 track slots, so any slot not selected, active or not, is hidden, and
            // every change sets the flag.
            for (int num = 0; num < 1024; num++)
            {
                bool selected = selectedTracks.Contains(num);

                if (viewFilter.IsTrackShown((ushort)num) != selected)
                {
                    trackPropertiesChanged = true;
                    viewFilter.SetTrackShown((ushort)num, selected);
                }
            }

            // channel and instruments
            selectedChannel = (byte)ChannelCombo.SelectedIndex;
            if(! viewFilter.IsChannelShown((byte)ChannelCombo.SelectedIndex))
                trackPropertiesChanged = true;

            selectedInstrument.instrument = (byte)instrumentSelector.SelectedIndex;
            selectedInstrument.bank = BankCombo.SelectedIndex - 1;

            if(!viewFilter.IsInstrumentShown(selectedInstrument.instrument))
                trackPropertiesChanged = true;

            DialogResult = true;
        }

        /// <summary>
        /// Perform actions when some track is selected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void trackSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetTrackOptions();
        }

        /// <summary>
        /// The flag is set before OKButton_Click closes the dialog, so the caller sees both
        /// together.
        /// </summary>
        private void optionsClick(object sender, RoutedEventArgs e)
        {
            bringUpStaffPianoRollOptions = true;
            OKButton_Click(sender, e);
        }

        /// <summary>
        /// Set the Type options button to a string value
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void typeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string selection = (sender as ComboBox).SelectedItem as string;
            // For example, "Staff View" becomes "Staff Options".
            typeOptionsButton.Content = selection.Replace(" View", "") + " Options";
        }
        /// <summary>
        /// Perform actions when the bank combo is changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BankCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // trackPropertiesChanged is PUBLIC. For safety, we should set it to true when any track is modified.
            trackPropertiesChanged = true;
        }
    }
}
