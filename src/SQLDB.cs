using System.Data.SqlClient;
using System.Management;

namespace SQLUtilNS
{
    /// <summary>
    /// A plain holder for database details, with every field kept as display text and defaulting to
    /// "".
    /// </summary>
    public class SQLDB
    {
        public string name = string.Empty;
        public string size = string.Empty;
        public string creationTime = string.Empty;
        public string status = string.Empty;
    }

    public class SQLDefaultPath
    {
        public string data = string.Empty;
        public string log = string.Empty;
    }
}
