// A replacement of the maker's framework (Valrovio.VisualFramework), written from its callers: only the members they use.
// The SQL Server 2005 instance is stood in for by a PostgreSQL cluster of the same name (postgresql-common).
using System;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Npgsql;
using Valrovio.Framework.GlobalConfiguration;
using Valrovio.Framework.Installation;

namespace Valrovio.VisualFramework.Installation
{
    /// <summary>
    /// Puts the application's database on the instance and takes it off again.
    /// </summary>
    public class InstallDatabase
    {
        private IGlobalConfiguration configuration;
        private ResourceManager resources;

        public InstallDatabase(IGlobalConfiguration Configuration, ResourceManager Resources)
        {
            configuration = Configuration;
            resources = Resources;
        }

        public bool Sql2005InstanceInstalled(string Instance)
        {
            return DBInstallation.FindInstance(Instance) != null;
        }

        #region Database

        /// <summary>
        /// Creates the application's login, the database with its files in the path, then runs its scripts.
        /// </summary>
        public void GenerateDatabase(string ApplicationPath)
        {
            string database = configuration["DB.DATABASE"];
            string folder = Path.Combine(ApplicationPath, database);
            using (NpgsqlConnection master = Open("master", configuration["DB.INSTALLUSER"], configuration["DB.INSTALLPWD"]))
            {
                Execute(master, "DO $$ BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = " + Literal(configuration["DB.USER"]) +
                    ") THEN CREATE ROLE " + Name(configuration["DB.USER"]) + " LOGIN PASSWORD " + Literal(configuration["DB.PWD"]) + "; END IF; END $$");
                Directory.CreateDirectory(folder);
                DBInstallation.Run("chown", DBInstallation.GetInstance(configuration["DB.INSTANCENAME"])[4] + " \"" + folder + "\"");
                Execute(master, "CREATE TABLESPACE " + Name(database) + " LOCATION " + Literal(folder));
                Execute(master, "CREATE DATABASE " + Name(database) + " OWNER " + Name(configuration["DB.USER"]) + " TABLESPACE " + Name(database));
            }
            using (NpgsqlConnection application = OpenApplicationDatabase())
            {
                foreach (string scripts in new string[] { "SCRIPT.ENCRYPTEDINTERNALS", "SCRIPT.INTERNALS" })
                {
                    foreach (string script in (string[])configuration.Value[scripts])
                    {
                        Execute(application, resources.GetString(script));
                    }
                }
            }
        }

        public void RollBackDatabase(string ApplicationPath)
        {
            DropDatabase(ApplicationPath);
        }

        public void RemoveDatabase(string ApplicationPath)
        {
            DropDatabase(ApplicationPath);
        }

        /// <summary>
        /// Takes away the database, its files and the application's login.
        /// </summary>
        private void DropDatabase(string ApplicationPath)
        {
            string database = configuration["DB.DATABASE"];
            using (NpgsqlConnection master = Open("master", configuration["DB.INSTALLUSER"], configuration["DB.INSTALLPWD"]))
            {
                Execute(master, "DROP DATABASE IF EXISTS " + Name(database));
                Execute(master, "DROP TABLESPACE IF EXISTS " + Name(database));
                Execute(master, "DROP ROLE IF EXISTS " + Name(configuration["DB.USER"]));
            }
            string folder = Path.Combine(ApplicationPath, database);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        #endregion

        #region Configuration

        /// <summary>
        /// Starts the trial: its last day, encrypted with the registration key, in the TrialKey row.
        /// </summary>
        public void CreateTrialKey()
        {
            byte[] lastDay = Encoding.UTF8.GetBytes(DateTime.Today.AddDays((int)configuration.Value["REGISTRATION.TRIALPERIODDAYS"])
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            using (Aes aes = Aes.Create())
            {
                aes.Key = (byte[])configuration.Value["REGISTRATION.KEY"];
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] encrypted = encryptor.TransformFinalBlock(lastDay, 0, lastDay.Length);
                    byte[] key = new byte[aes.IV.Length + encrypted.Length];
                    aes.IV.CopyTo(key, 0);
                    encrypted.CopyTo(key, aes.IV.Length);
                    SetConfiguration("TrialKey", Convert.ToBase64String(key));
                }
            }
        }

        public void StampDatabaseVersion()
        {
            SetConfiguration("Version", configuration["DB.VERSION"]);
        }

        private void SetConfiguration(string Name, string Value)
        {
            using (NpgsqlConnection application = OpenApplicationDatabase())
            using (NpgsqlCommand command = new NpgsqlCommand("INSERT INTO dbo.Configuration (Name, Value) VALUES (@name, @value) " +
                "ON CONFLICT (Name) DO UPDATE SET Value = EXCLUDED.Value", application))
            {
                command.Parameters.AddWithValue("name", Name);
                command.Parameters.AddWithValue("value", Value);
                command.ExecuteNonQuery();
            }
        }

        #endregion

        /// <summary>
        /// The instance's service (its cluster) starts by itself, and runs.
        /// </summary>
        public void ConfigureService()
        {
            string[] instance = DBInstallation.GetInstance(configuration["DB.INSTANCENAME"]);
            File.WriteAllText(Path.Combine("/etc/postgresql", instance[0], instance[1], "start.conf"), "auto\n");
            if (instance[3] != "online")
            {
                DBInstallation.Run("pg_ctlcluster", instance[0] + " \"" + instance[1] + "\" start");
            }
        }

        #region Helpers

        private NpgsqlConnection OpenApplicationDatabase()
        {
            return Open(configuration["DB.DATABASE"], configuration["DB.USER"], configuration["DB.PWD"]);
        }

        private NpgsqlConnection Open(string Database, string User, string Password)
        {
            NpgsqlConnection connection = new NpgsqlConnection(configuration.SqlConnection(configuration["DB.SERVERNAME"], "0",
                (int)configuration.Value["DB.TIMEOUT"], configuration["DB.INSTANCENAME"], Database, User, Password));
            connection.Open();
            return connection;
        }

        private static void Execute(NpgsqlConnection Connection, string Sql)
        {
            using (NpgsqlCommand command = new NpgsqlCommand(Sql, Connection))
            {
                command.ExecuteNonQuery();
            }
        }

        private static string Name(string Identifier)
        {
            return "\"" + Identifier.Replace("\"", "\"\"") + "\"";
        }

        private static string Literal(string Text)
        {
            return "'" + Text.Replace("'", "''") + "'";
        }

        #endregion
    }

    /// <summary>
    /// A plain stand-in (no Windows Firewall here): names the TCP port the instance listens on, for the firewall to let clients in.
    /// </summary>
    public class frmServerFirewall : Form
    {
        public frmServerFirewall(IGlobalConfiguration Configuration)
        {
            Text = Configuration["APP.TITLE"] + " Server Firewall";
            Label lblPort = new Label();
            lblPort.Name = "lblPort";
            lblPort.Text = "Let the clients through the firewall on TCP port " + DBInstallation.GetInstance(Configuration["DB.INSTANCENAME"])[2] +
                ", where the " + Configuration["DB.INSTANCENAME"] + " instance listens.";
            lblPort.SetBounds(12, 12, 360, 60);
            Controls.Add(lblPort);
            AddOK(this, 84);
        }

        /// <summary>
        /// The OK button that closes a dialog.
        /// </summary>
        internal static void AddOK(Form Dialog, int Top)
        {
            Button btnOK = new Button();
            btnOK.Name = "btnOK";
            btnOK.Text = "OK";
            btnOK.DialogResult = DialogResult.OK;
            btnOK.SetBounds(297, Top, 75, 25);
            Dialog.Controls.Add(btnOK);
            Dialog.AcceptButton = btnOK;
            Dialog.ClientSize = new System.Drawing.Size(384, Top + 37);
            Dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            Dialog.StartPosition = FormStartPosition.CenterScreen;
        }
    }

    /// <summary>
    /// Asks why the application is uninstalled.
    /// </summary>
    public class frmUninstallReason : Form
    {
        private TextBox txtReason = new TextBox();
        private TextBox txtDetails = new TextBox();

        public frmUninstallReason(IGlobalConfiguration Configuration)
        {
            Text = Configuration["APP.TITLE"] + " Uninstall";
            AddField("Why are you uninstalling " + Configuration["APP.NAME"] + "?", txtReason, "txtReason", 12, 22);
            txtDetails.Multiline = true;
            AddField("Details:", txtDetails, "txtDetails", 64, 80);
            frmServerFirewall.AddOK(this, 176);
        }

        public string UninstallReason
        {
            get { return txtReason.Text; }
        }

        public string UninstallDetails
        {
            get { return txtDetails.Text; }
        }

        private void AddField(string Caption, TextBox Field, string FieldName, int Top, int Height)
        {
            Label caption = new Label();
            caption.Text = Caption;
            caption.SetBounds(12, Top, 360, 18);
            Field.Name = FieldName;
            Field.SetBounds(12, Top + 20, 360, Height);
            Controls.Add(caption);
            Controls.Add(Field);
        }
    }
}
