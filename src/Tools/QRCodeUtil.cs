using System;
using System.Drawing;
using System.IO;
using System.Text;
using ZXing;

namespace MailChat
{
    public static class QRCodeUtil
    {
        /// <summary>
        /// 二维码图片文件
        /// </summary>
        public static readonly string STRFILEPATH = Path.Combine(Base.STRTEMPFOLDERPATH, "QRCode.png");

        /// <summary>
        /// 要生成二维码的内容
        /// </summary>
        public static string Text;

        public static string GetBase64Str(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

        /// <summary>
        /// 把 Text 生成为 width x height 的二维码图片
        /// </summary>
        public static Bitmap CreateCode(int width, int height)
        {
            BarcodeWriter writer = new BarcodeWriter { Format = BarcodeFormat.QR_CODE };
            writer.Options.Width = width;
            writer.Options.Height = height;
            return writer.Write(Text);
        }
    }
}
