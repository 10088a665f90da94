/*
 * Asks the user for one line of text: a title, a prompt and a box holding the default answer.
 * With isPassword the text is typed into a masked box. ShowDialog returns true on OK; Answer holds
 * the text typed so far either way.
 */
using System.Windows;

namespace PelleZa.Dialogs
{
    public partial class InputDialog : Window
    {
        private readonly bool _isPassword;

        public InputDialog(string title, string prompt, string defaultAnswer, bool isPassword = false)
        {
            InitializeComponent();
            _isPassword = isPassword;
            Title = title;
            PromptText.Text = prompt;
            if (isPassword)
            {
                AnswerTextBox.Visibility = Visibility.Collapsed;
                AnswerPasswordBox.Visibility = Visibility.Visible;
                AnswerPasswordBox.Password = defaultAnswer;
            }
            else
            {
                AnswerTextBox.Text = defaultAnswer;
            }
            Loaded += (_, _) =>
            {
                if (_isPassword)
                    AnswerPasswordBox.Focus();
                else
                {
                    AnswerTextBox.Focus();
                    AnswerTextBox.SelectAll();
                }
            };
        }

        public string Answer => _isPassword ? AnswerPasswordBox.Password : AnswerTextBox.Text;

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
