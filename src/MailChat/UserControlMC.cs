using System.Windows.Controls;

namespace MailChat
{
    /// <summary>
    /// 聊天界面用户控件的基类
    /// </summary>
    public class UserControlMC : UserControl
    {
    }
}
