/*
 * Holds process-wide settings and workers as static state. LoadServerConfigure replaces the
 * settings object that GetServerConfigure returns. CheckDBVersion compares the server_version row
 * with the assembly version. The start and stop pairs create and delete the temporary folder and
 * run a ten-second timer that drains the mail_queue table. Database and mail errors are written to
 * the server log instead of being thrown; LoadServerConfigure and the folder methods throw to
 * their callers.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Mail;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using Npgsql;

namespace COM.Dynamsoft.SCM.Framework
{
    /// <summary>
    /// The server's shared state: its settings, the database version check, and the system
    /// service's workers (the temporary directory controller and the email service).
    /// </summary>
    public static class GlobalController
    {
        public static bool bServerStartCompleted = false;
        public static bool bUseCompression = false;

        //// The server's temporary folder, made by the temporary directory controller.
        public static string strTemporaryDir = Path.Combine(Path.GetTempPath(), "SCMServerTemp");

        //// How often the email service sends the mails waiting in the queue.
        private const int m_iEmailIntervalMilliseconds = 10000;

        private static ServerConfigure m_objServerConfigure = new ServerConfigure();
        /// <summary>
        /// Kept in a field so the running timer stays reachable and StopEmailService can dispose
        /// it; the field is null while the service is stopped.
        /// </summary>
        private static Timer m_objEmailTimer = null;
        /// <summary>
        /// Keeps SendQueuedMails runs from overlapping.
        /// </summary>
        private static object m_objEmailLock = new object();

        private static string ConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["SCM"].ConnectionString; }
        }

        /// <summary>
        /// Read ServerConfigure.xml beside the program.
        /// </summary>
        public static void LoadServerConfigure()
        {
            XmlSerializer objSerializer = new XmlSerializer(typeof(ServerConfigure));
            using (FileStream objStream = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerConfigure.xml")))
            {
                // The field is assigned only after Deserialize succeeds. A missing file or bad XML
                // throws to the caller and leaves the previous settings in place, which start out
                // as all-empty values.
                m_objServerConfigure = (ServerConfigure)objSerializer.Deserialize(objStream);
            }
        }

        public static ServerConfigure GetServerConfigure()
        {
            return m_objServerConfigure;
        }

        /// <summary>
        /// The version of the program's files, which the database must have.
        /// </summary>
        public static string GetFilesVersion()
        {
            return typeof(GlobalController).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Whether the database's version equals the version of the program's files. An error is
        /// logged and counts as a mismatch, so the caller may check again.
        /// </summary>
        public static bool CheckDBVersion()
        {
            try
            {
                using (NpgsqlConnection objConnection = new NpgsqlConnection(ConnectionString))
                using (NpgsqlCommand objCommand = new NpgsqlCommand("SELECT version FROM server_version", objConnection))
                {
                    objConnection.Open();
                    // Convert.ToString turns an empty table's null, and a database NULL, into an
                    // empty string, which counts as a mismatch.
                    return Convert.ToString(objCommand.ExecuteScalar()) == GetFilesVersion();
                }
            }
            catch (Exception exp)
            {
                ServerLogHelper.WriteNormalLog(MethodBase.GetCurrentMethod(), exp.Message);
                // Every failure reaches this point, including a missing SCM connection string.
                return false;
            }
        }

        public static void StartTemporaryDirController()
        {
            // Does nothing if the folder already exists.
            Directory.CreateDirectory(strTemporaryDir);
        }

        public static void StopTemporaryDirController()
        {
            if (Directory.Exists(strTemporaryDir))
            {
                // The delete is recursive, so any files left inside go too. The Exists check makes
                // a stop without a start do nothing.
                Directory.Delete(strTemporaryDir, true);
            }
        }

        public static void StartEmailService()
        {
            // The first tick comes after ten seconds and then every ten seconds, on thread-pool
            // threads.
            m_objEmailTimer = new Timer(SendQueuedMails, null, m_iEmailIntervalMilliseconds, m_iEmailIntervalMilliseconds);
        }

        public static void StopEmailService()
        {
            if (m_objEmailTimer != null)
            {
                // Dispose does not wait for a callback that is already running, so that callback
                // may finish after this method returns.
                m_objEmailTimer.Dispose();
                m_objEmailTimer = null;
            }
        }

        /// <summary>
        /// Send each mail of the queue and delete it once sent; a mail that fails waits for the
        /// next tick.
        /// </summary>
        private static void SendQueuedMails(object objState)
        {
            // A tick that arrives while the previous one is still sending returns at once instead
            // of waiting. This return sits outside the try, so Exit runs only when the lock was
            // taken.
            if (!Monitor.TryEnter(m_objEmailLock))
            {
                return;
            }
            try
            {
                using (NpgsqlConnection objConnection = new NpgsqlConnection(ConnectionString))
                {
                    objConnection.Open();
                    // All rows are read into memory first, so the reader is closed before any
                    // DELETE runs on the same connection, which carries one open reader at a time.
                    List<object[]> lstMails = new List<object[]>();
                    using (NpgsqlCommand objCommand = new NpgsqlCommand("SELECT id, recipient, subject, body FROM mail_queue ORDER BY id", objConnection))
                    using (NpgsqlDataReader objReader = objCommand.ExecuteReader())
                    {
                        while (objReader.Read())
                        {
                            object[] objRow = new object[4];
                            objReader.GetValues(objRow);
                            lstMails.Add(objRow);
                        }
                    }
                    using (SmtpClient objSmtp = new SmtpClient())
                    {
                        foreach (object[] objRow in lstMails)
                        {
                            try
                            {
                                MailMessage objMail = new MailMessage();
                                // A NULL recipient, subject or body fails its cast; the catch
                                // below logs it, and the row stays for the next tick.
                                objMail.To.Add((string)objRow[1]);
                                objMail.Subject = (string)objRow[2];
                                objMail.Body = (string)objRow[3];
                                objSmtp.Send(objMail);
                                // The row is deleted only after Send returns, so a failed send
                                // keeps the mail in the queue.
                                using (NpgsqlCommand objDelete = new NpgsqlCommand("DELETE FROM mail_queue WHERE id = @id", objConnection))
                                {
                                    objDelete.Parameters.AddWithValue("id", objRow[0]);
                                    objDelete.ExecuteNonQuery();
                                }
                            }
                            catch (Exception exp)
                            {
                                ServerLogHelper.WriteNormalLog(MethodBase.GetCurrentMethod(), exp.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                ServerLogHelper.WriteNormalLog(MethodBase.GetCurrentMethod(), exp.Message);
            }
            finally
            {
                Monitor.Exit(m_objEmailLock);
            }
        }
    }
}
