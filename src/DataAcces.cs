/*
 * Wraps one SQL Server connection and a pending list of stored-procedure parameters behind methods
 * that run text queries or stored procedures. Each execution method first calls ConnectDB, which
 * reuses the connection only when it is open and otherwise opens a new one from ConnectionString.
 * Parameters are queued with AddProcedureParameter, attached by the next ExecNonQuery,
 * GetRecordset, ExecProc or ExecProcWithResult call, and then cleared. Failures are stored in
 * CodeError and DescriptionError and thrown again as a new Exception carrying the original's full
 * text. ExecQuery and QueryLog close the connection when they finish; the other methods leave it
 * open for the next call, DisonnectDB or Dispose.
 */
using System;
using ContentManager;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace Migrador
{
    /// <summary>
    /// All execution methods share one connection field and one parameter list, so a parameter
    /// added before a call is consumed by whichever parameter-aware method runs next on the same
    /// instance.
    /// </summary>
    class DataAcces : IDisposable
    {        
        // imput parameter
        private SqlConnection objConnection;
        private string connectionstring;
        // output parameters
        private Int32 codeerror;
        private string descriptionerror;
        private string querytext;
        // parameters for sp
        private List<SqlParameter> procparameter;

        /// <summary>
        /// With the default empty argument the connection string stays null, so ConnectionString
        /// must be set through the property before the first database call.
        /// </summary>
        public DataAcces(string ConnectionString = "")
        {
            if (ConnectionString != "")
            {
                this.ConnectionString = ConnectionString;
            }
            this.codeerror = 0;
            this.descriptionerror = "";
            this.querytext = "";
            objConnection = null;
        }
        /// <summary>
        /// Database connection string
        /// </summary>
        public string ConnectionString
        {
            get { return connectionstring; }
            set { connectionstring = value; }
        }

        /// <summary>
        /// HResult of the last error raised
        /// </summary>
        public Int32 CodeError
        {
            get { return this.codeerror; }
        }
        /// <summary>
        /// Return a error description
        /// </summary>
        public string DescriptionError
        {
            get { return this.descriptionerror; }
        }
        public ConnectionState StateDB
        {
            get
            {
                // Broken stands for "no connection object", which is the case before the first
                // ConnectDB and after DisonnectDB has released an open connection.
                if (this.objConnection != null)
                    return this.objConnection.State;
                else
                    return ConnectionState.Broken;
            }
        }
        /// <summary>
        /// Query string
        /// </summary>
        public string QueryText
        {
            get { return this.querytext; }
            set { this.querytext = value; }
        }
        /// <summary>
        /// Set Error description and rethrow it
        /// </summary>
        /// <param name="ex">Reescribe el mensaje de error recibido</param>
        private void SetErrorDB(Exception ex)
        {
            // ToString captures the exception type, message and stack trace. The new Exception
            // does not carry the original as InnerException, so callers see its type only inside
            // this text. Every catch block in the class ends here, so a failure always reaches the
            // caller as an exception.
            this.descriptionerror = ex.ToString();
            this.codeerror = ex.HResult;
            throw new Exception(this.DescriptionError);
        }
        /// <summary>
        /// Make a connection to Database, use the ConnectionString property
        /// </summary>
        public bool ConnectDB()
        {
            try
            {
                // Only an Open connection is reused; a connection in any other state is replaced
                // by a new object in the lines below.
                if (objConnection != null && this.objConnection.State == System.Data.ConnectionState.Open)
                {
                    return true;
                }

                this.objConnection = new SqlConnection();
                this.objConnection.ConnectionString = this.ConnectionString;
                this.objConnection.Open();
                return true;
            }
            catch (Exception ex)
            {
                SetErrorDB(ex);
                return false;
            }
        }

        /// <summary>
        /// Release connection to Database
        /// </summary>
        public bool DisonnectDB()
        {
            try
            {
                // Only an Open connection is closed and released. In any other state the field is
                // left as it is and the method still reports true.
                if (objConnection != null && this.objConnection.State == System.Data.ConnectionState.Open)
                {
                    objConnection.Close();
                    objConnection.Dispose();
                    objConnection = null;
                    return true;
                }
                else
                    return true;

            }
            catch (Exception ex)
            {
                SetErrorDB(ex);
                return false;
            }
        }
        /// <summary>
        /// Execute a query
        /// </summary>
        /// <returns> a integer value </returns>
        public int ExecQuery(string sqltext = "")
        {
            // Stays 0 when the query returns no rows, because the loop below never assigns it.
            int id = 0;
            try
            {
                ConnectDB();

                // The command text is set below from sqltext and replaces the QueryText passed to
                // this constructor, so the argument decides what runs.
                using (SqlCommand cmd = new SqlCommand(QueryText, this.objConnection))
                {
                    cmd.CommandType = CommandType.Text;
                    // A timeout of 0 lets the command wait with no time limit, which long-running
                    // queries rely on.
                    cmd.CommandTimeout = 0;
                    cmd.CommandText = sqltext;
                    using SqlDataReader dr = cmd.ExecuteReader();
                    
                    while (dr.Read())
                    {
                        // Each row overwrites id, so only the first column of the last row is
                        // returned, and 0 if there are no rows. The value is parsed from its text
                        // form, so a NULL or non-integer value throws; the reader is still closed.
                        id = Int32.Parse(dr[0].ToString());
                    }
                    dr.Close();
                    cmd.Dispose();
                    // This query attaches no parameters, but it still empties the shared list, so
                    // parameters queued before calling ExecQuery are discarded.
                    CleanProcedureParameterList();
                    // Reached only on success. If the query throws, the connection is left open
                    // and the next ConnectDB reuses it.
                    DisonnectDB();
                    return id;
                }                 
            }
            catch (Exception e)
            {
                SetErrorDB(e);
                return -1;
            }
        }
        /// <summary>
        /// Execute a query
        /// </summary>
        /// <returns> the first column of every row as text </returns>
        public List<string> QueryLog(string sqltext = "")
        {
            try
            {
                // Collects the first column of each row in result order, for example rows 'done'
                // and NULL give "done" and "", since DBNull converts to an empty string.
                List<string> lstStatus = new List<string>();
                ConnectDB();

                using (SqlCommand cmd = new SqlCommand(QueryText, this.objConnection))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = 0;
                    cmd.CommandText = sqltext;
                    // This reader is not wrapped in a using block and is closed explicitly below,
                    // before the connection is released.
                    SqlDataReader dr = cmd.ExecuteReader();

                    while (dr.Read())
                    {
                        lstStatus.Add(dr[0].ToString());
                    }
                    // As in ExecQuery, no parameters are attached here, yet any queued ones are
                    // cleared.
                    CleanProcedureParameterList();
                    dr.Close();
                    DisonnectDB();
                    return lstStatus;
                }
            }
            catch (Exception e)
            {
                SetErrorDB(e);
                return null;
            }
        }
        /// <summary>
        /// Execute a query without return a result
        /// </summary>
        public void ExecNonQuery(string sqltext = "")
        {
            try
            {
                ConnectDB();
                using (SqlCommand cmd = new SqlCommand(QueryText, this.objConnection))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = 0;
                    cmd.CommandText = sqltext;
                    // Every queued parameter is attached to this command in the order it was
                    // added.
                    if (procparameter != null && procparameter.Count >= 1)
                    {
                        foreach (SqlParameter p in procparameter)
                        {
                            cmd.Parameters.Add(p);
                        }
                    }
                    cmd.ExecuteNonQuery();
                    // The connection stays open after a non-query, so a series of such calls
                    // shares one connection until DisonnectDB or Dispose.
                    CleanProcedureParameterList();
                }
            }
            catch (Exception e)
            {
                // The list is cleared before the error is rethrown, so a failed call does not
                // leave its parameters for the next command.
                CleanProcedureParameterList();
                SetErrorDB(e);
            }
        }
        /// <summary>
        /// This metod return a sqldatareader
        /// </summary>
        public SqlDataReader GetRecordset(string sqltext = "")
        {
            try
            {
                ConnectDB();
                using (SqlCommand cmd = new SqlCommand(QueryText, this.objConnection))
                {
                    // Runs as a stored procedure, so sqltext must be a procedure name and not a
                    // SELECT statement.
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.CommandText = sqltext;
                    if (procparameter != null && procparameter.Count >= 1)
                    {
                        foreach (SqlParameter p in procparameter)
                        {
                            cmd.Parameters.Add(p);
                        }
                    }
                    // The reader needs the open connection. The caller must read and close it, and
                    // the connection stays open after this method returns.
                    SqlDataReader dr = cmd.ExecuteReader();
                    // Only the shared list is emptied; the parameters stay attached to this
                    // command.
                    CleanProcedureParameterList();
                    return dr;
                }
            }
            catch (Exception e)
            {
                CleanProcedureParameterList();
                SetErrorDB(e);
                return null;
            }
        }
        /// <summary>
        /// Ejecutar comandos de texto
        /// </summary>
        public SqlDataReader GetRecordsetBySelect(string sqltext = "")
        {
            try
            {
                ConnectDB();
                // Runs sqltext as plain text. It attaches no queued parameters and leaves the
                // parameter list untouched.
                using (SqlCommand cmd = new SqlCommand(QueryText, this.objConnection))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = 0;
                    cmd.CommandText = sqltext;
                    // The reader is returned with the connection still open. Disposing the command
                    // when the using block ends does not close the reader.
                    return cmd.ExecuteReader();
                }
            }
            catch (Exception e)
            {
                SetErrorDB(e);
                return null;
            }
        }
        /// <summary>
        /// Ejecutar un procedimiento
        /// </summary>
        public bool ExecProc(string sqltext = "")
        {
            try
            {
                ConnectDB();

                using (SqlCommand cmd = new SqlCommand(QueryText, this.objConnection))
                {
                    // Same flow as ExecNonQuery, but sqltext is treated as a stored procedure
                    // name, and true is returned once the procedure has run.
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.CommandText = sqltext;
                    if (procparameter != null && procparameter.Count >= 1)
                    {
                        foreach (SqlParameter p in procparameter)
                        {
                            cmd.Parameters.Add(p);
                        }
                    }
                    cmd.ExecuteNonQuery();
                    CleanProcedureParameterList();
                    return true;
                }    
            }
            catch (Exception e)
            {
                CleanProcedureParameterList();
                SetErrorDB(e);
                return false;
            }
        }
        /// <summary>
        /// Ejecuta un procedimiento y retorna un DataTable como resultado
        /// </summary>
        public DataTable ExecProcWithResult(string sqltext)
        {
            DataTable dt = new DataTable();
            try
            {
                ConnectDB();
                // The procedure name goes straight into the constructor here, and QueryText is not
                // used.
                using (SqlCommand cmd = new SqlCommand(sqltext, this.objConnection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    if (procparameter != null && procparameter.Count >= 1)
                    {
                        foreach (SqlParameter p in procparameter)
                        {
                            cmd.Parameters.Add(p);
                        }
                    }
                    IDataReader resultReader = cmd.ExecuteReader();
                    // Load reads every row of the result and builds the table's columns from the
                    // reader's schema, so the reader is exhausted before it is disposed.
                    dt.Load(resultReader);
                    resultReader.Dispose();
                    // Detaches the parameter objects from this command. A SqlParameter can belong
                    // to only one parameter collection at a time, so this makes them free to be
                    // added elsewhere.
                    cmd.Parameters.Clear();
                    CleanProcedureParameterList();
                    return dt;
                }
            }
            catch (Exception e)
            {
                CleanProcedureParameterList();
                SetErrorDB(e);
            }
            return dt;
        }
        /// <summary>
        /// Limpiar la lista de parámetros
        /// </summary>
        private void CleanProcedureParameterList()
        {
            try
            {
                // The list object is kept and only emptied, so later AddProcedureParameter calls
                // reuse it.
                if (procparameter != null && procparameter.Count >= 1)
                {
                    procparameter.Clear();
                }
            }
            catch (Exception e)
            {
                SetErrorDB(e);
            }
        }
        /// <summary>
        /// Agregamos un parámetro al procedimiento
        /// </summary>
        public void AddProcedureParameter(string ParameterName, Int32 ParameterValue)
        {
            try
            {
                // The parameter's SQL type is inferred from the CLR value: Int32 maps to Int, and
                // in the other overloads Guid maps to UniqueIdentifier, double to Float, DateTime
                // to DateTime, bool to Bit and string to NVarChar. The name must match the
                // procedure's parameter, for example "@Id".
                SqlParameter p = new SqlParameter(ParameterName, (object)ParameterValue);
                // The list is created on the first parameter added and is reused afterwards,
                // because clearing it only empties it.
                if (procparameter == null)
                {
                    procparameter = new List<SqlParameter>();
                }
                // The list accepts the same name more than once; each entry is attached to the
                // next command as a separate parameter.
                procparameter.Add(p);
                p = null;
            }
            catch (Exception e)
            {
                SetErrorDB(e);
            }
        }
        /// <summary>
        /// Agregamos un parámetro al procedimiento
        /// </summary>
        public void AddProcedureParameter(string ParameterName, Guid ParameterValue)
        {
            try
            {
                SqlParameter p = new SqlParameter(ParameterName, ParameterValue);
                if (procparameter == null)
                {
                    procparameter = new List<SqlParameter>();
                }
                procparameter.Add(p);
                p = null;
            }
            catch (Exception e)
            {
                SetErrorDB(e);
            }
        }
        /// <summary>
        /// Agregamos un parámetro al procedimiento
        /// </summary>
        public void AddProcedureParameter(string ParameterName, double ParameterValue)
        {
            try
            {
                SqlParameter p = new SqlParameter(ParameterName, ParameterValue);
                if (procparameter == null)
                {
                    procparameter = new List<SqlParameter>();
                }
                procparameter.Add(p);
                p = null;
            }
            catch (Exception e)
            {
                SetErrorDB(e);
            }
        }
        /// <summary>
        /// Agregamos un parámetro al procedimiento
        /// </summary>
        public void AddProcedureParameter(string ParameterName, DateTime ParameterValue)
        {
            try
            {
                SqlParameter p = new SqlParameter(ParameterName, ParameterValue);
                if (procparameter == null)
                {
                    procparameter = new List<SqlParameter>();
                }
                procparameter.Add(p);
                p = null;
            }
            catch (Exception e)
            {
                SetErrorDB(e);
            }
        }
        /// <summary>
        /// Agregamos un parámetro al procedimiento
        /// </summary>
        public void AddProcedureParameter(string ParameterName, bool ParameterValue)
        {
            try
            {
                SqlParameter p = new SqlParameter(ParameterName, ParameterValue);
                if (procparameter == null)
                {
                    procparameter = new List<SqlParameter>();
                }
                procparameter.Add(p);
                p = null;
            }
            catch (Exception e)
            {
                SetErrorDB(e);
            }
        }
        /// <summary>
        /// Agregamos un parámetro al procedimiento
        /// </summary>
        public void AddProcedureParameter(string ParameterName, string ParameterValue)
        {
            try
            {
                SqlParameter p = new SqlParameter(ParameterName, ParameterValue);
                if (procparameter == null)
                {
                    procparameter = new List<SqlParameter>();
                }
                procparameter.Add(p);
                p = null;
            }
            catch (Exception e)
            {
                SetErrorDB(e);
            }
        }       
        /// <summary>
        /// Suppressing finalization follows the standard dispose pattern, since this class declares
        /// no finalizer of its own.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Runs cleanup only when called from Dispose(); a call with false returns at once without
        /// touching the connection.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            if (disposing)
            {
                // Closes and releases the connection only when it is Open; clearing the field
                // afterwards makes StateDB report Broken.
                DisonnectDB();
                // Disonnect managed resources
                objConnection = null;
            }
            disposing = true;
        }
    }
}
