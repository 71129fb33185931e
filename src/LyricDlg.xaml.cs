using System.Windows;
using MahApps.Metro.Controls;

namespace RenroRel
{
    /// <summary>
    /// Enters or edits the text of one lyric. The window opens at the screen point given, which is
    /// where the lyric is drawn.
    /// </summary>
    public partial class LyricDlg : MetroWindow
    {
        // Set on OK.
        public string lyric = "";

        public LyricDlg(double x, double y, string text)
        {
            InitializeComponent();
            Left = x;
            Top = y;
            lyricBox.Text = text;
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            lyricBox.Focus();
            lyricBox.SelectAll();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            lyric = lyricBox.Text;
            DialogResult = true;
        }
    }
}
