/*
 * Builds and runs OLE DB commands for objects whose columns are described by an XML schema loaded
 * into a DataSet. The schema table is chosen by the object's simple type name, and each schema row
 * maps a property (Name) to a column (DBName), its SQL type, its key flag and its parameter type.
 * CreateTable, Add and Delete walk the same rows in the same order, so column order in created
 * tables matches the INSERT placeholders. OpenConnection must run before any command method.
 */
using System;
using System.Data;
using System.Reflection;
using System.IO;
using Autodesk.AutoCAD.OleDb64;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// DataAccessOperator class is a generic class to handle database operation.
    /// </summary>
    public class DataAccessOperator
    {
        // Constructor.
        public DataAccessOperator(string strConn, Stream XmlStream)
        {
            // An empty connection string is rejected as well as a null one.
            if (strConn == null || strConn.Length == 0 || XmlStream == null)
            {
                throw new ArgumentNullException("Parameter should not be null");
            }
            m_strConnection = strConn;
            m_XmlStream = XmlStream;
            m_ds = new DataSet();
            // ReadXml turns repeated elements into a table named after the element; for example,
            // <CacheEngine> elements become the table "CacheEngine", which GetTableName later
            // selects.
            m_ds.ReadXml(m_XmlStream);
        }

        // Destructor.
        ~DataAccessOperator()
        {
            // Disconnect from database.
            CloseConnection();
        }

        /// <summary>
        /// Each call creates a new connection object and replaces the reference to any earlier one.
        /// </summary>
        public void OpenConnection()
        {
            m_dbConnection = new OleDbConnection(m_strConnection);

            m_dbConnection.Open();
        }

        public void CloseConnection()
        {
            // Calling it before OpenConnection or on a closed connection does nothing.
            if (m_dbConnection != null &&
                m_dbConnection.State != ConnectionState.Closed)
            {
                m_dbConnection.Close();
            }
        }

        public virtual void CreateTable(object obj, string strDbTableName)
        {
            if (obj == null || strDbTableName == null || strDbTableName.Length == 0)
            {
                throw new ArgumentNullException("Parameter should not be null");
            }
            string strObjectTableName;

            // Got schema table based on object type.
            strObjectTableName = GetTableName(obj);

            // Create table command string.
            string strCreateTable = "CREATE TABLE [" + strDbTableName + "] (";

            bool bIsFirstColumn = true;
            string strCommand = "";
            string strPrimaryKey="";

            // With the CacheEngine schema this yields CREATE TABLE [t] (DrawingName TEXT,XrefName
            // TEXT,DataSize INTEGER,FileTimeStamp VARCHAR(50),CacheData IMAGE,CONSTRAINT table_key
            // PRIMARY KEY(DrawingName,XrefName)).
            foreach (DataRow dr in m_ds.Tables[strObjectTableName].Rows)
            {
                strCommand = dr["DBName"] + " " + dr["Type"];
                if (bIsFirstColumn)
                {
                    bIsFirstColumn = false;
                    strCreateTable += strCommand;
                }
                else
                {
                    strCreateTable += "," + strCommand;
                }

                // Any TableKey other than "0" adds the column to one composite primary key, built
                // up as "(A" and then ",B".
                if (dr["TableKey"].ToString() != "0")
                {
                    if (strPrimaryKey.Length == 0)
                    {
                        strPrimaryKey = "(" + dr["DBName"];
                    }
                    else
                    {
                        strPrimaryKey += "," + dr["DBName"];
                    }
                }
            }

            if (strPrimaryKey.Length > 0)
            {
                // The closing parenthesis ends the key list; the one appended after it ends the
                // column list.
                strCreateTable += ",CONSTRAINT table_key PRIMARY KEY" + strPrimaryKey + ")";
            }

            strCreateTable += ")";

            OleDbCommand cmd = m_dbConnection.CreateCommand();
            cmd.CommandText = strCreateTable;

            cmd.ExecuteNonQuery();
        }

        public virtual void Add(object obj, string strDbTableName)
        {
            if (obj == null || strDbTableName == null || strDbTableName.Length == 0)
            {
                throw new ArgumentNullException("Parameter should not be null");
            }

            string strObjectTableName;

            // Got schema table based on object type.
            strObjectTableName = GetTableName(obj);

            string strInsertCommand = "INSERT INTO "+strDbTableName +" VALUES(";
            OleDbCommand cmd = m_dbConnection.CreateCommand();

            String strSqlColumn;
            bool bIsFirstColumn = true;
            
            // The placeholders follow schema row order; OLE DB binds parameters by position, so
            // the second loop must add them in this same order.
            foreach (DataRow dr in m_ds.Tables[strObjectTableName].Rows)
            {
                strSqlColumn = "@" + dr["DBName"];
                if (bIsFirstColumn)
                {
                    bIsFirstColumn = false;
                    strInsertCommand += strSqlColumn;
                }
                else
                {
                    strInsertCommand += "," + strSqlColumn;
                }
            }

            strInsertCommand += ")";
           
            foreach (DataRow dr in m_ds.Tables[strObjectTableName].Rows)
            {
                string strSqlParameter = "@" + dr["DBName"];
                Object val = GetProperty(obj, dr["Name"] as String);
                // The DotNetType value is cast directly to OleDbType for the parameter.
                int nType = Convert.ToInt32(dr["DotNetType"].ToString());

                cmd.Parameters.Add(strSqlParameter, (OleDbType)nType).Value = val;
            }

            cmd.CommandText = strInsertCommand;
            cmd.ExecuteNonQuery();
        }

        // perform delete operation, return the number of rows deleted
        public virtual int Delete(object obj, string strDbTableName)
        {
            if (obj == null || strDbTableName == null || strDbTableName.Length == 0)
            {
                throw new ArgumentNullException("Parameter should not be null");
            }

            string strObjectTableName;

            // Got schema table based on object type.
            strObjectTableName = GetTableName(obj);

            string strCommand = "DELETE FROM " + strDbTableName + " WHERE ";

            OleDbCommand cmd = m_dbConnection.CreateCommand();

            bool bIsFirstColumn = true;

            foreach (DataRow dr in m_ds.Tables[strObjectTableName].Rows)
            {
                // add primary key as filter
                if (dr["TableKey"].ToString() != "0")
                {
                    // Only key columns whose property value is not null become filters; a
                    // CacheEngine with only DrawingName set gives DELETE FROM t WHERE
                    // DrawingName=@DrawingName.
                    object objCheck = GetProperty(obj, dr["Name"] as String);
                    if (objCheck != null)
                    {
                        string strSqlParameter = "@" + dr["DBName"];
                        if (bIsFirstColumn)
                        {
                            bIsFirstColumn = false;
                            strCommand += dr["DBName"] + "=" + strSqlParameter;
                        }
                        else
                        {
                            strCommand += " AND " + dr["DBName"] + "=" + strSqlParameter;
                        }
                        Object val = GetProperty(obj, dr["Name"] as String);
                        int nType = Convert.ToInt32(dr["DotNetType"].ToString());
                        cmd.Parameters.Add(strSqlParameter, (OleDbType)nType).Value = val;
                    }
                }
            }

            // When no key value was set, the method throws instead of running a DELETE without a
            // condition.
            if (bIsFirstColumn)
            {
                throw new Exception("No condition for delete operation");
            }

            cmd.CommandText = strCommand;

            // Returns the number of rows the provider reports as affected.
            return cmd.ExecuteNonQuery();
        }

        public bool IsTableExist(string strDbTableName)
        {
            if (strDbTableName == null || strDbTableName.Length == 0)
            {
                throw new ArgumentNullException("Parameter should not be null");
            }
            bool bRet = false;

            // The fourth restriction, the table type "TABLE", limits the list to user tables; the
            // name comparison below is an exact, case-sensitive match.
            DataTable dTable = m_dbConnection.GetOleDbSchemaTable(System.Data.OleDb.OleDbSchemaGuid.Tables,
                new object[] { null, null, null, "TABLE" });

            foreach (DataRow dr in dTable.Rows)
            {
                if (strDbTableName == dr["TABLE_NAME"].ToString())
                {
                    bRet = true;
                    break;
                }
            }

            return bRet;
        }

        protected string GetTableName(object obj)
        {
            // Keeps the text after the last dot of the full type name, e.g. A.B.CacheEngine gives
            // CacheEngine.
            string namespacedClass = obj.GetType().ToString();
            int nLast = namespacedClass.LastIndexOf('.');
            return namespacedClass.Substring(nLast + 1);
        }

        protected object GetProperty(object obj, string strName)
        {
            // A name with no public property makes pi null, and the call then throws.
            PropertyInfo pi = obj.GetType().GetProperty(strName);
            return pi.GetGetMethod().Invoke(obj, null);
        }

        protected object SetProperty(object obj, string strName, Object objVal)
        {
            PropertyInfo pi = obj.GetType().GetProperty(strName);
            // The setter's Invoke result is null, so callers get nothing useful back.
            return pi.GetSetMethod().Invoke(obj, new object[] { objVal });
        }

        protected string m_strConnection;
        protected Stream m_XmlStream;

        /// <summary>
        /// Null until OpenConnection runs; every command method depends on it.
        /// </summary>
        protected OleDbConnection m_dbConnection;
        protected DataSet m_ds;
    }
}
