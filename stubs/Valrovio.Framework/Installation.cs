// A replacement of the maker's framework (Valrovio.Framework), written from its callers: only the members they use.
// The SQL Server 2005 instance is stood in for by a PostgreSQL cluster of the same name (postgresql-common).
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;

namespace Valrovio.Framework.Installation
{
    public static class ReportInstallation
    {
        /// <summary>
        /// Posts the fields and the version as a form to Uri; throws when it can't.
        /// </summary>
        public static void ReportWeb(NameValueCollection Fields, string Uri, string Version)
        {
            NameValueCollection form = new NameValueCollection(Fields);
            form.Add("Version", Version);
            using (WebClient client = new WebClient())
            {
                client.UploadValues(Uri, form);
            }
        }
    }

    public static class DBInstallation
    {
        /// <summary>
        /// The instance's product code: its cluster's version.
        /// </summary>
        public static string GetInstanceProductCode(string Instance)
        {
            return GetInstance(Instance)[0];
        }

        public static void UninstallInstanceByProductCode(string ProductCode, string Instance)
        {
            Run("pg_dropcluster", "--stop " + ProductCode + " \"" + Instance + "\"");
        }

        #region Stand-in instance

        /// <summary>
        /// The instance's cluster as pg_lsclusters lists it (version, name, port, status, owner, data, log), or null.
        /// </summary>
        internal static string[] FindInstance(string Instance)
        {
            foreach (string line in Run("pg_lsclusters", "-h").Split('\n'))
            {
                string[] fields = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length > 4 && fields[1] == Instance)
                {
                    return fields;
                }
            }
            return null;
        }

        internal static string[] GetInstance(string Instance)
        {
            string[] fields = FindInstance(Instance);
            if (fields == null)
            {
                throw new InvalidOperationException(Instance + " instance is not installed.");
            }
            return fields;
        }

        /// <summary>
        /// Runs a program and gives what it printed; throws when it fails.
        /// </summary>
        internal static string Run(string FileName, string Arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(FileName, Arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(FileName + " " + Arguments + " failed: " + error);
                }
                return output;
            }
        }

        #endregion
    }
}
