using System;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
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

        /// <summary>The registry's values that Connection reads too; run.sh gives the user an empty password.</summary>
        static readonly string s_conString = ConString();

        static string ConString()
        {
            string server = "", database = "", user = "";
            Settings.GetValue("server", ref server, "", 2);
            Settings.GetValue("database", ref database, "", 2);
            Settings.GetValue("user", ref user, "", 2);
            return $"Server={server};Database={database};Uid={user};Pwd=;";
        }

        /// <summary>Runs a test's own SQL on the same database, its values given as the parameters
        /// @p0, @p1, ...; gives the rows it selects.</summary>
        public static DataTable Sql(string sql, params object[] values)
        {
            using (var connection = new MySqlConnection(s_conString))
            using (var command = new MySqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                var rows = new DataTable();
                new MySqlDataAdapter(command).Fill(rows);
                return rows;
            }
        }

        public static long Count(string from, params object[] values)
        {
            return Convert.ToInt64(Sql("SELECT COUNT(*) FROM " + from, values).Rows[0][0]);
        }

        /// <summary>Removes the passes in or out of these gates with their rows in the tables beside
        /// carresults, and the gates' waiting cars and orders.</summary>
        public static void ForgetGates(params string[] gates)
        {
            string list = string.Join(",", gates.Select((g, i) => "@p" + i));
            Sql("DELETE c, t, e, o, mi, mo, di, dd, w FROM carresults c LEFT JOIN carstoday t USING(id) LEFT JOIN carsemergency e USING(id) "
                + "LEFT JOIN carswithoutoutput o USING(id) LEFT JOIN carswithoutmergeinput mi USING(id) LEFT JOIN carswithoutmergeoutput mo USING(id) "
                + "LEFT JOIN carsdeniedinput di USING(id) LEFT JOIN carsdeniedoutput dd USING(id) LEFT JOIN waitingcars w USING(id) "
                + $"WHERE c.inputGate IN ({list}) OR c.outputGate IN ({list}); DELETE FROM waitingcarsall WHERE gate IN ({list}); "
                + $"DELETE FROM waitingOrders WHERE gateID IN ({list})", gates);
        }
    }
}
