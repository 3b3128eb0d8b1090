using System.Collections;
using System.Drawing;

namespace MailChat.javascript
{
    /// <summary>
    /// 共用的图片资源。没有美术资源，默认图片为代码生成的空白图
    /// </summary>
    public static class GlobalToolsManager
    {
        /// <summary>
        /// "sendMsgBgImage"：输入框的默认背景
        /// </summary>
        public static Hashtable mLocalMessages_Hash = new Hashtable { { "sendMsgBgImage", new Bitmap(1, 1) } };

        /// <summary>
        /// "CODE"：二维码底图
        /// </summary>
        public static Hashtable QRCode_Default_Hash = new Hashtable { { "CODE", new Bitmap(640, 360) } };
    }
}
