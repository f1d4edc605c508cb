/*
 * Writes log entries as rows of KS2_Log through DbHelper, each with a title, content and the local
 * time; the exception overloads store the exception's full ToString text, optionally followed by
 * extra content on a new line.
 */
using System;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 系统日志，写入 KS2_Log
    /// </summary>
    public class Log
    {
        /// <summary>
        /// The private constructor makes this shared instance the only Log object.
        /// </summary>
        public static readonly Log Instance = new Log();

        private Log() { }

        public void SaveLog(string title, string content)
        {
            DbHelper.Execute("INSERT INTO KS2_Log (Title, Content, CreateTime) VALUES (@p0, @p1, @p2)", title, content, DateTime.Now);
        }

        public void SaveLog(string title, Exception ex)
        {
            SaveLog(title, ex.ToString());
        }

        public void SaveLog(string title, Exception ex, string content)
        {
            SaveLog(title, ex.ToString() + Environment.NewLine + content);
        }
    }
}
