using System.Windows;
using System.Windows.Controls;
using SqlSage.Extension.ViewModels;

namespace SqlSage.Extension
{
    /// <summary>The chat pane's content, bound to a <see cref="ChatViewModel"/>.</summary>
    public partial class ChatView : UserControl
    {
        public ChatView()
        {
            InitializeComponent();
        }

        // PasswordBox.Password cannot be bound, so the key is handed over here and not kept.
        private void OnSaveKey(object sender, RoutedEventArgs e)
        {
            // An empty box is ignored, so no empty key reaches the store.
            if (DataContext is ChatViewModel vm && KeyBox.Password.Length > 0)
            {
                vm.SaveApiKey(KeyBox.Password);
                // Cleared straight after the hand-over so the key does not stay in the control.
                KeyBox.Clear();
            }
        }
    }
}
