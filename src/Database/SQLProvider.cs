/*
 * Runs stored procedures on a SQL Server database that each call picks by its connection string,
 * through one shared instance. Each public method builds its parameter list, passes it to one of
 * two private runners and turns the outcome into a plain return value. Any exception is caught and
 * logged as critical instead of thrown, so callers see only defaults such as 0, false or empty
 * names. The runners open a new connection for every call and close it before returning.
 */
using Migrador.Common;
using Migrador.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;

namespace Migrador.Database {

    public class SQLProvider {

        /// <summary>
        /// volatile lets the unlocked null check in Instance see a fully built object that another
        /// thread wrote.
        /// </summary>
        private static volatile SQLProvider instance = null;
        private static object syncInst = new object();

        public static SQLProvider Instance {
            get {
                if (instance == null) {
                    lock (syncInst) {
                        if (instance == null)
                            instance = new SQLProvider();
                    }
                }
                return instance;
            }
        }

        public DbNames getDBNames(string guidCompany, string connString) {
            DbNames dbnames = new DbNames();
            DataTable result = new DataTable();

            try {
                List<IDataParameter> parameters = new List<IDataParameter>();
                parameters.Add(new SqlParameter("@pGuid", guidCompany));

                result = executeStoredProcWithResult("spGetDD", parameters, connString);

                // Each name falls back to an empty string when its column is absent. An empty
                // result set makes Rows[0] throw, and the catch logs it and returns dbnames with
                // only the fields set before the failure.
                dbnames.documentContent = result.Columns.Contains("DB_DocumentsContent") ? result.Rows[0]["DB_DocumentsContent"].ToString() : string.Empty;
                dbnames.otherContent = result.Columns.Contains("DB_OthersContent") ? result.Rows[0]["DB_OthersContent"].ToString() : string.Empty;
                dbnames.documentMetadata = result.Columns.Contains("DB_DocumentsMetadata") ? result.Rows[0]["DB_DocumentsMetadata"].ToString() : string.Empty;
                dbnames.otherMetadata = result.Columns.Contains("DB_OthersMetadata") ? result.Rows[0]["DB_OthersMetadata"].ToString() : string.Empty;
            } catch (Exception ex) {
                LoggerMessage<SQLProvider>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
            } finally {
                // If the procedure call throws, result is still the empty table created above, so
                // Dispose never runs on null.
                result.Dispose();
            }

            return dbnames;
        }

        public int insertMetadata(string content, string pathFile, string connString) {
            int result = 0;
            DataTable tableResult = new DataTable();
            try {
                List<IDataParameter> parameters = new List<IDataParameter>();
                parameters.Add(new SqlParameter("@pXmlFile", content));
                parameters.Add(new SqlParameter("@pDeleteDocument", SqlDbType.BigInt));
                parameters.Add(new SqlParameter("@pSobreEscribe", SqlDbType.BigInt));
                parameters.Add(new SqlParameter("@fileName", pathFile));

                tableResult = executeStoredProcWithResult("spInsUpdDocument", parameters, connString);

                // A DBNull in Result becomes an empty string, so Convert.ToInt32 throws
                // FormatException and the catch leaves result at 0, the same value a missing
                // column gives.
                result = tableResult.Columns.Contains("Result") ? Convert.ToInt32(tableResult.Rows[0]["Result"].ToString()) : 0;
            } catch (Exception ex) {
                LoggerMessage<SQLProvider>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
            } finally {
                tableResult.Dispose();
            }

            return result;
        }

        public void insertMigragorLog(string guidDocument, string pathFile, string connString) {
            try {
                List<IDataParameter> parameters = new List<IDataParameter>();
                parameters.Add(new SqlParameter("@GuidDocument", guidDocument));
                // The error text and origin are fixed, so every row written here records the same
                // XML structure error for the given file.
                parameters.Add(new SqlParameter("@ErrorMessage", "El XML contiene un error de estructura"));
                parameters.Add(new SqlParameter("@Origen", "DocumentExtractor"));
                parameters.Add(new SqlParameter("@FileName", pathFile));

                executeStoredProc("spInsMigradorLog", parameters, connString);
            } catch (Exception ex) {
                LoggerMessage<SQLProvider>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
        }

        public bool deleteCompany(string guidCompany, string connStr) {
            try {
                List<IDataParameter> parameters = new List<IDataParameter>();
                parameters.Add(new SqlParameter("@GuidCompany", guidCompany));

                executeStoredProc("spDelDD", parameters, connStr);
                // True means only that the procedure ran without an exception. The number of rows
                // removed is not checked.
                return true;
            } catch (Exception ex) {
                LoggerMessage<SQLProvider>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
            return false;
        }

        private DataTable executeStoredProcWithResult(string storedProcName, List<IDataParameter> parameters, string connString) {
            DataTable dt = new DataTable();

            using (SqlConnection connectionTemp = new SqlConnection(connString)) {
                connectionTemp.Open();

                IDataReader reader;

                SqlCommand command = connectionTemp.CreateCommand();
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = storedProcName;
                command.Parameters.AddRange(parameters.ToArray());
                // A timeout of 0 lets the procedure run with no time limit.
                command.CommandTimeout = 0;

                reader = command.ExecuteReader();

                // Load copies the whole result set into dt while the connection is still open, so
                // the table can still be used after the using block closes the connection.
                dt.Load(reader);
                reader.Dispose();

                // Clearing detaches the SqlParameter objects, because ADO.NET allows each one in
                // only a single parameter collection at a time.
                command.Parameters.Clear();
                command.Dispose();
                connectionTemp.Close();
            }

            return dt;
        }

        /// <summary>
        /// Neither runner catches exceptions, so connection and execution errors reach the catch in
        /// the calling public method.
        /// </summary>
        private int executeStoredProc(string storedProcName, List<IDataParameter> parameters, string connString) {
            int result = 0;

            using (SqlConnection connectionTemp = new SqlConnection(connString)) {
                connectionTemp.Open();

                SqlCommand command = connectionTemp.CreateCommand();
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = storedProcName;
                command.Parameters.AddRange(parameters.ToArray());
                command.CommandTimeout = 0;

                // The server reports the number of rows affected, or -1 when the procedure turns
                // off row counts.
                result = command.ExecuteNonQuery();

                command.Parameters.Clear();
                command.Dispose();
            }

            return result;
        }
    }
}
