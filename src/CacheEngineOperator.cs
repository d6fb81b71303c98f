/*
 * Reads every cached row for one drawing from a cache table and turns each row into a CacheEngine,
 * copying reader columns into properties through the schema rows that the base class loaded.
 */
using System;
using System.IO;
using System.Data;
using System.Collections;
using Autodesk.AutoCAD.OleDb64;

namespace Autodesk.AutoCAD.DataExtraction
{
    public class CacheEngineOperator : DataAccessOperator
    {
        public CacheEngineOperator(string strConn, Stream XmlStream) : base(strConn, XmlStream)
        {
        }

        public ArrayList GetAllByDrawingName(string strName, string strDbTableName)
        {
            if (strName == null || strName.Length == 0
                || strDbTableName == null || strDbTableName.Length == 0)
            {
                throw new ArgumentNullException("Argument should not be null");
            }
            ArrayList aryRet = new ArrayList();

            // The table name is formatted into the SQL text, while the drawing name is passed as a
            // parameter, so only rows whose DrawingName equals strName come back.
            string strSelectCommand = string.Format(m_strSelectCommandFmt, strDbTableName);
            OleDbCommand cmd = m_dbConnection.CreateCommand();
            cmd.CommandText = strSelectCommand;
            cmd.Parameters.Add("@DrawingName", OleDbType.VarWChar).Value = strName;

            OleDbDataReader drReader = cmd.ExecuteReader();

            while (drReader.Read())
            {
                CacheEngine ce = new CacheEngine();

                // Each schema row pairs a property (Name) with a reader column (DBName), so every
                // column named in the schema must exist in the result set.
                foreach (DataRow dr in m_ds.Tables[m_strTableName].Rows)
                {
                    SetProperty(ce, dr["Name"] as String, drReader[dr["DBName"] as String]);
                }
                aryRet.Add(ce);
            }

            drReader.Close();
            return aryRet;
        }

        protected static string m_strSelectCommandFmt = @"SELECT * FROM {0} WHERE DrawingName = @DrawingName";

        protected static string m_strTableName = "CacheEngine";
    }
}
