using System;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;

namespace RenroRel
{
    /// <summary>
    /// Interaction logic for SongPropertiesDialog.xaml
    /// </summary>
    public partial class SongPropertiesDialog : MetroWindow
    {
        public string title;
        public string author;
        public string copyright;
        public string instructions;
        /// <summary>
        /// These fields are filled only by OK and are unset after Cancel.
        /// </summary>
        public int ticksPerQuarterNote;

        public SongPropertiesDialog( string sTitle, string sAuthor, string sCopyright, string sInstructions, int iTicksPerQuarterNote )
        {
            InitializeComponent();
            titleTextBox.Text = sTitle;
            authorTextBox.Text = sAuthor;
            copyrightTextBox.Text = sCopyright;
            instructionsTextBox.Text = sInstructions;
            SelectTicksPerQuarter( iTicksPerQuarterNote );
        }

        private void SelectTicksPerQuarter( int iTicksPerQuarterNote )
        {
            // Items are strings, so the match is by text; a value not in the list, such as 100,
            // is added to it so that it can be selected.
            string sTicks = iTicksPerQuarterNote.ToString( );
            if ( !ticksCombo.Items.Contains( sTicks ) )
                ticksCombo.Items.Add( sTicks );
            ticksCombo.SelectedItem = sTicks;
        }

        private void OKButton_Click( object sender, RoutedEventArgs e )
        {
            title = titleTextBox.Text;
            author = authorTextBox.Text;
            copyright = copyrightTextBox.Text;
            instructions = instructionsTextBox.Text;
            // SelectedValue is the string item itself, since no SelectedValuePath is set.
            ticksPerQuarterNote = Convert.ToInt32( ticksCombo.SelectedValue.ToString() );

            DialogResult = true;
        }
    }
}
