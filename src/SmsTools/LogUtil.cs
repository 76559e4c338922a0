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
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg + "\r\n");
            }
        }
    }
}
