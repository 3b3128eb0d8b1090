/*
 * Small static helpers used across the program: they append exceptions to a per-day log file under
 * the application's base folder, turn a time into a sortable number, write a flat XML file from a
 * dictionary, convert a time to UTC, name the current day's subfolder and hold XML element-name
 * constants. The log file name and GetFileName both use the local date in yyyyMMdd form, so both
 * change at local midnight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Tools
{
    public static class DebugTools
    {
        /// <summary>
        /// 日志文件夹
        /// </summary>
        public static readonly string LOG_FOLDER = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");

        /// <summary>
        /// 把异常追加到当天的日志文件
        /// </summary>
        public static void AddExceptionLog(Exception ex)
        {
            // CreateDirectory does nothing when the folder already exists, so calling it before
            // every write is harmless.
            Directory.CreateDirectory(LOG_FOLDER);
            // Only the local date goes into the file name, so all exceptions of one day share one
            // .log file. The exception is written through its ToString, which includes the type,
            // message and stack trace.
            File.AppendAllText(Path.Combine(LOG_FOLDER, DateTime.Now.ToString("yyyyMMdd") + ".log"), DateTime.Now + " " + ex + Environment.NewLine);
        }
    }

    /// <summary>
    /// Every field is fixed-width, so comparing the 17-digit numbers as longs keeps time order. The
    /// largest possible value, 99991231235959999, still fits in a long.
    /// </summary>
    public static class DateTimeTools
    {
        /// <summary>
        /// 时间的数字形式 yyyyMMddHHmmssfff
        /// </summary>
        public static long ConvertTimeToNum(DateTime time) => long.Parse(time.ToString("yyyyMMddHHmmssfff"));
    }

    public static class UtilityTools
    {
        /// <summary>
        /// 写一个 XML 文件，每项一个元素
        /// </summary>
        public static void CreateXml(string path, Dictionary<string, string> elements)
        {
            // Each key becomes an element name, so a key that is not a valid XML name makes
            // XElement throw. Save replaces any existing file at path.
            new XElement("root", elements.Select(e => new XElement(e.Key, e.Value))).Save(path);
        }
    }

    /// <summary>
    /// ToUniversalTime treats an Unspecified kind as local time and returns a Utc value unchanged.
    /// </summary>
    public static class MELBEVIKTimer
    {
        /// <summary>
        /// 时间的 UTC 形式，与 UserGroup.SpeechTime 同一尺度
        /// </summary>
        public static DateTime DateTimeToUniversalTime(DateTime time) => time.ToUniversalTime();
    }

    public static class Changerequest
    {
        /// <summary>
        /// 当天文件所在的子文件夹名
        /// </summary>
        public static string GetFileName() => DateTime.Now.ToString("yyyyMMdd");
    }

    public static class AKRULADEF
    {
        public const string STR_XML_BRIPHONEOPEN_TITLE = "Title";
        public const string STR_XML_BRIPHONEOPEN_SUMMARY = "Summary";
        public const string STR_XML_BRIPHONEOPEN_FILECOLUMNS = "FileColumns";
    }
}
