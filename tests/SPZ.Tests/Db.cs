using System;
using SPZCommons;

namespace SPZ.Tests
{
    /// <summary>
    /// The database layer as the program makes it: a Connection that reads the local MariaDB's
    /// values from the registry (written by run.sh), and unique names for the data a test makes.
    /// </summary>
    static class Db
    {
        public static Connection Connect()
        {
            var connection = new Connection();
            connection.Init();
            return connection;
        }

        public static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant();
        }
    }
}
