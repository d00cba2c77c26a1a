/*
 * Drives the installer end to end. Each test edits the shared settings table, calls the program's
 * Main through reflection with command words, and checks the returned code together with what is
 * then on the instance, in the path and among the posted reports. Database state is read back with
 * direct queries as the install login, so the checks don't go through the installer's own
 * connections. The constructor clones the settings, opens the report listener and hooks the idle
 * handler before any test code runs. Dispose restores the settings before removing the database,
 * so a test that broke a setting still gets cleaned up. Parallel runs are off because all tests
 * share one settings table and one instance.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Globals;
using Npgsql;
using Valrovio.Framework.Installation;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallDatabase.Tests
{
    /// <summary>
    /// Runs the installer's commands through its own Main on the stand-in instance (stubs/install-instance.sh),
    /// with its dialogs filled and closed from here, and its reports taken by a listener on 127.0.0.1.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Tests change entries of this table to steer the next Run, for example the instance name
        /// or the install password.
        /// </summary>
        private readonly Hashtable settings = AppConfiguration.GetConfiguration().Value;
        /// <summary>
        /// A shallow Hashtable clone: replacing an entry is undone by restoring it, but a value
        /// edited in place, such as the REGISTRATION.KEY byte array, would stay edited.
        /// </summary>
        private readonly Hashtable saved;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty temporary
        /// path.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), "ScheduFlowTests-" + Guid.NewGuid().ToString("N"));
        private readonly string folder;
        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentQueue<string> reports = new ConcurrentQueue<string>();
        private readonly ConcurrentQueue<string> dialogs = new ConcurrentQueue<string>();

        /// <summary>
        /// The TcpListener on port 0 lets the operating system pick a free port; it is read and
        /// released so the HttpListener can take that same port. The report thread is a background
        /// thread, so it cannot keep the test process alive.
        /// </summary>
        public ProgramTests()
        {
            saved = (Hashtable)settings.Clone();
            folder = Path.Combine(path, "ScheduFlow");
            Directory.CreateDirectory(path);
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string uri = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            listener.Prefixes.Add(uri);
            listener.Start();
            new Thread(TakeReports) { IsBackground = true }.Start();
            // Sends the installer's reports to the local listener, where they arrive as
            // form-encoded bodies such as "InstallationStatus=Install&...".
            settings["REPORT.INSTALLATIONREPORTINGURI"] = uri + "installation.aspx";
            // Main's dialogs are modal; when their message loop goes idle, CloseDialogs fills and
            // closes them, so Run does not block.
            Application.Idle += CloseDialogs;
        }

        /// <summary>
        /// The idle handler is unhooked first, so no dialog shown during cleanup is clicked.
        /// Closing the listener makes the blocked GetContext throw and ends TakeReports.
        /// </summary>
        public void Dispose()
        {
            Application.Idle -= CloseDialogs;
            listener.Close();
            // Must come before RemoveDatabase, so that removal uses the real instance name and
            // install password even after a test set "NoSuchInstance" or a wrong password.
            AppConfiguration.GetConfiguration().Value = saved;
            // Resources are null because removal runs no scripts.
            new Valrovio.VisualFramework.Installation.InstallDatabase(AppConfiguration.GetConfiguration(), null).RemoveDatabase(path);
            Directory.Delete(path, true);
        }

        #region Jobs

        [Fact]
        public void Install_PutsTheDatabaseInThePath_ThenRefusesAFrozenInstance()
        {
            // SHOW config_file gives the path of postgresql.conf, and start.conf sits in the same
            // folder. Setting it to "manual" first means the later "auto" check proves that
            // INSTALL wrote it.
            string startConf = Path.Combine(Path.GetDirectoryName((string)Query("master", "SHOW config_file")), "start.conf");
            File.WriteAllText(startConf, "manual\n");

            Assert.Equal(0, Run("INSTALL", path));

            Assert.Equal(folder, Query("master", "SELECT pg_tablespace_location(dattablespace) FROM pg_database WHERE datname = 'ScheduFlow'"));
            Assert.Equal(8L, Query("ScheduFlow", "SELECT count(*) FROM pg_tables WHERE schemaname = 'dbo'"));
            Assert.Equal(4L, Query("ScheduFlow", "SELECT count(*) FROM dbo.ClientProperty"));
            Assert.Equal("4.0", Query("ScheduFlow", "SELECT Value FROM dbo.Configuration WHERE Name = 'Version'"));
            Assert.Equal(DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"), TrialLastDay());
            Assert.True(Valrovio.Framework.Diagnostics.DBDiagnostics.VerifyDBConnection(
                AppConfiguration.SqlConnectionString(AppConfiguration.Get("DB.SERVERNAME"))));
            Assert.Equal("auto", File.ReadAllText(startConf).Trim());
            Assert.Contains(reports, Report => Report.Contains("InstallationStatus=Install&"));
            Assert.Contains("frmServerFirewall", dialogs);

            // A second INSTALL onto the same path, with the database already in place, must return
            // -3.
            Assert.Equal(-3, Run("INSTALL", path));
        }

        [Fact]
        public void Uninstall_ReportsTheReasonAndTakesEverythingAway()
        {
            Assert.Equal(0, Run("INSTALL", path));
            // With the install login refused, UNINSTALL must fail with -100 and leave the
            // installation in place for the next step.
            settings["DB.INSTALLPWD"] = "not the install password";
            Assert.Equal(-100, Run("UNINSTALL", path));
            settings["DB.INSTALLPWD"] = saved["DB.INSTALLPWD"];

            // The reason and details checked below are the texts CloseDialogs typed into the
            // uninstall dialog.
            Assert.Equal(0, Run("UNINSTALL", path));

            Assert.Contains(reports, Report => Report.Contains("InstallationStatus=Uninstall&")
                && Report.Contains("UninstallReason=TooExpensive") && Report.Contains("UninstallDetails=MovedToPaper"));
            Assert.Equal(0L, Leftovers());
            Assert.False(Directory.Exists(folder));
            // A fresh INSTALL succeeding shows that the uninstall left nothing in the way.
            Assert.Equal(0, Run("INSTALL", path));
        }

        [Fact]
        public void UninstallInstance_DropsTheInstance()
        {
            // Climbs five folders up from the test binaries to the stubs folder that holds
            // install-instance.sh.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
            // Creates a second cluster, so dropping it leaves the shared instance alone.
            DBInstallation.Run("bash", Path.Combine(stubs, "install-instance.sh") + " ScheduFlowTest");
            settings["DB.INSTANCENAME"] = "ScheduFlowTest";

            Assert.Equal(0, Run("UNINSTALLINSTANCE"));

            // The spaces around the name keep a longer cluster name, such as ScheduFlowTest2, from
            // counting as a match.
            Assert.DoesNotContain(" ScheduFlowTest ", DBInstallation.Run("pg_lsclusters", "-h"));
        }

        [Theory]
        [InlineData(new string[] { }, -1)]
        [InlineData(new string[] { "INSTALL" }, -1)]
        [InlineData(new string[] { "REPAIR" }, 0)]
        public void Main_WithoutAPathOrWithAnUnknownCommand_InstallsNothing(string[] Args, int Expected)
        {
            // No arguments, or INSTALL without a path, gives -1. An unknown command such as REPAIR
            // gives 0. In every case nothing may be left on the instance.
            Assert.Equal(Expected, Run(Args));
            Assert.Equal(0L, Leftovers());
        }

        #endregion

        #region Install's checks

        [Fact]
        public void Install_WithoutTheInstance_Returns2()
        {
            settings["DB.INSTANCENAME"] = "NoSuchInstance";

            Assert.Equal(-2, Run("INSTALL", path));
        }

        [Fact]
        public void Install_WhenOnlyTheAppLoginReachesTheDatabase_SaysItWasInstalledBefore()
        {
            Assert.Equal(0, Run("INSTALL", path));
            // After a good install, only the application login still connects, which Main reports
            // as 1.
            settings["DB.INSTALLPWD"] = "not the install password";

            Assert.Equal(1, Run("INSTALL", path));
        }

        [Fact]
        public void Install_WhenNeitherLoginReachesTheServer_StopsBeforeInstalling()
        {
            // Before any install the application login has no database, and the install login is
            // refused, so both fail.
            settings["DB.INSTALLPWD"] = "not the install password";

            Assert.Equal(-5, Run("INSTALL", path));
            // Main must stop before posting any report.
            Assert.Empty(reports);
        }

        [Fact]
        public void Install_WhenTheServerMayNotWriteThePath_RollsBackAndReportsIt()
        {
            // Mode 700 lets only the path's owner enter it, so the server, which runs under the
            // cluster's owner, cannot reach the database folder beneath it and the install must
            // roll back.
            DBInstallation.Run("chmod", "700 " + path);

            Assert.Equal(-3, Run("INSTALL", path));

            Assert.Equal(0L, Leftovers());
            Assert.False(Directory.Exists(folder));
            Assert.Contains(reports, Report => Report.Contains("InstallationStatus=Rollback&"));
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Finds the non-public static Main of InstallDatabase.Program in the assembly that defines
        /// AppConfiguration. The argument array is wrapped in an object array so that Invoke passes
        /// it as Main's single parameter. An exception thrown by Main reaches the caller wrapped in
        /// a TargetInvocationException.
        /// </summary>
        private static int Run(params string[] Args)
        {
            MethodInfo main = typeof(AppConfiguration).Assembly.GetType("InstallDatabase.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return (int)main.Invoke(null, new object[] { Args });
        }

        /// <summary>
        /// Fills the uninstall reason and closes each dialog with its OK button.
        /// </summary>
        private void CloseDialogs(object sender, EventArgs e)
        {
            // ToList copies the open forms first, because clicking OK closes a form and changes
            // Application.OpenForms during the loop. Only visible forms are handled.
            foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(Form => Form.Visible).ToList())
            {
                // Find with true also searches nested controls. The names match those the dialogs
                // give their controls.
                foreach (Control reason in dialog.Controls.Find("txtReason", true))
                {
                    reason.Text = "TooExpensive";
                }
                foreach (Control details in dialog.Controls.Find("txtDetails", true))
                {
                    details.Text = "MovedToPaper";
                }
                // The type name is recorded before the click, so tests can check which dialogs
                // were shown. A visible form with no control named btnOK makes the indexing below
                // throw.
                dialogs.Enqueue(dialog.GetType().Name);
                ((Button)dialog.Controls.Find("btnOK", true)[0]).PerformClick();
            }
        }

        private void TakeReports()
        {
            // GetContext blocks until a request comes. When Close is called it throws, IsListening
            // turns false and the loop ends; any other failure only starts the next wait.
            while (listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    using (StreamReader reader = new StreamReader(context.Request.InputStream))
                    {
                        // The raw form body is stored undecoded, so tests match encoded text like
                        // "UninstallReason=TooExpensive".
                        reports.Enqueue(reader.ReadToEnd());
                    }
                    // Closing the response sends an empty 200, so the installer's upload
                    // completes.
                    context.Response.Close();
                }
                catch (Exception)
                {
                    //the listener was closed.
                }
            }
        }

        private static object Query(string Database, string Sql)
        {
            // Connects as "sa" with the install password straight to the named database. Port "0"
            // asks for the instance's own port. Only the first column of the first row is
            // returned, and PostgreSQL's count(*) comes back as a long, hence the 8L and 0L in the
            // assertions.
            using (NpgsqlConnection connection = new NpgsqlConnection(AppConfiguration.SqlConnectionString(AppConfiguration.Get("DB.SERVERNAME"),
                "0", 10, AppConfiguration.Get("DB.INSTANCENAME"), Database, "sa", AppConfiguration.Get("DB.INSTALLPWD"))))
            using (NpgsqlCommand command = new NpgsqlCommand(Sql, connection))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// How many of the database, its tablespace and the app login are on the instance.
        /// </summary>
        private static long Leftovers()
        {
            // Adds three counts: 0 when the database, tablespace and application role are all
            // gone, and up to 3 when all of them are left.
            return (long)Query("master", "SELECT (SELECT count(*) FROM pg_database WHERE datname = 'ScheduFlow')" +
                " + (SELECT count(*) FROM pg_tablespace WHERE spcname = 'ScheduFlow')" +
                " + (SELECT count(*) FROM pg_roles WHERE rolname = '" + AppConfiguration.Get("DB.USER") + "')");
        }

        private string TrialLastDay()
        {
            // The stored key is the 16-byte IV, one AES block, followed by the ciphertext of the
            // yyyy-MM-dd last day.
            byte[] trialKey = Convert.FromBase64String((string)Query("ScheduFlow", "SELECT Value FROM dbo.Configuration WHERE Name = 'TrialKey'"));
            using (Aes aes = Aes.Create())
            {
                aes.Key = (byte[])settings["REGISTRATION.KEY"];
                aes.IV = trialKey.Take(16).ToArray();
                // Uses Aes defaults (CBC with PKCS7 padding) on the bytes after the IV, which
                // gives back the date text as it was stored.
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(trialKey, 16, trialKey.Length - 16));
            }
        }

        #endregion
    }
}
