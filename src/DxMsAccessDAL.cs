/*
 * Stores one extraction-settings object as a binary blob in a Jet-backed Access file and reads it
 * back. GetDAL hands out one shared instance. LoadData opens the file, reads the row whose
 * Property is 'ExtractionSettings' and rebuilds the settings with
 * DxExtractionSettings.LoadFromStream. SaveData serializes with SaveToStream, creates the file and
 * the DxSettings table when the file is missing, then updates the existing row or inserts a new
 * one. Both methods take the file path as an object and close their connection and stream in
 * finally blocks.
 */
using Autodesk.AutoCAD.OleDb64;
using System;
using System.Data.Common;
using System.Data;
using System.IO;

namespace Autodesk.AutoCAD.DataExtraction
{
    public class DxMsAccessDAL : IDxDataAccessLayer
    {
        protected static DxMsAccessDAL m_singleton = null;
        /// <summary>
        /// The path fills the {0} slot, so a path of C:\a.mdb gives
        /// "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=C:\a.mdb;".
        /// </summary>
        protected static string m_connStringFmt =
            "Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0};";
        /// <summary>
        /// Protected, so instances come from GetDAL or from subclasses.
        /// </summary>
        protected DxMsAccessDAL() { }

        public static IDxDataAccessLayer GetDAL()
        {
            // The instance is created on the first call, and later calls return that same object.
            if (null == m_singleton)
            {
                m_singleton = new DxMsAccessDAL();
            }

            return m_singleton;
        }

        public IDxExtractionSettings LoadData(object o)
        {
            string filename = o as string;
            FileInfo fi = new FileInfo(filename);
            // A missing file fails here, before any connection is attempted.
            if (!fi.Exists)
                throw new FileNotFoundException(null, filename);

            string connString = String.Format(m_connStringFmt, filename);
            Stream reader = null;
            OleDbConnection conn = null;

            try
            {
                using (conn = new OleDbConnection(connString))
                {
                    conn.Open();

                    // read the settings from the "Value" column of "DxSettings".
                    string query = "SELECT * FROM [DxSettings] WHERE [Property]='ExtractionSettings'";
                    OleDbCommand cmd = new OleDbCommand(query, conn);
                    OleDbDataReader dr = cmd.ExecuteReader();
                    // Only the first matching row is used; in a table created by SaveData,
                    // Property is the primary key, so there is at most one.
                    if (dr.Read())
                    {
                        byte[] arr = (byte[])dr["Value"];
                        reader = new MemoryStream(arr);
                        // Returning inside the using block still runs the finally, which closes
                        // the memory stream after LoadFromStream has finished with it.
                        return DxExtractionSettings.LoadFromStream(reader, filename);
                    }
                }
            }
            catch (System.Data.OleDb.OleDbException e)
            {
                throw e;
            }
            finally
            {
                if (null != conn && System.Data.ConnectionState.Closed != conn.State)
                    conn.Close();
                if (null != reader)
                {
                    reader.Close();
                    reader = null;
                }
            }

            // Reached when no ExtractionSettings row exists, so callers get null rather than an
            // exception.
            return null;
        }

        public void SaveData(IDxExtractionSettings es, object o)
        {
            string filename = o as string;
            string connString = String.Format(m_connStringFmt, filename);
            OleDbConnection conn = new OleDbConnection(connString);
            Stream writer = null;

            FileInfo fi = new FileInfo(filename);
            // For a missing file, a database is first obtained from the seed resource, and then
            // the DxSettings table is created on it.
            if (!fi.Exists)
            {
                // seed file read from the embedded resource.
                if (AdoOutput.extractSeedFileFromResource(AdoOutput.OutputType.mdb, filename))
                {
                    // refresh the file info after extracting the seed file.
                    fi = new FileInfo(filename);
                    if (!fi.Exists)
                    {
                        throw new FileNotFoundException(null, filename);
                    }
                    else
                    {
                        // we need the db connection opened in case something wrong with the seed.
                        conn.Open();
                        // Making Property the primary key keeps one row per property name.
                        using (OleDbCommand cmd = new OleDbCommand(
                            "CREATE TABLE [DxSettings] ([Property] TEXT NOT NULL PRIMARY KEY, [Value] IMAGE);", conn))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                else
                {
                    // we need the db connection opened in case something wrong with the seed.
                    conn.Open();
                    // Seed extraction reported failure, yet the table is still created over the
                    // same connection.
                    using (OleDbCommand cmd = new OleDbCommand(
                        "CREATE TABLE [DxSettings] ([Property] TEXT NOT NULL PRIMARY KEY, [Value] IMAGE);", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            try
            {
                writer = new MemoryStream();
                // Passed by ref, so SaveToStream may swap in another stream; the bytes are copied
                // from whichever stream it leaves.
                DxExtractionSettings.SaveToStream(es, ref writer);

                byte[] bytes = new byte[writer.Length];
                // The stream is rewound before reading, because writing left its position at the
                // end.
                writer.Seek(0, SeekOrigin.Begin);
                writer.Read(bytes, 0, (int)writer.Length);

                if (null == conn)
                    conn = new OleDbConnection(connString);

                using (OleDbCommand cmd = new OleDbCommand(
                   "SELECT [Property] FROM [DxSettings] WHERE [Property]='ExtractionSettings'", conn))
                {
                    // The connection may already be open from the table-creation path.
                    if (conn.State != ConnectionState.Open)
                        conn.Open();
                    OleDbDataReader dr = cmd.ExecuteReader();
                    // This existence check picks UPDATE or INSERT, so repeated saves overwrite the
                    // one row instead of breaking the primary key.
                    if (dr.Read())
                    {
                        cmd.CommandText = "UPDATE [DxSettings] SET [Value] = ? WHERE [Property] = 'ExtractionSettings'";
                    }
                    else
                    {
                        cmd.CommandText = "INSERT INTO [DxSettings] ([Property], [Value]) VALUES ('ExtractionSettings', ?)";
                    }

                    cmd.CommandType = CommandType.Text;
                    // The reader is closed before the same command and connection are reused for
                    // the write.
                    dr.Close();

                    // OleDb binds parameters by position, so this one parameter fills the single ?
                    // in either statement.
                    OleDbParameter sp = new OleDbParameter("?", OleDbType.VarBinary);
                    sp.Direction = ParameterDirection.Input;
                    sp.Value = bytes;

                    cmd.Parameters.Add(sp);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (System.Data.OleDb.OleDbException e)
            {
                throw e;
            }
            finally
            {
                if (null != conn && System.Data.ConnectionState.Closed != conn.State)
                    conn.Close();
                if (null != writer)
                {
                    writer.Close();
                    writer = null;
                }
            }
        }
    }
}
