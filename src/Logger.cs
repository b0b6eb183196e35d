/*
 * Collects error texts, each stamped with the local time and followed by an optional info line,
 * and keeps them in memory until Start is called. From then on every added error is appended to
 * the log file at once. AddErr and Start both take the list's lock, so Flush always runs with that
 * lock held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TellaDex
{
    /// <summary>
    /// 错误日志：Start 之后把记录的错误写入程序目录下的日志文件
    /// </summary>
    public class Logger
    {
        public const string LOG_FILE = "error.log";

        private List<string> m_ErrList = new List<string>();
        private bool bStarted = false;

        public void AddErr(Exception e, string info)
        {
            string strErr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + e.ToString();
            if (info != null)
            {
                strErr += Environment.NewLine + info;
            }
            lock (m_ErrList)
            {
                m_ErrList.Add(strErr);
                if (bStarted)
                {
                    Flush();
                }
            }
        }

        public void Start()
        {
            lock (m_ErrList)
            {
                bStarted = true;
                Flush();
            }
        }

        private void Flush()
        {
            try
            {
                foreach (string strErr in m_ErrList)
                {
                    File.AppendAllText(Config.APP_PATH + LOG_FILE, strErr + Environment.NewLine, Encoding.UTF8);
                }
                // The list is cleared only after the loop; if an append throws, the empty catch
                // leaves every entry in the list for the next Flush.
                m_ErrList.Clear();
            }
            catch
            {
            }
        }
    }
}
