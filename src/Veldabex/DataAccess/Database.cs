/*
 * Every call opens its own connection from the config's connection string, runs one command and
 * disposes of both before returning, so no connection or transaction spans two calls.
 * CreateCommand binds the values by position as p0, p1 and onward. It turns enums into their
 * integer values and null into a database NULL.
 */
using System;
using System.Configuration;
using System.Data;
using Npgsql;

namespace Veldabex.DataAccess
{
    /// <summary>
    /// Opens PostgreSQL connections from the "Veldabex" connection string of the config file and
    /// runs commands for the BizObjects classes. Values are always passed as parameters: the SQL
    /// names them @p0, @p1, ... in the order they are given.
    /// </summary>
    public static class Database
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Database));

        public const string CONNECTION_STRING_NAME = "Veldabex";

        public static NpgsqlConnection OpenConnection()
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[CONNECTION_STRING_NAME];
            if (settings == null)
            {
                throw new ConfigurationErrorsException("Connection string '" + CONNECTION_STRING_NAME + "' is missing in the config file");
            }
            NpgsqlConnection connection = new NpgsqlConnection(settings.ConnectionString);
            connection.Open();
            return connection;
        }

        private static NpgsqlCommand CreateCommand(NpgsqlConnection connection, string sql, object[] values)
        {
            NpgsqlCommand command = new NpgsqlCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                object value = values[i];
                // Enums are sent as int, so enum columns hold the numeric value; for example,
                // ViewType.MonthView is sent as 1.
                if (value is Enum)
                {
                    value = Convert.ToInt32(value);
                }
                // The name "p" + i matches @p0, @p1 in the SQL, so the order of the arguments
                // decides which placeholder each fills. null is mapped to DBNull.Value so the
                // database receives NULL.
                command.Parameters.AddWithValue("p" + i, value ?? DBNull.Value);
            }
            return command;
        }

        public static DataTable SelectTable(string sql, params object[] values)
        {
            using (NpgsqlConnection connection = OpenConnection())
            using (NpgsqlCommand command = CreateCommand(connection, sql, values))
            using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(command))
            {
                DataTable table = new DataTable();
                // Fill reads the whole result into memory before the connection closes, so the
                // returned table stays usable after the using blocks.
                adapter.Fill(table);
                return table;
            }
        }

        /// <summary>The first row of the result, or null when there is none.</summary>
        public static DataRow SelectRow(string sql, params object[] values)
        {
            DataTable table = SelectTable(sql, values);
            // Any further rows are ignored.
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        public static object ExecuteScalar(string sql, params object[] values)
        {
            using (NpgsqlConnection connection = OpenConnection())
            using (NpgsqlCommand command = CreateCommand(connection, sql, values))
            {
                // Returns the first column of the first row: null when there is no row, and
                // DBNull.Value when that value is NULL. Callers such as IsTargetGroupValid rely on
                // the null.
                return command.ExecuteScalar();
            }
        }

        public static int ExecuteNonQuery(string sql, params object[] values)
        {
            // Only the SQL text is logged, not the bound values.
            log.DebugFormat("Executing {0}", sql);
            using (NpgsqlConnection connection = OpenConnection())
            using (NpgsqlCommand command = CreateCommand(connection, sql, values))
            {
                // The result is the affected row count, which AssignmentRuleModel.Save uses to
                // choose between update and insert.
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>The database server's current local time.</summary>
        public static DateTime GetDatabaseTime()
        {
            // LOCALTIMESTAMP is the server's time in its own time zone, without zone information.
            return Convert.ToDateTime(ExecuteScalar("SELECT LOCALTIMESTAMP"));
        }
    }
}
