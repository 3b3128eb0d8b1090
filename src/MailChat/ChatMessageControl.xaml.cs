using System.Windows;
using System.Windows.Controls;

namespace MailChat
{
    /// <summary>
    /// 一个聊天的界面：消息列表和发送面板
    /// </summary>
    public partial class ChatMessageControl : UserControl
    {
        public ChatMessageControl(MCChat chat)
        {
            InitializeComponent();
            DataContext = chat;
        }

        /// <summary>
        /// 引用这条消息
        /// </summary>
        private void btnQuote_Click(object sender, RoutedEventArgs e)
        {
            ((MCChat)DataContext).QuoteId = ((MCCommand)((Button)sender).DataContext).Id;
        }
    }
}
