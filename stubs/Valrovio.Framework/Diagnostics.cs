// A replacement of the maker's framework (Valrovio.Framework), written from its callers: only the members they use.
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using Npgsql;
using Valrovio.Framework.GlobalConfiguration;
using Valrovio.Framework.Installation;

namespace Valrovio.Framework.Diagnostics
{
    /// <summary>
    /// Logs to the Application event log and to the maker's web logger. It never throws.
    /// </summary>
    public static class Logger
    {
        public static IGlobalConfiguration GlobalConfiguration { get; set; }

        #region Event Log

        public static void PostToEventLog(EventLogEntryType EntryType, string Message)
        {
            try
            {
                string source = GlobalConfiguration["APP.TITLE"];
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, "Application");
                }
                EventLog.WriteEntry(source, Message, EntryType);
            }
            catch (Exception)
            {
                //the event log is the last place to report to.
            }
        }

        public static void PostToEventLog(EventLogEntryType EntryType, Exception Ex)
        {
            PostToEventLog(EntryType, Ex.ToString());
        }

        #endregion

        #region Web

        public static void PostToWeb(EventLogEntryType EntryType, string Message)
        {
            try
            {
                NameValueCollection nvc = new NameValueCollection();
                nvc.Add("Application", GlobalConfiguration["APP.TITLE"]);
                nvc.Add("EntryType", EntryType.ToString());
                nvc.Add("Message", Message);
                ReportInstallation.ReportWeb(nvc, GlobalConfiguration["LOGGER.WEBURI"], GlobalConfiguration["APP.VERSION"]);
            }
            catch (Exception ex)
            {
                PostToEventLog(EventLogEntryType.Warning, "Could not post to the web logger: " + ex.Message);
            }
        }

        public static void PostToWebAndEventLog(EventLogEntryType EntryType, string Message)
        {
            PostToWeb(EntryType, Message);
            PostToEventLog(EntryType, Message);
        }

        public static void PostToWebAndEventLog(EventLogEntryType EntryType, Exception Ex)
        {
            PostToWebAndEventLog(EntryType, Ex.ToString());
        }

        #endregion
    }

    public static class DBDiagnostics
    {
        /// <summary>
        /// True when a connection with that string opens.
        /// </summary>
        public static bool VerifyDBConnection(string ConnectionString)
        {
            try
            {
                using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
                {
                    connection.Open();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
