// A replacement of the maker's framework (Valrovio.Framework), written from its callers: only the members they use.
using System;
using Npgsql;
using Valrovio.Framework.Installation;

namespace Valrovio.Framework.Helper
{
    public static class FilesAndPaths
    {
        public static string ConvertToFullPath(string Path)
        {
            return System.IO.Path.GetFullPath(Path);
        }
    }
}

namespace Valrovio.Framework.Database
{
    public static class Helper
    {
        /// <summary>
        /// The connection string of a database on the stand-in instance (a PostgreSQL cluster named after it).
        /// Port "0" is the port the instance listens on; this machine's name is localhost.
        /// NetworkLibrary DBMSSOCN is TCP/IP, the only way the stand-in is reached.
        /// </summary>
        public static string SqlConnectionString(string ServerName, string Port, int Timeout, string Instance, string Database,
            string User, string Password, string NetworkLibrary, bool TrustServerCertificate, bool Encrypt)
        {
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder();
            builder.Host = string.Equals(ServerName, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ? "localhost" : ServerName;
            builder.Port = Port == "0" ? int.Parse(DBInstallation.GetInstance(Instance)[2]) : int.Parse(Port);
            builder.Timeout = Timeout;
            builder.Database = Database;
            builder.Username = User;
            builder.Password = Password;
            builder.SslMode = Encrypt ? SslMode.Prefer : SslMode.Disable;
            builder.TrustServerCertificate = TrustServerCertificate;
            //a pooled connection left open keeps DROP DATABASE from running.
            builder.Pooling = false;
            return builder.ConnectionString;
        }
    }
}
