// A replacement of the maker's framework (Valrovio.Framework), written from its callers: only the members they use.
using System.Collections;

namespace Valrovio.Framework.GlobalConfiguration
{
    /// <summary>
    /// The application's settings, as the framework reads them.
    /// </summary>
    public interface IGlobalConfiguration
    {
        string this[string key] { get; }

        Hashtable Value { get; set; }

        string SqlConnection(string ServerName, string Port, int Timeout, string Instance, string Database, string User, string Password);
    }
}
