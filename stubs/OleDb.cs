// Stand-in for System.Data.OleDb, whose Mono classes are not implemented, and for the Jet engine
// behind backup.mdb: a Jet connection opens its Data Source file as an SQLite database through
// Mono.Data.Sqlite. Only the members that ScanLibrary calls are here. It also defines
// System.Data.ConnectionState, since ScanLibrary builds without System.Data.
using System.Collections.Generic;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data
{
    public enum ConnectionState { Closed = 0, Open = 1 }
}

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        internal SqliteConnection sqlite;

        public OleDbConnection() { }

        public OleDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; set; }

        public ConnectionState State
        {
            get { return sqlite != null && (int)sqlite.State == (int)ConnectionState.Open ? ConnectionState.Open : ConnectionState.Closed; }
        }

        /// <summary>
        /// Only the Jet provider can be had: its Data Source, with '\' read as '/', is opened as an
        /// SQLite file. Any other provider (SQLOLEDB is a SQL Server) fails here.
        /// </summary>
        public void Open()
        {
            DbConnectionStringBuilder parts = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            object provider, path;
            parts.TryGetValue("Provider", out provider);
            if (!"Microsoft.Jet.OLEDB.4.0".Equals(provider as string, StringComparison.OrdinalIgnoreCase) || !parts.TryGetValue("Data Source", out path))
            {
                throw new InvalidOperationException("The OLE DB provider '" + provider + "' is not available here; only Microsoft.Jet.OLEDB.4.0 files are opened (as SQLite).");
            }
            sqlite = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = ((string)path).Replace('\\', '/') }.ConnectionString);
            sqlite.Open();
        }

        public void Close()
        {
            if (sqlite != null)
            {
                sqlite.Close();
            }
        }
    }

    public class OleDbParameterCollection
    {
        internal readonly List<object> values = new List<object>();

        /// <summary>Values bind to the '?' placeholders in the order they were added.</summary>
        public void AddWithValue(string parameterName, object value)
        {
            values.Add(value);
        }
    }

    public class OleDbCommand
    {
        public OleDbCommand()
        {
            Parameters = new OleDbParameterCollection();
        }

        public OleDbConnection Connection { get; set; }
        public string CommandText { get; set; }
        public OleDbParameterCollection Parameters { get; private set; }

        private SqliteCommand Prepare()
        {
            SqliteCommand cmd = new SqliteCommand(CommandText, Connection.sqlite);
            foreach (object value in Parameters.values)
            {
                cmd.Parameters.Add(new SqliteParameter { Value = value });
            }
            return cmd;
        }

        /// <summary>
        /// Reads every row at once and lets the statement go, so that a reader left open keeps no
        /// lock on the database.
        /// </summary>
        public OleDbDataReader ExecuteReader()
        {
            using (SqliteCommand cmd = Prepare())
            using (SqliteDataReader rdr = cmd.ExecuteReader())
            {
                OleDbDataReader result = new OleDbDataReader();
                for (int i = 0; i < rdr.FieldCount; i++)
                {
                    result.names.Add(rdr.GetName(i));
                }
                while (rdr.Read())
                {
                    object[] row = new object[rdr.FieldCount];
                    rdr.GetValues(row);
                    result.rows.Add(row);
                }
                return result;
            }
        }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand cmd = Prepare())
            {
                return cmd.ExecuteNonQuery();
            }
        }
    }

    public class OleDbDataReader
    {
        internal readonly List<string> names = new List<string>();
        internal readonly List<object[]> rows = new List<object[]>();
        private int current = -1;

        public bool HasRows { get { return rows.Count > 0; } }

        public bool Read()
        {
            current++;
            return current < rows.Count;
        }

        public int GetOrdinal(string name)
        {
            return names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }

        private object GetValue(int ordinal)
        {
            return rows[current][ordinal];
        }

        public string GetString(int ordinal)
        {
            return (string)GetValue(ordinal);
        }

        public int GetInt32(int ordinal)
        {
            return Convert.ToInt32(GetValue(ordinal));
        }

        public void Close() { }
    }
}
