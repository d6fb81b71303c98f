// Stand-in of the CAD host's OleDb64 database bridge, handing on to Mono.Data.Sqlite.
// It takes the Jet connection strings and the SQL of the code as they stand.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Autodesk.AutoCAD.OleDb64
{
    /// <summary>
    /// The OLE DB types the code uses, with their OLE DB numbers.
    /// </summary>
    public enum OleDbType
    {
        Integer = 3,
        VarWChar = 202,
        LongVarWChar = 203,
        VarBinary = 204,
        LongVarBinary = 205
    }

    /// <summary>
    /// A connection to the database file named by the Data Source of the connection string.
    /// </summary>
    public class OleDbConnection : IDisposable
    {
        private SqliteConnection m_conn;
        private List<OleDbDataReader> m_readers = new List<OleDbDataReader>();

        /// <summary>
        /// Takes the Data Source path, quotes stripped and backslashes turned into '/'.
        /// </summary>
        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder jet = new DbConnectionStringBuilder();
            jet.ConnectionString = connectionString;
            SqliteConnectionStringBuilder sqlite = new SqliteConnectionStringBuilder();
            sqlite.DataSource = ((string)jet["Data Source"]).Trim('\'', '"').Replace('\\', '/');
            // Like Jet, opening a missing file fails rather than making a new one.
            sqlite.FailIfMissing = true;
            m_conn = new SqliteConnection(sqlite.ToString());
        }

        public ConnectionState State { get { return m_conn.State; } }

        internal SqliteConnection Connection { get { return m_conn; } }

        internal List<OleDbDataReader> Readers { get { return m_readers; } }

        public void Open() { m_conn.Open(); }

        /// <summary>
        /// Closes the readers left open too, so that they hold no lock on the file.
        /// </summary>
        public void Close()
        {
            foreach (OleDbDataReader dr in m_readers.ToArray())
                dr.Close();
            m_conn.Close();
        }

        public void Dispose()
        {
            Close();
            m_conn.Dispose();
        }

        public OleDbCommand CreateCommand() { return new OleDbCommand(null, this); }

        /// <summary>
        /// The user tables, one TABLE_NAME row each, whatever the schema and restrictions.
        /// </summary>
        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("TABLE_NAME", typeof(string));
            using (SqliteCommand cmd = new SqliteCommand(
                "SELECT name FROM sqlite_master WHERE type = @type AND name NOT LIKE @internal", m_conn))
            {
                cmd.Parameters.Add(new SqliteParameter("@type", "table"));
                cmd.Parameters.Add(new SqliteParameter("@internal", "sqlite_%"));
                using (SqliteDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                        dt.Rows.Add(dr.GetString(0));
                }
            }
            return dt;
        }
    }

    /// <summary>
    /// A command whose parameters bind by position, whether written '?' or '@Name'.
    /// </summary>
    public class OleDbCommand : IDisposable
    {
        // A quoted literal (kept), a table name of bare digits (quoted for SQLite), or a placeholder.
        private static Regex m_tokens = new Regex(
            @"'[^']*'|\b(FROM|INTO|TABLE)\s+(\d+)\b|\?|@\w+", RegexOptions.IgnoreCase);
        private OleDbConnection m_conn;
        private OleDbParameterCollection m_params = new OleDbParameterCollection();

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            CommandText = commandText;
            m_conn = connection;
        }

        public string CommandText { get; set; }

        public CommandType CommandType { get; set; }

        public OleDbParameterCollection Parameters { get { return m_params; } }

        public OleDbDataReader ExecuteReader() { return new OleDbDataReader(Build(), m_conn); }

        /// <summary>
        /// Returns the number of rows changed.
        /// </summary>
        public int ExecuteNonQuery()
        {
            using (SqliteCommand cmd = Build())
            {
                return cmd.ExecuteNonQuery();
            }
        }

        public void Dispose() { }

        // The n-th placeholder becomes @pn and takes the n-th parameter added.
        private SqliteCommand Build()
        {
            int n = 0;
            string sql = m_tokens.Replace(CommandText, m =>
                m.Value[0] == '\'' ? m.Value
                : m.Groups[2].Success ? m.Groups[1].Value + " [" + m.Groups[2].Value + "]"
                : "@p" + n++);
            SqliteCommand cmd = new SqliteCommand(sql, m_conn.Connection);
            for (int i = 0; i < m_params.Count; ++i)
                cmd.Parameters.Add(m_params[i].ToSqlite("@p" + i));
            return cmd;
        }
    }

    /// <summary>
    /// The parameters of a command, in the order they were added.
    /// </summary>
    public class OleDbParameterCollection
    {
        private List<OleDbParameter> m_list = new List<OleDbParameter>();

        public OleDbParameter Add(OleDbParameter parameter)
        {
            m_list.Add(parameter);
            return parameter;
        }

        public OleDbParameter Add(string name, OleDbType type) { return Add(new OleDbParameter(name, type)); }

        internal int Count { get { return m_list.Count; } }

        internal OleDbParameter this[int index] { get { return m_list[index]; } }
    }

    /// <summary>
    /// A parameter; its name is not used, as it binds by position.
    /// </summary>
    public class OleDbParameter
    {
        private OleDbType m_type;

        public OleDbParameter(string name, OleDbType type)
        {
            m_type = type;
        }

        public ParameterDirection Direction { get; set; }

        public object Value { get; set; }

        internal SqliteParameter ToSqlite(string name)
        {
            DbType type = m_type == OleDbType.Integer ? DbType.Int32
                : m_type == OleDbType.VarBinary || m_type == OleDbType.LongVarBinary ? DbType.Binary
                : DbType.String;
            SqliteParameter p = new SqliteParameter(name, type);
            p.Value = Value;
            return p;
        }
    }

    /// <summary>
    /// Rows of a query; INTEGER columns read as int, TEXT and VARCHAR as string, IMAGE as byte[].
    /// </summary>
    public class OleDbDataReader
    {
        private SqliteCommand m_cmd;
        private SqliteDataReader m_reader;
        private OleDbConnection m_conn;

        internal OleDbDataReader(SqliteCommand cmd, OleDbConnection conn)
        {
            m_cmd = cmd;
            m_reader = cmd.ExecuteReader();
            m_conn = conn;
            m_conn.Readers.Add(this);
        }

        public bool Read() { return m_reader.Read(); }

        public object this[string name]
        {
            get
            {
                object value = m_reader[name];
                return value is long ? Convert.ToInt32(value) : value;
            }
        }

        public void Close()
        {
            m_reader.Close();
            m_cmd.Dispose();
            m_conn.Readers.Remove(this);
        }
    }
}
