/*
 * Appends one timestamped line per call to a text file beside the program; each line names the
 * calling method's type and name before the message.
 */
using System;
using System.IO;
using System.Reflection;

namespace COM.Dynamsoft.SCM.Framework
{
    /// <summary>
    /// Writes the server log, ServerLog.txt in the program's folder.
    /// </summary>
    public static class ServerLogHelper
    {
        private static object m_objLock = new object();

        public static void WriteNormalLog(MethodBase objMethod, string strMessage)
        {
            // The line reads: local time as yyyy-MM-dd HH:mm:ss, then Namespace.Type.Method, a
            // colon, and the message.
            string strLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + objMethod.DeclaringType.FullName + "." + objMethod.Name + ": " + strMessage + Environment.NewLine;
            // Serializes appends from concurrent callers in this process, such as the mail timer.
            lock (m_objLock)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerLog.txt"), strLine);
            }
        }
    }
}
