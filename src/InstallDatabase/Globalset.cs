/*
 * Builds one shared configuration object and fills a static key/value table with application,
 * database, script, logging, reporting and registration settings when the type is first used.
 * Reads go through the string indexer or `GetObject`, and instance and static property pairs write
 * the same static fields, so a change through either one is seen by all callers. The
 * `SqlConnection`/`SqlConnectionString` overloads form a chain: each one fills in the next default
 * (port, timeout, instance, database, login) from the table and calls the next longer overload.
 * The longest overloads call the framework helper with the network library and encryption flags.
 * The `GlobalSet` class supplies the login name, the password read from the program's
 * configuration file, and the Base64 text decoded into the key settings.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Valrovio.Framework.GlobalConfiguration;
using System.Collections;
using System.Resources;

namespace Globals
{
    /// <summary>
    /// Implements the framework configuration interface over one static table, so every instance,
    /// including the `me` singleton, reads the same values.
    /// </summary>
    public class AppConfiguration : IGlobalConfiguration
    {
        /// <summary>
        /// Assigned only in the static constructor, so any static member that uses it can rely on
        /// the constructor having run first.
        /// </summary>
        private static AppConfiguration me = null;
        /// <summary>
        /// Shared by `ConnectionStringValue` and `ConnectionString`; writing either one changes
        /// both.
        /// </summary>
        private static string ms_strConnection = "";
        /// <summary>
        /// Kept as a string; the default "0" is the same port text that the one-argument
        /// `SqlConnectionString` passes on.
        /// </summary>
        private static string ms_strPort = "0";
        private static string ms_strServer = "";

        /// <summary>
        /// Static field initializers run before the static constructor body, so this table exists
        /// before the constructor starts filling it through `me.Value`.
        /// </summary>
        protected static Hashtable values = new Hashtable();

        public System.Collections.Hashtable Value
        {
            get { return values; }
            // Replaces the shared table for every instance and static accessor, not only this
            // object.
            set { values = value; }
        }

        /// <summary>
        /// Touching the type runs the static constructor first, so this returns the already built
        /// instance.
        /// </summary>
        public static AppConfiguration GetConfiguration()
        {

            return me;
        }

        #region Custom Config Options

        public System.Windows.Forms.HelpProvider HelpProvider { get; set; }

        public string ConnectionStringValue
        {
            get { return ms_strConnection; }
            set { ms_strConnection = value; }
        }

        public static string ConnectionString
        {
            get { return ms_strConnection; }
            set { ms_strConnection = value; }
        }

        public string ServerValue
        {
            get { return ms_strServer; }
            set { ms_strServer = value; }
        }

        public static string Server
        {
            get { return ms_strServer; }
            set { ms_strServer = value; }
        }

        public string PortValue
        {
            get { return ms_strPort; }
            set { ms_strPort = value; }
        }

        public static string Port
        {
            get { return ms_strPort; }
            set { ms_strPort = value; }
        }

        #endregion

        public string this[string key]
        {
            // `Convert.ToString` turns a missing key (null) into an empty string rather than null,
            // and renders non-string values as text, e.g. `DB.TIMEOUT` gives "20".
            get { return Convert.ToString(values[key]); }
        }


        /// <summary>
        /// Returns the stored object unconverted, which callers need for the `string[]` script
        /// lists and the `byte[]` keys that the indexer would flatten to a type name.
        /// </summary>
        public static object GetObject(string key)
        {
            return AppConfiguration.me.Value[key];
        }

        public static string Get(string key)
        {
            return me[key];
        }

        protected string GetString(string key)
        {
            return me[key];
        }


        /// <summary>
        /// Settings that depend on other entries must come after them, as the data path and help
        /// namespace below do.
        /// </summary>
        static AppConfiguration()
        {
            me = new AppConfiguration();

            me.Value["INSTALLDATABASE.RESOURCEMANAGERCLASSNAME"] = "InstallDatabase.Resource";


            #region layer 1 App Config

            me.Value["APP.TITLE"] = "Valrovio ScheduFlow 12";
            me.Value["APP.NAME"] = "ScheduFlow 12";
            me.Value["APP.CONDENSEDTITLE"] = "ScheduFlow12";
            me.Value["APP.DESCRIPTION"] = "Networked scheduling software.";
            me.Value["APP.COMPANY"] = "Valrovio, Inc.";
            me.Value["APP.COPYRIGHT"] = "Copyright 2004-2012";
            me.Value["APP.TRADEMARK"] = "Valrovio ScheduFlow™ 12";
            me.Value["APP.VERSION"] = "12.0";
            me.Value["APP.HELPFILE"] = "AppointmentScheduler.chm";
            // Reads `APP.CONDENSEDTITLE` from the table, so moving this line above that assignment
            // would concatenate a null instead of the title.
            me.Value["APP.APPLICATIONDATAPATH"] = @"Valrovio\" + me.Value["APP.CONDENSEDTITLE"];


            // Name of the first module of the assembly that contains this code.
            me.Value["APP.EXECUTINGASSEMBLY"] = Assembly.GetExecutingAssembly().GetModules()[0].Name;

            #endregion

            #region layer 2 Database Config

            // The default server is the local computer's name.
            me.Value["DB.SERVERNAME"] = System.Environment.MachineName;
            me.Value["DB.DATABASE"] = "ScheduFlow";
            me.Value["DB.INSTANCENAME"] = "ScheduFlow12";
            // `DB.USER` and `DB.PWD` come from `GlobalSet`; reading `Password` runs its
            // initializer, which opens the configuration file.
            me.Value["DB.USER"] = GlobalSet.GlobalSet.User;
            me.Value["DB.PWD"] = GlobalSet.GlobalSet.Password;
            // Stored as a boxed int; the `(int)` casts in the connection overloads throw
            // `InvalidCastException` if this entry is replaced by another type.
            me.Value["DB.TIMEOUT"] = 20;
            me.Value["DB.NETWORKLIBRARY"] = "DBMSSOCN";
            me.Value["DB.ENCRYPT"] = true;
            me.Value["DB.TRUSTSERVERCERTIFICATE"] = true;
            me.Value["DB.VERSION"] = "4.0";
            me.Value["DB.INSTALLPWD"] = "<INSTALL_PASSWORD>";
            me.Value["DB.INSTALLUSER"] = "sa";

            // Arrays of script names, read back through `GetObject`.
            me.Value["SCRIPT.ENCRYPTEDINTERNALS"] = new string[] { "DataScript" };
            me.Value["SCRIPT.INTERNALS"] = new string[] { "DefaultData" };
            // The same Base64 text is decoded again for `REGISTRATION.KEY`, so the two entries
            // hold separate arrays with equal bytes; invalid Base64 would throw a
            // `FormatException` here and fail the type's initialization.
            me.Value["SCRIPT.KEY"] = (System.Convert.FromBase64String(GlobalSet.GlobalSet.K));

            #endregion

            #region layer 3 Logging Config

            me.Value["LOGGER.WEBURI"] = "http://www.vendor.example/registration/errorlogger.aspx";

            #endregion

            #region layer 4 Reporting Config

            me.Value["REPORT.INSTALLATIONREPORTINGURI"] = "http://www.vendor.example/registration/installation.aspx";
            me.Value["REPORT.ERRORLOGGER"] = "http://www.vendor.example/registration/errorlogger.aspx";

            #endregion

            #region layer 5 Logger E-mail

            me.Value["ERRORLOGGER.SMTPSERVER"] = "smtp.vendor.example";
            me.Value["ERRORLOGGER.REPORTTOEMAIL"] = "contact@vendor.example";
            me.Value["ERRORLOGGER.REPORTFROMEMAIL"] = "contact@vendor.example";

            #endregion


            #region layer 6 Registration

            me.Value["REGISTRATION.BUYURL"] = "http://www.vendor.example/order_appointment_scheduling_software";
            me.Value["REGISTRATION.FORUM"] = "http://forum.vendor.example/default.asp?CAT_ID=7";
            me.Value["REGISTRATION.REQUESTFEATURES"] =
                "http://forum.vendor.example/forum.asp?FORUM_ID=10";

            me.Value["REGISTRATION.TRIALPERIODDAYS"] = 30;
            me.Value["REGISTRATION.KEY"] = System.Convert.FromBase64String(GlobalSet.GlobalSet.K);

            #endregion

            #region Help Provider Initialization


            me.HelpProvider = new HelpProvider();
            // Uses the indexer, so the help file name must already be in the table.
            me.HelpProvider.HelpNamespace = me["APP.HELPFILE"];

            #endregion 

             
        }

        #region Connection String


        /// <summary>
        /// The instance overloads only forward to the matching static `SqlConnectionString`
        /// overloads, so the defaults come from the same shared table.
        /// </summary>
        public string SqlConnection(string ServerName)
        {
            return SqlConnectionString(ServerName);
        }

        public string SqlConnection(string ServerName, string Port)
        {
            // Reads the timeout through this instance's `Value`, which is the same static table
            // that the static overloads read through `me`.
            return SqlConnectionString(ServerName, Port, (int)Value["DB.TIMEOUT"]);
        }

        public string SqlConnection(string ServerName, string Port, int Timeout)
        {
            return SqlConnectionString(
                ServerName,
                Port,
                Timeout,
                me["DB.INSTANCENAME"],
                me["DB.DATABASE"]);
        }

        public string SqlConnection(string ServerName, string Port, int Timeout, string Instance, string Database)
        {
            return SqlConnectionString(
                ServerName,
                Port,
                Timeout,
                Instance,
                Database);
        }

        public string SqlConnection(string ServerName, string Port, int Timeout, string Instance, string Database, string User, string Password)
        {
            return SqlConnectionString(
                ServerName,
                Port,
                Timeout,
                Instance,
                Database,
                User,
                Password);
        }

        public string SqlConnection(string ServerName, string Port, string Instance, string Database, string User, string Password)
        {
            return SqlConnectionString(
                ServerName,
                Port,
                Instance,
                Database,
                User,
                Password);
        }


        /// <summary>
        /// Unlike the shorter instance overloads, this one lets the caller set the
        /// certificate-trust and encryption flags instead of taking them from the table.
        /// </summary>
        public string SqlConnection(string ServerName, string Port, int Timeout, string Instance, string Database, string User, string Password,
            bool TrustServerCertificate, bool Encrypt)
        {
            return SqlConnectionString(ServerName, Port, Timeout, Instance, Database, User, Password, TrustServerCertificate,Encrypt);
        }

        /// <summary>
        /// Generate a connection string using default connection string default timeout and result
        /// with database userid and password designated by the current user.
        /// </summary>
        /// <param name="ServerName"></param>
        /// <returns></returns>
        public static string SqlConnectionString(string ServerName)
        {
            // Trace: `SqlConnectionString("HOST")` gives port "0", then timeout 20 from
            // `DB.TIMEOUT`, then instance and database from the table, then `DB.USER`/`DB.PWD`,
            // ending in the seven-argument overload.
            return SqlConnectionString(
                ServerName,
                "0");
        }

        public static string SqlConnectionString(string ServerName, string Port)
        {
            return SqlConnectionString(
                ServerName,
                Port,
                (int)me.Value["DB.TIMEOUT"]);
        }

        public static string SqlConnectionString(string ServerName, string Port, int Timeout)
        {
            return SqlConnectionString(
                ServerName,
                Port,
                Timeout,
                me["DB.INSTANCENAME"],
                me["DB.DATABASE"]);
        }

        public static string SqlConnectionString(string ServerName, string Port, int Timeout, string Instance, string Database)
        {
            return SqlConnectionString(
                ServerName,
                Port,
                Timeout,
                Instance,
                Database,
                me["DB.USER"],
                me["DB.PWD"]);
        }

        /// <summary>
        /// Used when a login is given but no timeout; fills the timeout from the table and skips
        /// the instance and database defaults.
        /// </summary>
        public static string SqlConnectionString(string ServerName, string Port, string Instance, string Database, string User, string Password)
        {
            return SqlConnectionString(
                ServerName,
                Port,
                (int)me.Value["DB.TIMEOUT"],
                Instance,
                Database,
                User,
                Password);
        }

        /// <summary>
        /// Every default-filling chain ends here; the network library, certificate trust and
        /// encryption always come from the table.
        /// </summary>
        public static string SqlConnectionString(string ServerName, string Port, int Timeout, string Instance, string Database, string User, string Password)
        {
            return Valrovio.Framework.Database.Helper.SqlConnectionString(
               ServerName,
               Port,
               Timeout,
               Instance,
               Database,
               User,
               Password,
               me["DB.NETWORKLIBRARY"],
               (bool)me.Value["DB.TRUSTSERVERCERTIFICATE"],
               (bool)me.Value["DB.ENCRYPT"]);
        }


        /// <summary>
        /// Only the network library still comes from the table; both flags come from the caller.
        /// </summary>
        public static string SqlConnectionString(string ServerName, string Port, int Timeout, string Instance, string Database, string User, string Password,
            bool TrustServerCertificate, bool Encrypt)
        {
            return Valrovio.Framework.Database.Helper.SqlConnectionString(
                ServerName,
                Port,
                Timeout,
                Instance,
                Database,
                User,
                Password,
                me["DB.NETWORKLIBRARY"],
                TrustServerCertificate, 
                Encrypt);
        }



        #endregion
    }
}

namespace GlobalSet
{
    /// <summary>
    /// The application's database login and the key of its scripts and registration.
    /// The login's password is the setting DB.PWD in the program's configuration file (App.config).
    /// </summary>
    public static class GlobalSet
    {
        public const string User = "ScheduFlowUser";
        /// <summary>
        /// Read once, when the class is first used; if `DB.PWD` is missing from the configuration
        /// file, `Settings[...]` yields null and reading `.Value` throws, which fails both this
        /// class's and `AppConfiguration`'s initialization.
        /// </summary>
        public static readonly string Password = System.Configuration.ConfigurationManager.OpenExeConfiguration(
            typeof(GlobalSet).Assembly.Location).AppSettings.Settings["DB.PWD"].Value;
        /// <summary>
        /// Decoded from Base64 by `AppConfiguration`'s static constructor into the `SCRIPT.KEY` and
        /// `REGISTRATION.KEY` byte arrays.
        /// </summary>
        public const string K = "acURfqHEFCaYGE/8uBKSlnDg5gB9ttmUg4DRbPh1jsM=";
    }
}
