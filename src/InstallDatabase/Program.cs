using System;
using Valrovio.VisualFramework.Installation;
using System.Diagnostics;
using Valrovio.Framework.GlobalConfiguration;
using Valrovio.Framework.Diagnostics;
using Valrovio.Framework.Installation;
using System.Collections.Specialized;
using System.Windows.Forms;
using Valrovio.Framework.Database;
using System.Reflection;
using Valrovio.Framework.Helper;
using System.Resources;
using Globals;
namespace InstallDatabase
{
    /// <summary>
    /// Exit codes: 0 means success or an unknown command. 1 means the database already exists. -1
    /// means missing arguments or a bad path. -2 means the instance is missing. -3 means a leftover
    /// reachable database or a failed install. -4 means the database is unreachable. -5 means the
    /// server is unreachable or the check threw. -100 means the uninstall failed.
    /// </summary>
    class Program
    {
        
        static Valrovio.VisualFramework.Installation.InstallDatabase installdatabase;
        static int Main(string[] args)
        {

            // This is the first touch of AppConfiguration, so its static constructor runs here. A
            // missing DB.PWD setting makes this line throw before anything is logged.
            Logger.GlobalConfiguration = AppConfiguration.GetConfiguration();
            Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("APP.TITLE") + " Installer Executing...");
            
            if (args.Length < 1)
            {
                Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("APP.TITLE") + " Tried to execute with invalid arguments...");
                return -1;
            }

            // Built before the switch, so every command, unknown ones included, constructs it.
            // Install and Uninstall rely on this static field being set.
            installdatabase = new Valrovio.VisualFramework.Installation.InstallDatabase(AppConfiguration.GetConfiguration(),
                    new ResourceManager(AppConfiguration.Get("INSTALLDATABASE.RESOURCEMANAGERCLASSNAME"), Assembly.GetExecutingAssembly()));

            switch (args[0])
            {
                case "INSTALL":
                    {
                        string fullpath;

                        if (args.Length < 2)
                        {
                            Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("APP.TITLE") + " Tried to execute with invalid arguments...");
                            Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("APP.TITLE") + " Installer Exiting...");
                            return -1;
                        }
                        try
                        {
                            Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("APP.TITLE") + " Installer passed argument [" + args[1] + "] as destination path.");
                            //ApplicationPath is being converted to a full path since a relative path will not keep things in the installation directory.
                            fullpath = FilesAndPaths.ConvertToFullPath(args[1]);
                            Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("APP.TITLE") + " Installing database files to path [" + fullpath + "] started...");

                        }
                        catch (Exception ex)
                        {
                            Logger.PostToWebAndEventLog(EventLogEntryType.Error, ex);
                            Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("APP.TITLE") + " Installer Exiting...");
                            return -1;
                        }
                        
                        /////////////////////////////////////////////////////////////////////////
                        //
                        // Install Database
                        //
                        /////////////////////////////////////////////////////////////////////////
                        try
                        {
                            if (installdatabase.Sql2005InstanceInstalled(AppConfiguration.Get("DB.INSTANCENAME")))
                            {
                                try
                                {
                                    //look if instance master db can be attached.
                                    if (DBDiagnostics.VerifyDBConnection(AppConfiguration.SqlConnectionString(
                                                            AppConfiguration.Get("DB.SERVERNAME"),
                                                            "0",
                                                            10,
                                                            AppConfiguration.Get("DB.INSTANCENAME"),
                                                            "master",
                                                            AppConfiguration.Get("DB.INSTALLUSER"),
                                                            AppConfiguration.Get("DB.INSTALLPWD"))))
                                    {
                                        //look if the application database can be attached
                                        if (DBDiagnostics.VerifyDBConnection(AppConfiguration.SqlConnectionString(
                                                            AppConfiguration.Get("DB.SERVERNAME"),
                                                            "0",
                                                            10,
                                                            AppConfiguration.Get("DB.INSTANCENAME"),
                                                            AppConfiguration.Get("DB.DATABASE"),
                                                            AppConfiguration.Get("DB.INSTALLUSER"),
                                                            AppConfiguration.Get("DB.INSTALLPWD"))))
                                        {
                                            //instance and database are still reachable with the install credentials.

                                            Logger.PostToWebAndEventLog(
                                                  EventLogEntryType.Error
                                                , AppConfiguration.Get("APP.TITLE") + " server was probably frozen in a previous installation attempt and will be rolling back the installation. Run the installation again.");
                                            Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("APP.TITLE") + " Installer Exiting...");
                                            return -3;
                                        }
                                    }
                                    else
                                    {
                                        //Attempt to connect to the SQL instance master database.

                                        if (DBDiagnostics.VerifyDBConnection(AppConfiguration.SqlConnectionString(
                                                            AppConfiguration.Get("DB.SERVERNAME"),
                                                            "0",
                                                            10,
                                                            AppConfiguration.Get("DB.INSTANCENAME"),
                                                            "master")))
                                        {

                                            //Attempt to connect to the application database with the default connection.
                                            if (DBDiagnostics.VerifyDBConnection(AppConfiguration.SqlConnectionString(AppConfiguration.Get("DB.SERVERNAME"))))
                                            {
                                                Logger.PostToWebAndEventLog(
                                                      EventLogEntryType.Error
                                                    , AppConfiguration.Get("APP.TITLE") +
                                                      " database was previously installed.");
                                                Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("APP.TITLE") + " Installer Exiting...");
                                                return 1;
                                            }
                                            else
                                            {
                                                Logger.PostToWebAndEventLog(
                                                      EventLogEntryType.Error
                                                    , AppConfiguration.Get("APP.TITLE") +
                                                      " database could not be connected to. Its either corrupted or offline.");
                                                Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("APP.TITLE") + " Installer Exiting...");
                                                return -4;
                                            }

                                        }

                                        // Reached only when master answers to neither login.
                                        Logger.PostToWebAndEventLog(EventLogEntryType.Error
                                            , AppConfiguration.Get("APP.TITLE")  + " server could not be connected to. It is being blocked by malware or a third party application such as a firewall.");
                                        Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("APP.TITLE") + " Installer Exiting...");
                                        return -5;

                                    }
                                }
                                catch (Exception ex)
                                {
                                    // The exception is only logged. Execution leaves this try and
                                    // continues on to the install.
                                    Logger.PostToWebAndEventLog(EventLogEntryType.Error
                                            , AppConfiguration.Get("APP.TITLE")  + " failed during database status check failed. Exception:" + ex.Message + ex.StackTrace);
                                }
                                
                            }
                            else
                            {
                                Logger.PostToWebAndEventLog(EventLogEntryType.Error
                                    , AppConfiguration.Get("DB.INSTANCENAME") + " instance is not installed.");
                                Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("APP.TITLE") + " Installer Exiting...");
                                return -2; //Non Sql 2005 Server Instance
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.PostToWebAndEventLog(EventLogEntryType.Error, ex);
                            Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("APP.TITLE") + " Installer Exiting...");
                            return -5;  //Installation Failed
                        }

                        try
                        {
                            /////////////////////////////////////////////////////////////////////////
                            //
                            // Start Install
                            //
                            /////////////////////////////////////////////////////////////////////////

                            if (Install(fullpath)) { 
                                // Install returns false both after a rollback and after a later
                                // step throws. Both cases map to -3, the same code as the
                                // leftover-database case.
                                return 0; 
                            }
                            else { 
                                return -3; 
                            }

                        }
                        catch (Exception ex)
                        {
                            Logger.PostToWebAndEventLog(EventLogEntryType.Error, ex);
                            Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("APP.TITLE") + " Installer Exiting...");
                            return -3;  //Installation Failed
                        }

                    }
                case "UNINSTALL":
                    {
                        string fullpath;
                        try
                        {
                            // With no path argument, args[1] throws inside this try, so the result
                            // is -100.
                            fullpath = FilesAndPaths.ConvertToFullPath(args[1]);
                            
                            bool uninstalled = Uninstall(fullpath);
                            Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("APP.TITLE") + " Installer Exiting...");
                            return uninstalled ? 0 : -100;
                        }
                        catch (Exception ex)
                        {
                            Logger.PostToWebAndEventLog(EventLogEntryType.Error, ex);
                            Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("APP.TITLE") + " Installer Exiting...");
                            return -100;
                        }
                    }
                 case "UNINSTALLINSTANCE":
                    {
                        try
                        {
                            
                            UninstallInstance();
                            Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("APP.TITLE") + " Installer Exiting...");
                            return 0;
                        }
                        catch (Exception ex)
                        {
                            Logger.PostToWebAndEventLog(EventLogEntryType.Error, ex);
                            Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("APP.TITLE") + " Installer Exiting...");
                            return -100;
                        }
                       
                    }
                // An unrecognized command does nothing and still exits with 0.
                default:
                    {
                        Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("APP.TITLE") + " Installer Exiting...");
                        return 0;           
                    }
            }
        }

         

        /// <summary>
        /// Installs the database and runs the post-installation tasks.
        /// </summary>
        /// <param name="ApplicationPath">Path to installation directory.</param>
        private static bool Install(string ApplicationPath)
        {

            // The order of steps matters. If GenerateDatabase fails, the database is rolled back
            // and the run stops. After that, CreateKey, StampDatabaseVersion, ReportInstall and
            // ServerFirewallConfiguration catch their own exceptions, so their failures still
            // count as a successful install. ConfigureService rethrows, so its failure returns
            // false after the database already exists and skips the firewall step.
            Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("APP.TITLE") + " started installation...");
            try
            {
                try
                {
                    installdatabase.GenerateDatabase(ApplicationPath);
                }
                catch (Exception)
                {
                    try
                    {
                        // A failure of the rollback is logged, and ReportRollback still runs
                        // afterwards.
                        installdatabase.RollBackDatabase(ApplicationPath);

                    }
                    catch (Exception ex)
                    {

                        Logger.PostToWebAndEventLog(EventLogEntryType.Error, ex);
                    }

                    ReportRollback();
                    return false;
                }

                //RE Enable Trial Key
                CreateKey();

                StampDatabaseVersion();
               
                ReportInstall();
                // Runs after the install has already been reported to the registration server.
                ConfigureService();

                //Configure the server's firewall
                ServerFirewallConfiguration();

            }
            catch (Exception ex)
            {
                Logger.PostToWebAndEventLog(EventLogEntryType.Error, ex);
                return false;
            }
            Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("APP.TITLE") + " successfully installed.");
            return true;
        }

        private static bool Uninstall(string ApplicationPath)
        {

            Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("DB.DATABASE") + " Database uninstall started...");
            
            try
            {
                // Shows a modal dialog and blocks until the user closes it. It catches its own
                // exceptions, so RemoveDatabase runs either way.
                ReportUninstall();
                installdatabase.RemoveDatabase(ApplicationPath);
            }
            catch (Exception ex)
            {
                Logger.PostToWebAndEventLog(EventLogEntryType.Error, ex);
                return false;
            }

            Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("DB.DATABASE") + " Database uninstall finished.");
            return true;
        }

        
        private static bool UninstallInstance()
        {

            Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("DB.INSTANCENAME") + " instance uninstall started...");
            try
            {
                 // The product code is looked up by instance name, and that code selects what gets
                 // removed.
                 DBInstallation.UninstallInstanceByProductCode(
                        DBInstallation.GetInstanceProductCode(AppConfiguration.Get("DB.INSTANCENAME")),AppConfiguration.Get("DB.INSTANCENAME"));

            }
            catch (Exception ex)
            {
                Logger.PostToWebAndEventLog(EventLogEntryType.Error, ex);
                return false;
            }

            Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("DB.INSTANCENAME") + " instance uninstall finished.");
            return true;
        }

        #region Tasks

        private static void ConfigureService()
        {
            try
            {
                installdatabase.ConfigureService();
            }
            catch (Exception)
            {
                Logger.PostToWeb(EventLogEntryType.Error, "Could not start the " +
                                                  AppConfiguration.Get("DB.DATABASE") +
                                                  " Server to create the " + AppConfiguration.Get("DB.DATABASE") + " database.");
                // Thrown so that the outer catch in Install logs the failure and returns false.
                throw new Exception("Could not start the " + AppConfiguration.Get("DB.DATABASE") +
                                                  " Server to create the " + AppConfiguration.Get("DB.DATABASE") + " database.");
            }
        }

        private static void ServerFirewallConfiguration()
        {
            try
            {
                frmServerFirewall frmf = new frmServerFirewall(AppConfiguration.GetConfiguration());
                // A modal dialog. Any error from it is only logged and does not fail the install.
                frmf.ShowDialog();
            }
            catch (Exception ex)
            {
                Logger.PostToWebAndEventLog(EventLogEntryType.Error, ex);
            }
        }

        //helper
        private static void StampDatabaseVersion()
        {
            try
            {
                Logger.PostToEventLog(EventLogEntryType.Information, "Setting Database Version...");
                installdatabase.StampDatabaseVersion();
                Logger.PostToEventLog(EventLogEntryType.Information, "Successfully Set Database Version");
            }
            catch (Exception ex)
            {
                Logger.PostToWebAndEventLog(EventLogEntryType.Error, ex);
            }

        }


        //helper
        private static void CreateKey()
        {
            try
            {
                Logger.PostToEventLog(EventLogEntryType.Information, "Setting configuration key..");
                installdatabase.CreateTrialKey();
                Logger.PostToEventLog(EventLogEntryType.Information, "Successfully set configuration key");
            }
            catch (Exception ex)
            {
                Logger.PostToWebAndEventLog(EventLogEntryType.Error, ex);
            }

        }


        private static void ReportInstall()
        {
            try
            {
                Logger.PostToEventLog(EventLogEntryType.Information, "Contacting registration server...");
                NameValueCollection nvc = new NameValueCollection();
                nvc.Add("InstallationStatus", "Install");
                nvc.Add("InstallationType", "Server");
                nvc.Add("InstallationApplication", AppConfiguration.Get("APP.NAME"));
                
                ReportInstallation.ReportWeb(nvc, AppConfiguration.Get("REPORT.INSTALLATIONREPORTINGURI")
                    , Assembly.GetExecutingAssembly().GetName().Version.ToString());

                Logger.PostToEventLog(EventLogEntryType.Information, "Registration information successfully sent.");
            }
            catch (Exception ex)
            {
                // Failures go to the event log only, so an unreachable reporting server never
                // stops the install.
                Logger.PostToEventLog(EventLogEntryType.Error, ex);
                Logger.PostToEventLog(EventLogEntryType.Error, "Registration information failed to send.");
            }
        }

        private static void ReportUninstall()
        {
            try
            {

                Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("DB.DATABASE") + " Database uninstall reason started...");
                frmUninstallReason frmr = new frmUninstallReason(AppConfiguration.GetConfiguration());
                frmr.ShowDialog();

                NameValueCollection nvc = new NameValueCollection();
                nvc.Add("InstallationStatus", "Uninstall");
                nvc.Add("InstallationType", "Server");
                nvc.Add("InstallationApplication", AppConfiguration.Get("APP.NAME"));
                // Read after ShowDialog returns, so the values are whatever the user left in the
                // dialog.
                nvc.Add("UninstallReason", frmr.UninstallReason);
                nvc.Add("UninstallDetails", frmr.UninstallDetails);

                ReportInstallation.ReportWeb(nvc
                    , AppConfiguration.Get("REPORT.INSTALLATIONREPORTINGURI")
                    , Assembly.GetExecutingAssembly().GetName().Version.ToString());

                Logger.PostToEventLog(EventLogEntryType.Information, AppConfiguration.Get("DB.DATABASE") + " Database uninstall reason finished.");
            }
            catch (Exception ex)
            {
                Logger.PostToEventLog(EventLogEntryType.Error, ex);
            }
        }

        private static void ReportRollback()
        {
            try
            {
                NameValueCollection nvc = new NameValueCollection();
                nvc.Add("InstallationStatus", "Rollback");
                nvc.Add("InstallationType", "Server");
                nvc.Add("InstallationApplication", AppConfiguration.Get("APP.NAME"));
                ReportInstallation.ReportWeb(nvc
                    , AppConfiguration.Get("REPORT.INSTALLATIONREPORTINGURI")
                    , Assembly.GetExecutingAssembly().GetName().Version.ToString());
            }
            catch (Exception e)
            {
                Logger.PostToEventLog(EventLogEntryType.Error, e);
            }
        }


        #endregion
    }
}
