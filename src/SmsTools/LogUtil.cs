/*
 * Appends timestamped lines to a per-day log file under the program's Log folder, and one lock
 * serializes the writers so lines from concurrent threads do not interleave.
 */
using System;
using System.IO;
namespace SmsTools
{
    /// <summary>
    /// 日志：每天一个文件，放在程序目录的Log文件夹下
    /// </summary>
    public static class LogUtil
    {
        private static readonly object locker = new object();

        public static void Log(string msg)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            lock (locker)
            {
                // The folder is recreated on each call if missing, so deleting Log while running
                // does not break logging.
                Directory.CreateDirectory(dir);
                //共享打开：被中止的线程留下的句柄不挡住后来的写入
                using (StreamWriter writer = new StreamWriter(new FileStream(Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
                    writer.Write(DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg + "\r\n");
            }
        }
    }
}
