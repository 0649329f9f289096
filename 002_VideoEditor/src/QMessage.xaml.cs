/*
 * Modal message box built on the draggable window and owned by the main window. Show creates a
 * fresh instance, sets the text, reveals either the OK button or the Yes/No pair, and blocks in
 * ShowDialog. Button_Click records the answer in the static _result and closes the dialog, so Show
 * can return it afterwards. The static fields allow only one open dialog at a time.
 */
using System.Windows;
using System.Windows.Controls;

namespace VideoEditor
{
    public partial class QMessage : MovedWindow
    {
        private static QMessage _messageBox;
        /// <summary>
        /// Written by Button_Click and read by Show once ShowDialog returns.
        /// </summary>
        private static MessageBoxResult _result = MessageBoxResult.Cancel;

        private QMessage()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            btnOK.Visibility = System.Windows.Visibility.Collapsed;
            btnYes.Visibility = System.Windows.Visibility.Collapsed;
            btnNo.Visibility = System.Windows.Visibility.Collapsed;
        }

        public static MessageBoxResult Show(string msg, MessageBoxButton button = MessageBoxButton.OK)
        {
            // The reset makes a dialog closed without any button report Cancel rather than the
            // previous answer.
            _result = MessageBoxResult.Cancel;
            if (button == MessageBoxButton.YesNo)
            {
                _messageBox = new QMessage();
                _messageBox.txtQuestion.Text = msg;
                _messageBox.btnYes.Visibility = System.Windows.Visibility.Visible;
                _messageBox.btnNo.Visibility = System.Windows.Visibility.Visible;
                _messageBox.ShowDialog();
                return _result;
            }
            // Any button value other than YesNo, such as OKCancel, gets only the OK button.
            _messageBox = new QMessage();
            _messageBox.txtQuestion.Text = msg;
            _messageBox.btnOK.Visibility = System.Windows.Visibility.Visible;
            _messageBox.ShowDialog();
            return _result;
        }
        
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The exit element maps to Cancel, and any other sender maps to None.
            if (sender == btnOK) _result = MessageBoxResult.OK;
            else if (sender == btnYes) _result = MessageBoxResult.Yes;
            else if (sender == btnNo) _result = MessageBoxResult.No;
            else if (sender == exit) _result = MessageBoxResult.Cancel;
            else _result = MessageBoxResult.None;
            _messageBox.Close();
            _messageBox = null;
        }
    }
}
