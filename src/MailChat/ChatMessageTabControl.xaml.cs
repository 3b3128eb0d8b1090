/*
 * Shows each chat either as a tab in tbcMessage or as a pop-up ChatWindow. Three maps keyed by
 * chat cache the chat's message control, its tab and its window. One message control per chat is
 * moved between a tab's Content and a window, so the old host lets go of it before the new one
 * takes it. Setting Chat calls SetChat, which activates an open window if there is one and
 * otherwise selects or creates the tab. Closing a window removes it from its map and returns the
 * chat to a tab, and selecting a tab reports that chat to MailChatManager as current.
 */
using MailChatControl;
using MailChatCore;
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
        /// <summary>
        /// One message control per chat, shared by its tab and its window so the view is built
        /// once; entries stay until ClearCache empties the map.
        /// </summary>
        public Dictionary<MCChat, ChatMessageControl> mChatControls = new Dictionary<MCChat, ChatMessageControl>();
        /// <summary>
        /// GetChatTabItem adds a tab to this map and to tbcMessage.Items together, and SwitchPopup
        /// and ClearCache remove it from both.
        /// </summary>
        public Dictionary<MCChat, TabItem> mChatToTabItem = new Dictionary<MCChat, TabItem>();
        /// <summary>
        /// Chats now shown in pop-up windows; each window's Closed handler removes its own entry.
        /// </summary>
        public Dictionary<MCChat, ChatWindow> mChatWindows = new Dictionary<MCChat, ChatWindow>();


        /// <summary>
        /// Forgets the pop-up windows without closing them, so SetChat then treats those chats as
        /// tab chats.
        /// </summary>
        public void ClearSelected()
        {
            mChatWindows.Clear();
        }
        public void ClearCache(bool clearCurrent)
        {
            // With clearCurrent the tabs (and their map) are removed and the tab control hidden; the
            // control cache is always emptied.
            if (clearCurrent)
            {
                tbcMessage.Items.Clear();
                mChatToTabItem.Clear();
                tbcMessage.Visibility = Visibility.Hidden;
            }
            // Tabs still present keep the control they hold; a chat reaching GetChatMessageControl
            // after this gets a new instance.
            mChatControls.Clear();
        }

        public MCChat Chat
        {
            get { return (MCChat)GetValue(ChatProperty); }
            set { SetValue(ChatProperty, value); }
        }

        /// <summary>
        /// Every change, including to null, goes through OnChatChanged to SetChat; WPF skips the
        /// callback when the same value is set again.
        /// </summary>
        public static readonly DependencyProperty ChatProperty =
           DependencyProperty.Register("Chat", typeof(MCChat), typeof(ChatMessageTabControl), new PropertyMetadata(OnChatChanged));
        private static void OnChatChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ((ChatMessageTabControl)obj).SetChat((MCChat)e.NewValue);
        }


        /// <summary>
        /// 显示聊天：已弹出的激活其窗口，否则选中（没有时创建）其标签页；null 隐藏标签页
        /// </summary>
        public void SetChat(MCChat mccChat)
        {
            if (mccChat == null)
            {
                tbcMessage.Visibility = Visibility.Hidden;
                return;
            }
            // Lookup only (createNew false): showing a chat never creates a window.
            ChatWindow win = GetChatWindow(mccChat, false);
            if (win != null)
            {
                ActivateWin(win);
                return;
            }
            // The tab is created and added on first use; selecting it raises
            // TbcMessage_SelectionChanged.
            tbcMessage.SelectedItem = GetChatTabItem(mccChat);
            tbcMessage.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// 聊天在标签页与弹出窗口之间切换；关闭弹出窗口时聊天回到标签页
        /// </summary>
        public void SwitchPopup(MCChat mccChat)
        {
            ChatWindow win = GetChatWindow(mccChat, false);
            if (win != null)
            {
                win.Close();
                return;
            }
            TabItem ti = GetChatTabItem(mccChat);
            // The shared control is detached from the tab first, because a WPF element can have
            // only one logical parent and the window hosts it next.
            ti.Content = null;
            tbcMessage.Items.Remove(ti);
            mChatToTabItem.Remove(mccChat);
            // createNew true builds the window around the cached control and records it in
            // mChatWindows before it is shown.
            GetChatWindow(mccChat, true).Show();
        }
        private ChatWindow GetChatWindow(MCChat mccChat, bool createNew)
        {
            ChatWindow win;
            // With createNew false, a chat with no window gives null, the default TryGetValue
            // leaves in win.
            if (!mChatWindows.TryGetValue(mccChat, out win) && createNew)
            {
                win = CreateChatWindow(mccChat, GetChatMessageControl(mccChat));
                mChatWindows[mccChat] = win;
            }
            return win;
        }
        private ChatWindow CreateChatWindow(MCChat mccChat, ChatMessageControl cc)
        {
            // Owner ties the window to the hosting window, so it stays above that window and
            // closes with it.
            ChatWindow win = new ChatWindow(mccChat, cc) { Owner = Window.GetWindow(this) };
            win.Closed += (s, e) =>
            {
                mChatWindows.Remove(mccChat);
                // Releases the control so the tab that SetChat creates can host it.
                win.Content = null;
                // The entry is already gone, so SetChat finds no window and puts the chat back
                // into a tab.
                SetChat(mccChat);
            };
            return win;
        }

        public void ActivateWin(ChatWindow win)
        {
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
            TabItem ti;
            if (!mChatToTabItem.TryGetValue(mccChat, out ti))
            {
                ti = CreateChatTabItem(mccChat);
                mChatToTabItem[mccChat] = ti;
                tbcMessage.Items.Add(ti);
            }
            return ti;
        }
        private TabItem CreateChatTabItem(MCChat mccChat)
        {
            TabItem ti = new TabItem();
            ti.Header = mccChat;
            ti.Content = GetChatMessageControl(mccChat);
            return ti;
        }
        private ChatMessageControl GetChatMessageControl(MCChat mccChat)
        {
            ChatMessageControl cc;
            if (!mChatControls.TryGetValue(mccChat, out cc))
            {
                cc = new ChatMessageControl(mccChat);
                mChatControls[mccChat] = cc;
            }
            return cc;
        }
        #endregion
        public ChatMessageTabControl()
        {
            InitializeComponent();
        }

        private void TbcMessage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged also bubbles up from the lists inside the tabs.
            if (e.OriginalSource != tbcMessage) return;
            TabItem ti = tbcMessage.SelectedItem as TabItem;
            if (ti != null)
            {
                // CreateChatTabItem stores the chat itself as Header, so it is cast back here.
                MailChatManager.Ins.SetCurrentChat((MCChat)ti.Header);
            }
        }

    }




}
