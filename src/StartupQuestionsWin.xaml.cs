/*
 * Asks the user at startup what to do next. Each of the four buttons stores its choice in eResult,
 * copies the checkbox into bDontShowAgain and sets DialogResult to true, which ends the modal
 * dialog. Escape closes the window without a DialogResult, leaving eResult at OPEN_NEW. Toggling
 * the checkbox saves the AskToSeeTutorial setting at once, as the inverse of the box.
 */
using System.Windows;
using System.Windows.Input;

namespace RenroRel
{
    public partial class StartupQuestionsWin : MahApps.Metro.Controls.MetroWindow
    {
        public enum QuestionResult
        {
            UNSET,
            OPEN_NEW,
            OPEN_EXISTING,
            SEE_TUTORIAL,
            TRY_VOICE_TO_NOTE
        };

        /// <summary>
        /// Starts as OPEN_NEW rather than UNSET, so a caller that reads it after an Escape close
        /// gets OPEN_NEW.
        /// </summary>
        public QuestionResult eResult = QuestionResult.OPEN_NEW;
        public bool bDontShowAgain;

        public StartupQuestionsWin()
        {
            InitializeComponent();
            this.PreviewKeyDown += new KeyEventHandler(HandleEscape);
        }

        private void HandleEscape(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                this.Close();
        }

        private void openNew_Click(object sender, RoutedEventArgs e)
        {
            eResult = QuestionResult.OPEN_NEW;
            this.DialogResult = true;
            bDontShowAgain = dontShowAgain.IsChecked == true;
        }

        private void openExisting_Click(object sender, RoutedEventArgs e)
        {
            eResult = QuestionResult.OPEN_EXISTING;
            this.DialogResult = true;
            bDontShowAgain = dontShowAgain.IsChecked == true;
        }

        private void seeTutorial_Click(object sender, RoutedEventArgs e)
        {
            eResult = QuestionResult.SEE_TUTORIAL;
            this.DialogResult = true;
            bDontShowAgain = dontShowAgain.IsChecked == true;
        }

        private void tryVoiceToNote_Click(object sender, RoutedEventArgs e)
        {
            eResult = QuestionResult.TRY_VOICE_TO_NOTE;
            this.DialogResult = true;
            bDontShowAgain = dontShowAgain.IsChecked == true;
        }

        private void dontShowAgainChanged(object sender, RoutedEventArgs e)
        {
            // A checked box stores false, and the save runs here, so the choice persists even if
            // the dialog is then escaped.
            Properties.Settings.Default.AskToSeeTutorial = dontShowAgain.IsChecked == false;
            Properties.Settings.Default.Save();
        }
    }
}
