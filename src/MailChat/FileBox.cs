using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using MailChatCore;
using Microsoft.Win32;

namespace MailChat
{
    public static class AKRULAFILE
    {
        /// <summary>
        /// 文件的发送方式
        /// </summary>
        public enum MsgSend
        {
            Attachment,
            MapPicture
        }
    }

    /// <summary>
    /// 选择文件并发送到当前聊天
    /// </summary>
    public class FileBox
    {
        public enum OpenMode
        {
            File
        }

        readonly OpenFileDialog mDialog = new OpenFileDialog();

        public string OFDFilter { get { return mDialog.Filter; } set { mDialog.Filter = value; } }
        public bool SetOFDMultiselect { get { return mDialog.Multiselect; } set { mDialog.Multiselect = value; } }
        /// <summary>
        /// 超过此大小（KB）的图片先压缩再发送
        /// </summary>
        public int SetZipSize { get; set; }
        public AKRULAFILE.MsgSend Msgsend { get; set; }

        public FileBox(OpenMode mode, string initialDirectory)
        {
            mDialog.InitialDirectory = initialDirectory;
        }

        /// <summary>
        /// 没有选择文件时返回 false
        /// </summary>
        public bool? ShowDialog()
        {
            if (mDialog.ShowDialog() != true) return false;
            foreach (string file in mDialog.FileNames)
            {
                byte[] data = File.ReadAllBytes(file);
                string name = Path.GetFileName(file);
                string type = Base.AK_OPT_SENDFILE;
                if (Msgsend == AKRULAFILE.MsgSend.MapPicture)
                {
                    type = Base.AK_OPT_SENDPICTURE;
                    if (data.Length > SetZipSize * 1024)
                    {
                        data = Zip(data);
                        name = Path.ChangeExtension(name, ".jpg");
                    }
                }
                MailChatManager.Ins.SendToCurrentChat(type, name, Convert.ToBase64String(data));
            }
            return true;
        }

        /// <summary>
        /// 图片重新编码为质量 50 的 JPEG
        /// </summary>
        static byte[] Zip(byte[] data)
        {
            using (MemoryStream input = new MemoryStream(data))
            using (Image image = Image.FromStream(input))
            using (MemoryStream output = new MemoryStream())
            {
                EncoderParameters parameters = new EncoderParameters(1);
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, 50L);
                image.Save(output, ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid), parameters);
                return output.ToArray();
            }
        }
    }
}
