/*
 * Shows the crash-report prompt with localized texts and returns the user's choice through
 * DialogResult: true for the send button and false for the other. The bAfterGame flag switches the
 * wording between sending before the game starts and sending before closing.
 */
using System.Windows;

namespace MelreNix
{
    /// <summary>
    ///     Interaction logic for CrashDialog.xaml
    /// </summary>
    public partial class CrashDialog
    {
        public CrashDialog(bool bAfterGame = false)
        {
            InitializeComponent();

            Title = Properties.Lockit.crash_dialog_title;
            sendButtonTitle.Text = bAfterGame ? Properties.Lockit.crash_dialog_send_and_close : Properties.Lockit.crash_dialog_sendButton_title;
            startGameButton.Content = bAfterGame ? Properties.Lockit.crash_dialog_dont_send_and_close : Properties.Lockit.crash_dialog_startButton_title;
            infoTextBlock.Text = bAfterGame ? Properties.Lockit.crash_dialog_info : Properties.Lockit.crash_dialog_info_new;
            warningTextBlock.Text = Properties.Lockit.crash_dialog_warning;
            infoMailTextBlock.Text = Properties.Lockit.crash_dialog_info_email_textblock;
            mailTextBox.Text = Properties.Lockit.crash_dialog_temp_email;
            additionalInfoTextBox.Text = Properties.Lockit.crash_dialog_additional_info;
            
            ShowActivated = true;
            WindowState = WindowState.Normal;
            Topmost = true;

            SetAdditionalInfoTextBlock();
        }

        /// <summary>
        /// Setting DialogResult makes ShowDialog return true; WPF allows this only for a window
        /// opened with ShowDialog.
        /// </summary>
        private void SendAndStartButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void StartGameButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Appends the clipboard text to the additional-info box when, compared in lowercase, it
        /// contains fatal error, unhandled exception or wm-win64; the appended text keeps its
        /// original case.
        /// </summary>
        private void SetAdditionalInfoTextBlock()
        {
            string clipText = Clipboard.GetText();
            string curPhrase = clipText.ToLower();
            
            if (curPhrase.Contains("fatal error") || curPhrase.Contains("unhandled exception") || curPhrase.Contains("wm-win64"))
            {
                additionalInfoTextBox.Text += "\n" + clipText;
            }
        }
    }
}
