using System;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using MailChatCore;
using Tools;

namespace MailChat
{
    /// <summary>
    /// 主窗口：聊天列表和所选聊天
    /// </summary>
    public partial class MainWindow : Window
    {
        public static SockTCP sSockTCP => MailChatManager.Ins.Sock;
        public static MCConfig sConfig;

        public MainWindow()
        {
            InitializeComponent();
            sConfig = new MCConfig();
            MailChatManager manager = MailChatManager.Ins;
            foreach (string id in sConfig.Contacts)
            {
                manager.Chats.Add(new MCChat { Id = id, ClientId = sConfig.Id });
            }
            foreach (string[] group in sConfig.Groups.Select(g => g.Split(':')))
            {
                MCChat chat = new MCChat { Id = group[0], ClientId = sConfig.Id, mGroup = new MCGroup() };
                foreach (string admin in group[1].Split(','))
                {
                    chat.Admins.Add(new UserGroup { UserId = admin, RemarkName = admin });
                }
                manager.Chats.Add(chat);
            }
            lbChats.ItemsSource = manager.Chats;
            manager.ShakeReceived += (s, e) => BeginAnimation(LeftProperty, new DoubleAnimation(Left - 10, Left + 10, TimeSpan.FromMilliseconds(50)) { AutoReverse = true, RepeatBehavior = new RepeatBehavior(4), FillBehavior = FillBehavior.Stop });
            manager.BadgeCountChanged += ShowBadge;
            try
            {
                manager.Start(sConfig.Id, sConfig.ServerHost, sConfig.ServerPort);
            }
            catch (SocketException ex)
            {
                DebugTools.AddExceptionLog(ex);
                MessageWindow.ShowMessage(Base.NET_NO_CONNECT, MessageBoxImage.Warning);
            }
        }

        private void lbChats_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            tabChat.Chat = (MCChat)lbChats.SelectedItem;
            SendMessageControl.DelayCheckedChatFocus();
        }

        /// <summary>
        /// 任务栏图标上显示未读数，为 0 时清除
        /// </summary>
        private void ShowBadge(int count)
        {
            if (count == 0)
            {
                TaskbarItemInfo.Overlay = null;
                return;
            }
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawEllipse(Brushes.Red, null, new Point(8, 8), 8, 8);
                FormattedText text = new FormattedText(count.ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), 10, Brushes.White, 1.0);
                dc.DrawText(text, new Point(8 - text.Width / 2, 8 - text.Height / 2));
            }
            RenderTargetBitmap badge = new RenderTargetBitmap(16, 16, 96, 96, PixelFormats.Pbgra32);
            badge.Render(visual);
            TaskbarItemInfo.Overlay = badge;
        }
    }
}
