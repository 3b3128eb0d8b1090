using MailChatControl;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MailChat
{
    /// <summary>
    /// ChatMessageTabControl.xaml 的交互逻辑
    /// </summary>
    public partial class ChatMessageTabControl : UserControlMC
    {
        #region 初始化
        public Dictionary<MCChat, ChatMessageControl> mChatControls;
        public Dictionary<MCChat, TabItem> mChatToTabItem;
        public Dictionary<MCChat, ChatWindow> mChatWindows;


        public void ClearSelected()
        {
            // Only the window map is emptied; the windows themselves stay open.
            mChatWindows.Clear();
        }
        public void ClearCache(bool clearCurrent)
        {
            // With clearCurrent the tabs are removed and the tab control hidden; the control cache
            // is always emptied.
            if (clearCurrent)
            {
                tbcMessage.Items.Clear();
                tbcMessage.Visibility = Visibility.Hidden;
            }
            mChatControls.Clear();
        }

        public MCChat Chat
        {
            get { return (MCChat)GetValue(ChatProperty); }
            set { SetValue(ChatProperty, value); }
        }

        /// <summary>
        /// OnChatChanged runs on every change of Chat, including a change to null.
        /// </summary>
        public static readonly DependencyProperty ChatProperty =
           DependencyProperty.Register("Chat", typeof(MCChat), typeof(ChatMessageTabControl), new PropertyMetadata(OnChatChanged));
        private static void OnChatChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
        }


        public void SetChat(MCChat mccChat)
        {
        }

        public void SwitchPopup(MCChat mccChat)
        {
        }
        private ChatWindow GetChatWindow(MCChat mccChat, bool createNew)
        {
            return null;
        }
        private ChatWindow CreateChatWindow(MCChat mccChat, ChatMessageControl cc)
        {
            return null;
        }

        public void ActivateWin(ChatWindow win)
        {
            // Throws if win is null.
            win.Activate();
        }
        #endregion

        #region 方法
        /// <summary>
        /// 获取对应的控件
        /// </summary>
        /// <param name="mccChat"></param>
        /// <returns></returns>
        private TabItem GetChatTabItem(MCChat mccChat)
        {
            return null;
        }
        private TabItem CreateChatTabItem(MCChat mccChat)
        {
            TabItem ti = new TabItem();

            return ti;
        }
        #endregion
        public ChatMessageTabControl()
        {
            InitializeComponent();
        }

        private void TbcMessage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

    }




}
