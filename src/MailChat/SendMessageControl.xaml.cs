/*
 * Input panel for one chat. It takes its chat from DataContext, records itself in a static
 * chat-to-panel map, and connects the rich text box and the emoji, screenshot, file, image, log,
 * shake and mention buttons to sending. Text goes through Publish, which checks connection, the
 * contact and group speaking rules, converts the input, and sends it with its mentions and the
 * pending quote id before clearing the box. Changes on the chat refresh the typing label, the
 * quote bar, the tab order and the mark badge, and connection changes enable or blur the controls.
 * UserControl_Loaded subscribes handlers and ends by running the DataContext handler itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MailChatControl;
using Tools;

namespace MailChat
{
    /// <summary>
    /// SendMessageControl.xaml 的交互逻辑
    /// </summary>
    public partial class SendMessageControl : UserControlMC
    {
        #region 初始化

        /// <summary>
        /// Always true; it is one of the terms that CheckAllow() requires.
        /// </summary>
        public bool CanPublish=> true;

        /// <summary>
        /// Set from the DataContext in UserControl_DataContextChanged. RefreshChat and
        /// rtbTextBox_TextChanged test it for null; the other members use it directly.
        /// </summary>
        MCChat mChat;
        /// <summary>
        /// Static, so all panels share one emoji window; rtbTextBox_LostFocus sets it back to null
        /// after closing it.
        /// </summary>
        static EmojiWindow ewWindow;

        /// <summary>
        /// 本面板的聊天（取自 DataContext）
        /// </summary>
        public MCChat Instance => mChat;

        /// <summary>
        /// 已通知对方"正在输入"
        /// </summary>
        bool mIsTyping;

        Queue<string> mTextMemenyFilePath;
        DispatcherTimer mTextMemenyTimer;
        /// <summary>
        /// Time the last shake was sent; its default DateTime.MinValue lets the first shake
        /// through.
        /// </summary>
        DateTime mLastJitterTime;

        public SendMessageControl()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Instance is mChat, so this setup relies on DataContextChanged having set it already;
            // any exception is logged and the remaining steps are skipped.
            try
            {
                // Removing each handler before adding it keeps one subscription per panel when
                // Loaded fires more than once.
                Instance.PropertyChanged -= Instance_PropertyChanged;
                Instance.PropertyChanged += Instance_PropertyChanged;

                // sSockTCP is static on MainWindow; the same -=/+= pair keeps this panel's handler
                // from stacking.
                MainWindow.sSockTCP.IsConnectedChanged -= Instance_IsConnectedChanged;
                MainWindow.sSockTCP.IsConnectedChanged += Instance_IsConnectedChanged;

                RefreshChat();
                InitSendButtonTooltip();
                InitAutoComplete();
                InitRichTextBoxIntellisenseTrigger();
                // Runs last; it calls the DataContext handler directly with empty event args,
                // which that handler never reads.
                InitRichTextBoxSource();

            }
            catch (Exception ex)
            {
                Tools.DebugTools.AddExceptionLog(ex);
            }
        }

        void Instance_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch(e.PropertyName)
            {
                // Typing and current-chat changes both re-evaluate the typing label.
                case MCChat.IS_TYPING_PROPERTY_NAME:
                case MCChat.IS_CURRENT_CHAT_PROPERTY_NAME:
                    RefreshChat();
                    break;

                case MCChat.BOX_BACKGROUND_PROPERTY_NAME:
                    MailChatControl.MCUtil.SetBoxLoadImage(Instance.BoxBackground, rtbTextBox);
                    break;

                case MCChat.QUOTE_ID_PROPERTY_NAME:
                    UpdateQuote();
                    break;

                default:
                    break;
            }
        }

        private void InitSendButtonTooltip()
        {
            tbtnPopup.ToolTip = $"切换弹窗聊天({Base.NCGS("ammM")}+Enter)";
        }

        private void rtbTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.B)
            {
                // Ctrl+Alt+B is marked handled so the rich text box does not act on it.
                if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Alt))
                {
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.P)
            {
                // Ctrl+Alt+Shift+P opens the QR image picker in CMD.
                if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift))
                {
                    e.Handled = true;
                    CMD();
                }
            }
            //粘贴时，非Xaml格式的内容按纯文本粘贴
            if (Key.V == e.Key && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Content that has a Xaml format falls through to the default paste and keeps its
                // formatting.
                if (!Clipboard.ContainsData(DataFormats.Xaml))
                {
                    e.Handled = true;
                    string input = Clipboard.GetText();

                    // Empty clipboard text is still marked handled, so nothing is pasted.
                    if (String.IsNullOrEmpty(input)) return;
                    // With no selection, the text goes in at the caret with a carriage return
                    // appended; a selection is replaced by the text alone.
                    if (rtbTextBox.Selection.IsEmpty)
                    {
                        rtbTextBox.Selection.Text = input + "\r";
                        return;
                    }
                    rtbTextBox.Selection.Text = input;
                }
            }
        }
        private void btnEmoji_Click(object sender, RoutedEventArgs e)
        {
            // The emoji window is static and shared by every chat panel, so its handler is hooked
            // only once, when the window is created; its Tag names the panel that opened it last.
            if (ewWindow == null)
            {
                ewWindow = new EmojiWindow();
				ewWindow.SelectedEmojiChanged += EwWindow_SelectedEmojiChanged;
            }

            ewWindow.Tag = this;
            ewWindow.ShowInTaskbar = false;
            ewWindow.Show();
            // Owner is set after Show. The position below uses ActualWidth and ActualHeight, which
            // hold real sizes only once the window has been shown and laid out.
            ewWindow.Owner = Window.GetWindow(this);

            ewWindow.Topmost = true;

            // Puts the window's bottom-right corner at the button's top-left; for example, a
            // button at (800,600) and a 300×200 window give Left 500 and Top 400.
            ewWindow.Left = btnEmoji.PointToScreen(new Point(0, 0)).X - ewWindow.ActualWidth;
            ewWindow.Top = (btnEmoji.PointToScreen(new Point(0, 0)).Y - ewWindow.ActualHeight);
        }

        /// <summary>
        /// 输入框由空变为非空、或由非空变为空时，通知对方输入状态
        /// </summary>
        private void rtbTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Sends only on transitions: typing "a" then "ab" sends "1" once, and clearing the box
            // sends "0". While offline nothing is sent and mIsTyping is unchanged, so the next
            // edit is compared with the last state actually sent.
            bool isTyping = rtbTextBox.InputText.Length > 0;
            if (mChat == null || isTyping == mIsTyping || !Base.IsConnected) return;
            mIsTyping = isTyping;
            MailChatCore.MailChatManager.Ins.SendToChat(mChat, Base.AK_OPT_TYPING, isTyping ? "1" : "0");
        }

		/// <summary>
		/// The handler is attached once but serves every panel; it writes
		/// EmojiWindow.mSelectedEmojiInsertTag into the box of the panel stored in the window's
		/// Tag.
		/// </summary>
		private void EwWindow_SelectedEmojiChanged(object sender, EventArgs e)
		{
            ((SendMessageControl)((Window)sender).Tag).rtbTextBox.InsertTextInRun(MailChat.EmojiWindow.mSelectedEmojiInsertTag);
        }

        private void rtbTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if(!(e.OriginalSource is RichTextBoxEx)) return; //当popup弹出时，会吧其他非子控件当做rtb的loseFocus。只有rich主动失去焦点，就应该退出。

            if (ewWindow != null)
            {
                // If focus moved into the emoji window, it stays open and is focused; otherwise it
                // is closed and the static reference cleared, so the next click creates a new
                // window and hooks its handler again.
                if (!(ewWindow.IsActive || ewWindow.IsFocused))
                {
                    ewWindow.Close();

                    ewWindow = null;
                }
                else
                {
                    ewWindow.Focus();
                }
            }
            // Marked handled so the LostFocus event stops bubbling past this box.
            e.Handled = true;
        }

        private void rtbTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }
        #region 二维码
        //读取二维码
        private void CMD()
        {
            String strFilePath = string.Empty;

            System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
            ofd.InitialDirectory =
            Directory.GetCurrentDirectory();
            ofd.Filter =
            "(*.png,*.jpg,*.gif)|*.png;*.jpg;*.gif|所有文件(*.*)|*.*";
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                strFilePath = ofd.FileName;

                // Reads a barcode from the chosen image; when one is found its text opens a
                // SendCardWindow, and otherwise nothing is shown.
                ZXing.BarcodeReader reader = new ZXing.BarcodeReader();
                System.Drawing.Bitmap img = System.Drawing.Image.FromFile(strFilePath) as System.Drawing.Bitmap;
                ZXing.Result rt = reader.Decode(img);
                // Disposing the image releases the lock that Image.FromFile keeps on the file.
                img?.Dispose();
                if (rt != null)
                {
                    new SendCardWindow(rt.Text).ShowDialog();
                }
            }
        }
        /// <summary>
        /// 发送BRI钱包二维码
        /// </summary>
        /// <param name="strText"></param>
        private void BriPhone(string strText)
        {
            //传入待生成的二维码的内容
            string info = "BRIPHONE|MELBEVIK|" + Instance.Id + "|" + Instance.ClientId + "|4|" + strText;
            string infos = QRCodeUtil.GetBase64Str(info);
            QRCodeUtil.Text = infos;

            System.Drawing.Image img = (System.Drawing.Image)javascript.GlobalToolsManager.QRCode_Default_Hash["CODE"];
            System.Drawing.Graphics sgh = System.Drawing.Graphics.FromImage(img);
            sgh.DrawImage(QRCodeUtil.CreateCode(128, 128), 450, 200, 128, 128);
            sgh.Save();
        }
        /// <summary>
        /// 发送BRIPHONE二维码
        /// </summary>
        private void SendBriPhoneOpen()
        {
            if (!Directory.Exists(Base.STRTEMPFOLDERPATH))
            {
                Directory.CreateDirectory(Base.STRTEMPFOLDERPATH);
            }
            string strXmlTitle = "BriPhoneOpen";
            string strSummary = string.Empty;
            string strFileName = strXmlTitle + Path.GetExtension(QRCodeUtil.STRFILEPATH);
            string strFilePath = Path.Combine(Base.STRTEMPFOLDERPATH, strFileName);

            Dictionary<string, string> links = new Dictionary<string, string>();
            links.Add(AKRULADEF.STR_XML_BRIPHONEOPEN_TITLE, strXmlTitle);
            links.Add(AKRULADEF.STR_XML_BRIPHONEOPEN_SUMMARY, strSummary);
            links.Add(AKRULADEF.STR_XML_BRIPHONEOPEN_FILECOLUMNS, strFileName);

            string xmlFilePath = Path.Combine(Base.STRTEMPFOLDERPATH, Tools.DateTimeTools.ConvertTimeToNum(DateTime.Now) + Base.XML_EXTENSION);
            UtilityTools.CreateXml(xmlFilePath, links);

            File.Copy(QRCodeUtil.STRFILEPATH, strFilePath, true);
        }
        #endregion
        #region 文件

        private void TextMemeny()
        {
            mTextMemenyTimer = new DispatcherTimer();
            mTextMemenyTimer.Interval = TimeSpan.FromMilliseconds(1000);
            mTextMemenyTimer.Tick += MTextMemenyTimer_Tick;
        }

        private void MTextMemenyTimer_Tick(object sender, EventArgs e)
        {
            mTextMemenyFilePath.Dequeue();
            if (mTextMemenyFilePath.Count <= 0)
            {
                mTextMemenyTimer.Stop();

            }
        }

        #endregion
        #endregion

        #region 发送
        private void btnPublish_Click(object sender, RoutedEventArgs e)
        {
            Publish();
        }

        private void AnalyticsSendMessage(string strDataType)
        {
        }

        private void Publish()
        {
            try
            {
                // Publish and the alert below both run inside the try, so any exception is logged
                // instead of escaping the click.
                if (CheckAllow())
                {
                    // Conversion runs before the blank check, so input that converts to whitespace
                    // only is refused with an alert.
                    string text = Base.ConvertMessageCode(rtbTextBox.InputText);
                    {
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            PublishText(text);
                            ClearInputBox();
                            // Called with null arguments to re-evaluate the send button and box
                            // state after a send.
                            Instance_IsConnectedChanged(null, null);
                        }
                        else
                        {
                            ShowAlertMessage(Base.NCGS("IUm8"));
                        }
                    }
                }
                else
                {
                    // The alert chooses the reason in order: offline first, then a missing
                    // contact, and otherwise (connected and the contact exists) the group speaking
                    // restriction.
                    ShowAlertMessage(Base.IsConnected
                        ? (!Instance.ReceiveUserIsExist ? Base.NCGS("RWvP") : Base.NCGS("YCy6"))
                        : Base.NCGS("pN74"));
                }
            }
            catch (Exception ex)
            {
                DebugTools.AddExceptionLog(ex);
            }
        }

        private void ClearInputBox()
        {
            rtbTextBox.InputText = string.Empty;
            rtbTextBox.Focus();
            rtbTextBox.CaretPosition = rtbTextBox.Document.ContentStart.GetPositionAtOffset(1) ?? rtbTextBox.Document.ContentStart;
        }

        /// <summary>
        /// 发送文本信息
        /// </summary>
        private void PublishText(string strText)
        {
            // The box's mention items (added through InsertAt in MenuItem_Click) are sent with the
            // text.
            PublishText(strText, rtbTextBox.GetMentionItems());
        }
        /// <summary>
        /// 发送文本信息
        /// </summary>
        private void PublishText(string strText, Dictionary<string, string> ats)
        {
            {
                if (Base.IsConnected)
                {
                    // Repeats Publish's checks without their alert; the else branch shows its own
                    // message.
                    if (CheckAllow(false))
                    {
                        // Do-not-disturb state goes out before the message, to this chat or to
                        // each selected chat when multi-selection is on.
                        if (!Instance.IsMultiSelection)
                        {
                            Instance.SendNotDisturb();
                        }
                        else
                        {
                            foreach (var Chat in Instance.SelectionChats)
                            {
                                Chat.SendNotDisturb();
                            }
                        }
                        // quoteId comes from Instance.PopQuoteId(), and multiple is "1" only in
                        // multi-selection mode.
                        string rStr = string.Empty,
                            quoteId = Instance.PopQuoteId(),
                            multiple = Instance.IsMultiSelection ? "1" : "0";
                        // infoid is always "0"; the receiver is Instance.ReceiveId and the sender
                        // is the configured user Id.
                        CrashReporterHelper.SendCommandToServer(outStr: out rStr, toId: Instance.ReceiveId, sendName: MainWindow.sConfig.Id, messageType: Base.AK_OPT_SENDMESSAGE, messages: strText, ats: ats, quoteId: quoteId, infoid: "0", multiple: multiple);
                    }
                    else
                    {
                        ShowAlertMessage(!Instance.ReceiveUserIsExist ? Base.NOT_EXIST_CONTACTS : Base.MCHAT_NO_ALLOW_SEND_MSG);
                    }
                }
                else
                {
                    ShowAlertMessage(Base.NET_NO_CONNECT);
                }
            }
        }
        #endregion

        #region 辅助事件
        public void ShowAlertMessage(string message)
        {
            MessageWindow.ShowMessage(message, MessageBoxImage.Information);
        }
        private void btnScreenshot_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckAllowSendMessage(true)) return;

            // The window is minimized so it is not in the capture; StartWork restores it
            // afterwards.
            Window parWin = Window.GetWindow(this);
            if (parWin != null)
            {
                parWin.WindowState = WindowState.Minimized;
            }
            //等窗口最小化后再截图
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => StartWork(parWin)));
        }

        /// <summary>
        /// 窗口抖动
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnJitter_Click(object sender, RoutedEventArgs e)
        {
            //检查是否允许发送
            if (!this.CheckAllow()) return;
            //为了不扰民，太频繁了不能点
            if (DateTime.Now - mLastJitterTime < TimeSpan.FromSeconds(5))
            {
                return;
            }
            // The time is recorded only when a shake is sent: with a 5-second limit, a click 3 s
            // after it is ignored and one at 6 s goes through.
            mLastJitterTime = DateTime.Now;
            MailChatCore.MailChatManager.Ins.SendToChat(Instance, Base.AK_OPT_SHAKE, string.Empty);
        }

        private void btnFile_Click(object sender, RoutedEventArgs e)
        {
            // Start folder under the user's files path, named by Changerequest.GetFileName() and
            // created if missing.
            string dirpath = Base.USER_NET_FOLDERFILES_PATH + "" + Changerequest.GetFileName();
            if (!Directory.Exists(dirpath))
            {
                Directory.CreateDirectory(dirpath);
            }
            SendFile(dirpath);

        }
        private void SendFile(string strInitialDirectory)
        {
            if (!CheckAllowSendMessage(true)) return;

            // Passes the filter, multiselect, zip size 200 and Attachment kind to FileBox; only a
            // false result is handled here, with an alert. The cast needs ShowDialog to return a
            // non-null value.
            bool bIsChoose = (bool)new FileBox(FileBox.OpenMode.File, strInitialDirectory) { OFDFilter = Base.STR_WILDCARD_FILE, SetOFDMultiselect = true, SetZipSize = 200, Msgsend = AKRULAFILE.MsgSend.Attachment }.ShowDialog();
            if (!bIsChoose)
            {
                ShowAlertMessage(Base.NCGS("fPgf"));
                return;
            }
        }
        private void btnImage_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckAllowSendMessage(true)) return;
            // Unlike btnFile_Click, this checks permission before creating the folder.
            string filePath = Path.Combine(Base.USER_NET_FOLDERFILES_PATH, Changerequest.GetFileName());
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }

            // Same flow as SendFile, but with the picture filter and the MapPicture kind.
            bool bIsChoose = (bool)new FileBox(FileBox.OpenMode.File, filePath) { OFDFilter = Base.STR_WILDCARD_PICTURE, SetOFDMultiselect = true, SetZipSize = 200, Msgsend = AKRULAFILE.MsgSend.MapPicture }.ShowDialog();
            if (!bIsChoose)
            {
                ShowAlertMessage(Base.NCGS("ci6Z"));
            }

        }
        #endregion

        #region 方法
        /// <summary>
        /// Filled in UserControl_DataContextChanged. A newer panel for the same chat overwrites the
        /// entry, and nothing in this class removes entries.
        /// </summary>
        static Dictionary<MCChat, SendMessageControl> mSendMessageDictionary = new Dictionary<MCChat, SendMessageControl>();
        /// <summary>
        /// 获取对应的控件
        /// </summary>
        /// <param name="mccChat"></param>
        /// <returns></returns>
        public static SendMessageControl GetChatControl(MCChat mccChat)
        {
            SendMessageControl control;
            // Returns null when no panel is registered for the chat.
            mSendMessageDictionary.TryGetValue(mccChat, out control);
            return control;
        }
        /// <summary>
        /// 获取对应的RichTextBox
        /// </summary>
        /// <param name="mccChat"></param>
        /// <returns></returns>
        public static RichTextBox GetChatRichTextBox(MCChat mccChat)
        {
            return GetChatControl(mccChat)?.rtbTextBox;
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            //dataContext为MChat类型
            if (this.DataContext is MCChat)
            {
                mChat = (MCChat)this.DataContext;
                // Records this panel so static callers such as CheckedChatFocus can reach its box.
                mSendMessageDictionary[mChat] = this;

                mChat.PropertyChanged -= MChat_PropertyChanged;
                mChat.PropertyChanged += MChat_PropertyChanged;

                // An empty BoxBackground falls back to the "sendMsgBgImage" image in
                // mLocalMessages_Hash, copied into a new Bitmap.
                if (string.IsNullOrEmpty(mChat.BoxBackground))
                {
                    System.Drawing.Bitmap imgTemp = new System.Drawing.Bitmap(MailChat.javascript.GlobalToolsManager.mLocalMessages_Hash["sendMsgBgImage"] as System.Drawing.Image);
                    MailChatControl.MCUtil.SetBoxLoadImage(imgTemp, rtbTextBox);
                }
                else
                {
                    MailChatControl.MCUtil.SetBoxLoadImage(mChat.BoxBackground, rtbTextBox);

                }

                RefreshChat();

                ChatMessageLogWindow.IsShowChanged -= ChatMessageLogWindow_IsShowChanged;
                ChatMessageLogWindow.IsShowChanged += ChatMessageLogWindow_IsShowChanged;
                ChatMessageLogWindow.RefreshShow(mChat);
                // Unsubscribes after the first MCChat DataContext, so later DataContext changes
                // are ignored and mChat stays bound to that chat.
                this.DataContextChanged -= UserControl_DataContextChanged;
                // Group chats also watch the group object, which rebuilds the mention list and the
                // banned label.
                if (mChat.IsGroup)
                {
                    mChat.mGroup.PropertyChanged -= Group_PropertyChanged;
                    mChat.mGroup.PropertyChanged += Group_PropertyChanged;

                    RefreshBtnMessageBox();
                }

                btnSendLog.ToolTip =
                    "点击发送本次连接日志" + Environment.NewLine + "发送图片：点击发送本次连接日志" + Environment.NewLine + "发送语音：点击发送所有日志";
            }
        }

        private void Instance_IsConnectedChanged(object sender, EventArgs e)
        {
            tbtnPopup.IsEnabled = Base.IsConnected;
            // Connected with an existing contact: the box is unblurred and the send button follows
            // PublishMessageBtnCanClick. Otherwise the box is blurred, borderAts is shown and
            // sending is disabled, with the reason as tooltip.
            if (Base.IsConnected && Instance.ReceiveUserIsExist)
            {
                rtbTextBox.Blur = false;
                borderAts.Visibility = Visibility.Collapsed;
                lblBanned.Visibility = Visibility.Collapsed;
                btnPublish.IsEnabled = Instance.PublishMessageBtnCanClick;
                // The tooltip shows the configured send key unless Alt is held when this runs.
                btnPublish.ToolTip = $"{(Keyboard.Modifiers == ModifierKeys.Alt ? "发送" : AppSettings.GetString("SendMessageKey"))}";
            }
            else
            {
                rtbTextBox.Blur = true;
                borderAts.Visibility = Visibility.Visible;
                string stmp;
                if (!Base.IsConnected)
                {
                    stmp = Base.NET_NO_CONNECT;
                }
                else
                {
                    stmp = Base.NOT_EXIST_CONTACTS;
                }
                btnPublish.IsEnabled = false;
                btnPublish.ToolTip = stmp;
            }

        }

        private bool CheckAllowSendMessage(bool alert)
        {
            // For one-to-one chats, offline or a removed contact blocks sending; the alert names
            // the reason.
            if (!Instance.IsGroup && (!Base.IsConnected || !Instance.ReceiveUserIsExist))
            {
                if (alert)
                {
                    MessageWindow.ShowMessage(!Base.IsConnected ? Base.NET_NO_CONNECT : Base.NOT_EXIST_CONTACTS, MessageBoxImage.Information);
                }
                return false;
            }
            else
            {
                // Connection is not checked for groups. With uginfo the user may speak once
                // SpeechTime is not later than now in universal time; for example SpeechTime 100
                // and now 120 allows it. Without uginfo, AllBanned must not be "1". A group
                // refusal shows no alert.
                if (Instance.IsGroup)
                {
                    return Instance.mGroup.uginfo != null
                        ? Instance.mGroup.uginfo.SpeechTime <= MELBEVIKTimer.DateTimeToUniversalTime(DateTime.Now)
                        : Instance.mGroup.AllBanned != "1";
                }


                return true;
            }
        }
        private bool CheckAllow(bool alert)
        {
            bool isCanPublish;
            if (!CheckAllow())
            {
                isCanPublish = false;
                if (alert)
                {
                    // The same combined offline-or-no-contact message is shown whatever the reason
                    // for refusal.
                    MessageWindow.ShowMessage(Base.MSG_NET_NO_CONNECT_OR_NO_EXISTS_CONTACTS, MessageBoxImage.Information);
                }
            }
            else
            {
                if (Instance.IsGroup)
                {
                    if (Instance.mGroup.uginfo != null)
                    {
                        isCanPublish = Instance.mGroup.uginfo.SpeechTime <= MELBEVIKTimer.DateTimeToUniversalTime(DateTime.Now);
                    }
                    else
                    {
                        isCanPublish = Instance.mGroup.AllBanned != "1";
                    }
                }
                else
                {
                    isCanPublish = true;
                }

            }
            return isCanPublish;
        }

        private bool CheckAllow()
        {
            // Short-circuits left to right, so offline or a missing contact returns false before
            // the group speaking rule is checked.
            return Base.IsConnected && Instance.ReceiveUserIsExist && this.CanPublish && CheckAllowSendMessage(true);
        }

        private void RefreshChat()
        {
            RefreshChat(false);
        }


        private void RefreshChat(bool tag)
        {
            if (mChat == null) return;
            // Typing in the current chat shows the typing text, typing in a background chat leaves
            // the label as it is, and not typing clears it.
            if (mChat.IsTyping && mChat.IsCurrentChat)
            {
                lblTopic.Text = Base.NCGS("zyZn");
            }
            else
            {
                if (mChat.IsTyping == false)
                {
                    lblTopic.Text = "";
                }
            }
        }

        public static void DelayCheckedChatFocus()
        {
            // Loaded priority runs CheckedChatFocus after queued work of higher priority, such as
            // layout, has been processed.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(CheckedChatFocus));
        }


        public static void CheckedChatFocus()
        {
            MCChat chat = MailChatCore.MailChatManager.Ins.CurrentChat;
            if (chat != null)
            {
                // Does nothing when no panel is registered for the current chat.
                GetChatRichTextBox(chat)?.Focus();
            }
        }

        private void MChat_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case MCChat.IS_TYPING_PROPERTY_NAME:
                    RefreshChat();
                    break;
                case MCChat.IS_CURRENT_CHAT_PROPERTY_NAME:
                    RefreshIsChecked();
                    break;
                case MCChat.MARK_PROPERTY_NAME:
                    {
                        // A Mark change refreshes the taskbar badge only when that setting is on;
                        // ChatPopup.SetMarkToAll always receives the new mark for this chat Id.
                        if (MainWindow.sConfig.ShowUnreadChatCountInTaskbarIconBadge)
                        {
                            MailChatCore.MailChatManager.Ins.RefreshNotifyIconBadgeCount();
                        }

                        ChatPopup.SetMarkToAll(mChat.Id, mChat.Mark);
                    }
                    break;

                default:
                    break;
            }
        }

        private void RefreshIsChecked()
        {
            if (!mChat.IsCurrentChat)
            {
                // A panel whose chat is no longer current leaves the tab order.
                btnPublish.IsTabStop = false;
            }
            else
            {
                // Every registered panel's send button leaves the tab order so focus lands on this
                // panel's send button.
                foreach (SendMessageControl ele in mSendMessageDictionary.Values)
                {
                    ele.btnPublish.IsTabStop = false;
                }
                btnPublish.IsTabStop = true;
                this.btnPublish.Focus();
            }

        }


        private void btnSendLog_Click(object sender, RoutedEventArgs e)
        {
            SendLog();
        }
        private void SendLog()
        {
            // The log folder is created if missing and then opened in the same chooser as
            // btnFile_Click; both log buttons take this path.
            if (!Directory.Exists(DebugTools.LOG_FOLDER))
            {
                Directory.CreateDirectory(DebugTools.LOG_FOLDER);
            }
            SendFile(DebugTools.LOG_FOLDER);
        }

        private void btnSendMoreLog_Click(object sender, RoutedEventArgs e)
        {
            SendLog();
        }

        private void Border_MouseMove(object sender, MouseEventArgs e)
        {
            // Any mouse move with the left button up resets the box's border to zero.
            if (e.LeftButton == MouseButtonState.Released)
            {
                rtbTextBox.BorderThickness = new Thickness(0);
			}
        }

        private void StackPanel_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Released)
            {
                rtbTextBox.BorderThickness = new Thickness(0);
            }
        }

        private void cbNoDisturb_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void ChatMessageLogWindow_IsShowChanged(object sender, EventArgs e)
        {
            RefreshBtnMessageBox();
        }

        private void btnMessageBox_Click(object sender, RoutedEventArgs e)
        {
            ChatMessageLogWindow.Switch(mChat);
        }

        public void RefreshBtnMessageBox()
        {
            // IsShow is static on ChatMessageLogWindow, so the caption follows the one log window.
            btnMessageBox.Content = ChatMessageLogWindow.IsShow ? "关闭记录" : "消息记录";
        }

        private void cbNoDisturb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 1 turns do-not-disturb on and any other index turns it off; the new state is
            // sent at once.
            mChat.NotDisturb = cbNoDisturb.SelectedIndex == 1;
            mChat.SendNotDisturb();
        }

        private void tbtnPopup_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).tabChat.SwitchPopup(Instance);
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            string id = (sender as MenuItem).Tag.ToString();
            string name;

            if (id == Base.ALL_MEMBERS)
                name = "@所有人";
            else if (id == Base.USERNICKNAME_TAG)
                name = "小助手";
            else
            {
                // Admin entries carry their index in Admins as Tag; for example Tag 2 inserts the
                // third admin's RemarkName and sends their UserId.
                UserGroup admin = mChat.Admins[int.Parse(id)];
                name = admin.RemarkName;
                id = admin.UserId;
            }

            // Displays the name but stores the "<@!id>" token (an admin's user id) that is sent.
            rtbTextBox.InsertAt(name, "<@!" + id + ">");
            // Closing the popup ends the mention pick.
            popupAts.IsOpen = false;
        }

        #endregion

        #region @自动完成

        private void InitAutoComplete()
        {
            // Re-hooked on each call because Group_PropertyChanged also calls this method.
            rtbTextBox.IntellisenseMarkTyped -= RtbTextBox_IntellisenseMarkTyped;
            rtbTextBox.IntellisenseMarkTyped += RtbTextBox_IntellisenseMarkTyped;
            if (!mChat.IsGroup) return;

            // 提及列表：所有人、小助手和群管理员（Tag 为其在 Admins 中的序号）
            StackPanel items = (StackPanel)popupAts.Child;
            // Cleared first so each rebuild replaces the list instead of appending to it.
            items.Children.Clear();
            items.Children.Add(new MenuItem { Header = "@所有人", Tag = Base.ALL_MEMBERS });
            items.Children.Add(new MenuItem { Header = "小助手", Tag = Base.USERNICKNAME_TAG });
            for (int i = 0; i < mChat.Admins.Count; i++)
            {
                items.Children.Add(new MenuItem { Header = mChat.Admins[i].RemarkName, Tag = i });
            }
        }

        private void RtbTextBox_IntellisenseMarkTyped(object sender, EventArgs e)
        {
            // Typing a mark in a one-to-one chat opens nothing.
            if (mChat.IsGroup)
            {
                popupAts.IsOpen = true;
            }
        }

        private void Group_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            InitAutoComplete();
            // The banned label follows PublishMessageBtnCanClick on every group property change.
            lblBanned.Visibility = mChat.PublishMessageBtnCanClick ? Visibility.Collapsed : Visibility.Visible;
        }

        #endregion

        #region 输入框事件
        private void InitRichTextBoxIntellisenseTrigger()
        {
            // Both "@" and "#" raise IntellisenseMarkTyped, so either one opens the mention popup
            // in a group.
            rtbTextBox.IntellisenseMarkNames = new List<string>()
            {
                "@",
                "#"
            };
        }

        private void InitRichTextBoxSource()
        {
            //最后加载
            UserControl_DataContextChanged(null, new DependencyPropertyChangedEventArgs());
        }
        #endregion
        #region 截图

        /// <summary>
        /// 截图事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void screenshotToggleButton_Click(object sender, RoutedEventArgs e)
        {
            menuScreenshot.PlacementTarget = screenshotToggleButton;
            menuScreenshot.IsOpen = true;
        }

        private void screenshotToggleButton_Initialized(object sender, EventArgs e)
        {
            // Two capture modes: hiding the window first (btnScreenshot_Click) or capturing with
            // the window left as it is.
            MenuItem hideWindow = new MenuItem { Header = "隐藏当前窗口截图" };
            hideWindow.Click += btnScreenshot_Click;
            MenuItem keepWindow = new MenuItem { Header = "不隐藏窗口截图" };
            keepWindow.Click += (s, args) => screenShotWithoutWindow();
            menuScreenshot.Items.Add(hideWindow);
            menuScreenshot.Items.Add(keepWindow);
        }


        // 截图窗口关闭事件
        private void menuScreenshot_Closed(object sender, RoutedEventArgs e)
        {
            // Releases the toggle when the menu closes by any means.
            screenshotToggleButton.IsChecked = false;
        }

        // 截图 - 截所有图
        private void screenShotWithoutWindow()
        {
            if (!CheckAllowSendMessage(true)) return;
            // null means there is no window to restore after the capture.
            StartWork(null);
        }

        // 截图执行：截取鼠标所在屏幕的工作区，保存后恢复窗口并选择发送
        private void StartWork(Window restoreWin)
        {
            string dirpath = Path.Combine(Base.USER_NET_FOLDERFILES_PATH, Changerequest.GetFileName());
            if (!Directory.Exists(dirpath))
            {
                Directory.CreateDirectory(dirpath);
            }

            // Captures the working area of the screen under the cursor; for example a 1920×1080
            // screen with a 40-pixel taskbar gives a 1920×1040 image.
            System.Drawing.Rectangle rectBounds = System.Windows.Forms.Screen.GetWorkingArea(System.Windows.Forms.Cursor.Position);
            using (System.Drawing.Bitmap imageScreenshot = new System.Drawing.Bitmap(rectBounds.Width, rectBounds.Height))
            using (System.Drawing.Graphics gh = System.Drawing.Graphics.FromImage(imageScreenshot))
            {
                gh.CopyFromScreen(rectBounds.X, rectBounds.Y, 0, 0, imageScreenshot.Size);
                // Saved as PNG under a GUID name in the folder that SendFile then opens, so the
                // new capture is in the dialog's folder.
                imageScreenshot.Save(Path.Combine(dirpath, Guid.NewGuid().ToString("N") + ".png"), System.Drawing.Imaging.ImageFormat.Png);
            }

            // Restores and activates the minimized window before the file dialog opens.
            if (restoreWin != null)
            {
                restoreWin.WindowState = WindowState.Normal;
                restoreWin.Activate();
            }
            SendFile(dirpath);
        }
        #endregion
        #region 消息引用

        /// <summary>
        /// 消息发送窗口UI=》更新引用消息
        /// </summary>
        public void UpdateQuote()
        {
            // Searches only the chat's loaded Messages; if the quoted id is not found, the quote
            // bar is hidden and the text set to null.
            MCCommand quoted = Instance.Messages.FirstOrDefault(m => m.Id == Instance.QuoteId);
            bdQuote.Visibility = quoted != null ? Visibility.Visible : Visibility.Collapsed;
            tbQuoteMessage.Text = quoted?.ToString();
        }

        /// <summary>
        /// 取消消息引用
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnCancelQuote_Click(object sender, RoutedEventArgs e)
        {
            // UpdateQuote runs when the chat reports its QuoteId change.
            Instance.QuoteId = Base.NULL_VALUE;
        }

        #endregion

        private void btnMultiSelection_Click(object sender, RoutedEventArgs e)
        {
            // While this is on, PublishText sends do-not-disturb to every selected chat and marks
            // the message multiple "1".
            Instance.IsMultiSelection = ((ToggleButton)sender).IsChecked == true;
        }
	}


}
