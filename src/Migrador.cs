/*
 * Migrates one company's on-disk index folder into SQL Server databases and reports progress and
 * results through stored procedures and a shared status dictionary. The constructor with input
 * data reads the server credentials from app settings, checks the index folder and loads the
 * ism.bak descriptor into fields: company id, RFC, dates, owner entries and the four database
 * names. Every later procedure call reads those fields. Migrate stores a cancellation source under
 * the process id and runs StartMigration on a background task. That run checks the connection,
 * rebuilds directory rows and schemas, parses every XML file under docs in parallel, links
 * documents and rewrites certificate values, then publishes a status and releases the company's
 * migrate lock. Most helpers share the db field: each points it at a catalog through ChangeDB,
 * runs one procedure and disconnects and disposes it, so they run one after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Configuration;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;

//Clase que se encargará de hacer la migración de las BD de SQL Server
namespace Migrador
{
    public class  Migrador
    {
        #region Atributos
        /// <summary>
        /// Company index folder, the instance path combined with the caller's company guid;
        /// StartMigration passes it to StartDocumentExtractor as the root that holds docs.
        /// </summary>
        private string luceneIndexPath = "";
        /// <summary>
        /// Master-catalog connection string, built at the start of StartMigration and used only for
        /// the connection check.
        /// </summary>
        private string ConnectionString = "";
        /// <summary>
        /// Text of the most recent failure. Validation helpers set it before returning false, and
        /// callers append it to the published status or throw it, so a failure that does not set it
        /// publishes whatever text was already here.
        /// </summary>
        private string MigratorErrorDescription = "";
        /// <summary>
        /// Full path of ism.bak inside the index folder. Validation_LuceneIndex sets it and
        /// validateISMBak reads it, so the folder check must run first.
        /// </summary>
        private string ISMbak = "";
        /// <summary>
        /// The database field always holds the catalog name given to the latest ChangeDB call, and
        /// ScriptApplier is built with that current value.
        /// </summary>
        private string server = "";
        private string database = "";
        private string user = "";
        private string password = "";
        /// <summary>
        /// Reader shared by getDbNames and getCertificates. Their finally blocks close it, and
        /// ValidateCompanyStorages and StartMigration close it again afterwards.
        /// </summary>
        private System.Data.SqlClient.SqlDataReader Recordset;

        /// <summary>
        /// Company id passed to most procedures. validateISMBak fills it from the descriptor, then
        /// replaces it with the caller's guid for a restore or a backup source.
        /// </summary>
        private String GuidCompany = "";
        private String Version = "";
        private String NombreEmpresa = "";
        private String DB_DocumentsMetadata = "";
        private String DB_DocumentsContent = "";        
        private String DB_OthersMetadata = "";
        private String DB_OthersContent = "";
        /// <summary>
        /// Raw descriptor text. insertCompany parses only its first ten characters as a date.
        /// </summary>
        private String Syncronized = "";
        private String Accesibility = "";
        private String TimeStamp = "";
        private String Alias = "";
        private String RFC = "";
        private String CompanyPath = "";
        /// <summary>
        /// Caller's company guid string, the key for the status dictionary and the migrate lock.
        /// GuidCompany is the key for database work.
        /// </summary>
        private string guidCompany = string.Empty;
        /// <summary>
        /// Trace text written when the descriptor's guid does not match the folder name.
        /// </summary>
        private string msg = string.Empty;
        
        /// <summary>
        /// Guid parsed from the index folder's name by Validation_LuceneIndex. validateISMBak
        /// compares its string form with the descriptor guid.
        /// </summary>
        public Guid Company;
        /// <summary>
        /// RFC read from the descriptor's member tags. It is empty when no member has the key RFC.
        /// </summary>
        public string RFCIndex
        {
            get { return RFC; }
        }
        /// <summary>
        /// Set by Migrate from the process id string. Its ToString form, lowercase with hyphens, is
        /// the key under which the cancellation entry is stored and looked up during the run.
        /// </summary>
        private Guid IDProcess;
        /// <summary>
        /// One data-access object shared by nearly every helper. Each helper assigns a fresh
        /// ConnectionString before use and disconnects and disposes it in finally.
        /// </summary>
        private DataAcces db;
        #endregion

        #region Constructores
        /// <summary>
        /// Loads only the decoded credentials and the master catalog. It checks nothing and reads
        /// no index or descriptor, which is enough for installCommonDB.
        /// </summary>
        public Migrador()
        {
            server = DSLCommon.Util.DecodeValue(ConfigurationManager.AppSettings["DBServerName"]);
            user = DSLCommon.Util.DecodeValue(ConfigurationManager.AppSettings["DBUserName"]);
            password = DSLCommon.Util.DecodeValue(ConfigurationManager.AppSettings["DBPassword"]);
            database = "master";
        }
        /// <summary>
        /// Sets up a migration for one company index. Any check that fails publishes the prefixed
        /// error status, releases the migrate lock for the company, logs the error and throws. By
        /// the time the constructor throws, the caller's process has already been marked as failed.
        /// </summary>
        public Migrador(DSLCommon.Parameters.InputDataMigrate dataMigrate, string pathInstance,string processID, bool isRestore = false)
        {
            server = DSLCommon.Util.DecodeValue(ConfigurationManager.AppSettings["DBServerName"]);
            user = DSLCommon.Util.DecodeValue(ConfigurationManager.AppSettings["DBUserName"]);
            password = DSLCommon.Util.DecodeValue(ConfigurationManager.AppSettings["DBPassword"]);
            database = "master";
            // Kept so that removeIndexFolder can find the sibling folder named after the company
            // with a _SQL suffix.
            pathIndex = pathInstance;
            luceneIndexPath = Path.Combine(pathInstance, dataMigrate.guidempresa);
            // Fixed prefix of the published status. Failure paths append the error description
            // after it, and success and cancel paths publish it unchanged.
            String TypeProcess = "0|0|0|||";
            // The database field was just set to master, so this check is really about the three
            // app settings. An empty one throws before any status is published or lock released.
            if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(database) || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
            {
                throw new Exception("Incorrect parameters");
            }
            guidCompany = dataMigrate.guidempresa;
            // Validation_LuceneIndex must run first because it sets ISMbak and Company, which
            // validateISMBak reads. With the short-circuit ||, the descriptor is not read at all
            // when the folder check fails.
            if (!Validation_LuceneIndex(luceneIndexPath) || !validateISMBak(dataMigrate.guidempresa, dataMigrate.searchonbackupdirectory, isRestore))
            {
                TypeProcess += MigratorErrorDescription;
                DSLCommon.semaphore.ProviderDictionary.setValueDictionaryProcess(dataMigrate.guidempresa, TypeProcess, DSLCommon.semaphore.ProviderProcess.ProcessMigrate, processID);
                DSLCommon.semaphore.ProviderLock.setProcessMigrate(guidCompany);
                Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription,this);
                throw new Exception(MigratorErrorDescription);
            }
        }
        #endregion

        #region Metodos
        /// <summary>
        /// Runs the common-database install scripts through ScriptApplier against the current
        /// catalog, master when built by either constructor. An exception is logged and turned into
        /// false.
        /// </summary>
        public bool installCommonDB()
        {
            Common.LoggerMessage<Migrador>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, "Ejecutando script in SQL...", this);
            try
            {
                return new ScriptApplier.ScriptApplier(server, user, password, database).initInstallDB(); //Instalar scripts CommonDB
            }
            catch (Exception e)
            {
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, e.Message, this);
                return false;
            }
        }
        //Validaciones
        private bool Validation_DatabaseConection(string guidProcess, string ConnectionString)
        {
            Common.LoggerMessage<Migrador>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, "Validacion de la conexion a la base de datos", this);
            try
            {
                if (Helper.CancellationHelper.getCancellation(guidProcess).parentTokenSource.Token.IsCancellationRequested)
                {
                    Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, "Migracion cancelada", this);
                    return false;
                }
              
                if (String.IsNullOrEmpty(ConnectionString))
                {
                    MigratorErrorDescription = "Connection String Inválido";
                    Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                    return false;
                }
                db = new DataAcces(ConnectionString);
                if (!db.ConnectDB())
                {
                    MigratorErrorDescription = "Migrador no puede conectarse a la base de datos";
                    Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                    return false;
                }
               
                return true;
            }
            catch (Exception ex)
            {
                MigratorErrorDescription = "Error en validaciones de base de datos : " + ex.Message;
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                return false;
            }
            finally
            {
                // db is still null on a first call that fails the empty-string check, hence the
                // guard.
                if (db != null)
                {
                    db.DisonnectDB();
                    db.Dispose();
                }
            }
        }
        /// <summary>
        /// Deletes the folder named GuidCompany plus _SQL under pathIndex, with its contents. For
        /// example, pathIndex C:\idx and GuidCompany abc give C:\idx\abc_SQL. It returns true only
        /// when the folder existed and was removed, and Validation_DBStructure maps that to Delete
        /// and false to Create. A failed delete throws to that caller's catch.
        /// </summary>
        private bool removeIndexFolder()            
        {
            String companyid = GuidCompany;
            String providerName = "SQL";
            String folderName = string.Format("{0}_{1}", companyid, providerName);
            string finalIndexPath = Path.Combine(this.pathIndex, folderName);
            if (Directory.Exists(finalIndexPath))
            {
                Directory.Delete(finalIndexPath, true);
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Returns only the status from the master procedure. The directory cleanup runs afterwards
        /// in every case, and its own failures are just logged.
        /// </summary>
        private int removeIndexDB()
        {
            int status = deleteIndexMaster();
            deleteIndexDbDirectory();
            return status;

        }
        /// <summary>
        /// Returns the first column of the first result row when it parses as an int, otherwise 0.
        /// No rows, a non-numeric value or any exception all give 0. For example, a value of 2
        /// makes Validation_DBStructure report Delete, while 0 or 1 report Create.
        /// </summary>
        private int deleteIndexMaster()
        {
            int status = 0;
            try
            {
                db.ConnectionString = ChangeDB("Master");
                // Guid.Parse throws on a malformed GuidCompany. The catch logs it and the status
                // stays 0.
                db.AddProcedureParameter("@GuidCompany", System.Guid.Parse(GuidCompany));
                var ret = db.ExecProcWithResult("spDeleteIndex");
                if (ret.Rows.Count > 0)
                {
                    var itemStastus = ret.Rows[0][0];
                    int value;
                    if (int.TryParse(itemStastus.ToString(), out value))
                    {
                        status = value;
                    }
                }

            }
            catch (Exception ex)
            {
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
            finally
            {
                db.DisonnectDB();
                db.Dispose();
            }
            return status;
        }
        /// <summary>
        /// Removes the company's rows from DB_Directory through spDelDD. Errors are only logged, so
        /// the cleanup never stops the migration.
        /// </summary>
        private void deleteIndexDbDirectory()
        {
            try
            {

                db.ConnectionString = ChangeDB("DB_Directory");               
                db.AddProcedureParameter("@GuidCompany", Guid.Parse(GuidCompany));
                db.ExecProc("spDelDD");
            }
            catch (Exception ex)
            {
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
            finally
            {
                db.DisonnectDB();
                db.Dispose();
            }
        }
        /// <summary>
        /// Writes a progress number and a status word for the process into DB_Directory. Errors are
        /// logged and swallowed, so a failed progress update never interrupts the migration.
        /// </summary>
        private void setProgress(String guidProcess, int progress, String status)
        {
            try
            {
                db.ConnectionString = ChangeDB("DB_Directory");    //Procesos
                db.AddProcedureParameter("@GuidProcess", Guid.Parse(guidProcess));
                db.AddProcedureParameter("@Progress", progress);
                db.AddProcedureParameter("@StatusProc", status);
                db.ExecProc("spUpdProgress");
            }
            catch (Exception ex)
            {
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
            finally
            {
                db.DisonnectDB();
                db.Dispose();
            }
        }
        /// <summary>
        /// Clears the company's process-control rows, passing the fixed ProcessID 3. Errors are
        /// only logged.
        /// </summary>
        private void deleteProcessControl()
        {
            try
            {
                db.ConnectionString = ChangeDB("DB_Directory"); //DocumentsDirectories                                                                //ProcessControl
                db.AddProcedureParameter("@GuidCompany", Guid.Parse(GuidCompany));
                db.AddProcedureParameter("@ProcessID", 3);
                db.ExecProc("spDelProcessControl");
            }
            catch (Exception ex)
            {
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
            finally
            {
                db.DisonnectDB();
                db.Dispose();
            }
        }
        
        /// <summary>
        /// Checks the index folder in order: non-empty path, folder exists, folder name parses as a
        /// Guid, ism.bak exists, docs subfolder exists. Along the way it sets ISMbak and fills
        /// Company. The first failed check sets the description and returns false.
        /// </summary>
        private bool Validation_LuceneIndex(String LuceneIndex)
        {
            Common.LoggerMessage<Migrador>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, "Validación del índice de Lucene", this);
            try
            {
                if (String.IsNullOrEmpty(LuceneIndex))
                {
                    MigratorErrorDescription = "La carpeta de Lucene esta vacía ";
                    Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                    return false;
                }
                if (!Directory.Exists(LuceneIndex))
                {
                    MigratorErrorDescription = "La carpeta de Lucene no existe";
                    Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                    return false;
                }

                var dinfo = new DirectoryInfo(LuceneIndex).Name;
                // Set before the guid check, so ISMbak already holds a path even when the folder
                // name later turns out not to be a Guid.
                ISMbak = Path.Combine(LuceneIndex, "ism.bak");


                // The folder's own name, not its full path, must parse as a Guid. A name such as
                // empresa1 fails here and leaves Company as Guid.Empty.
                if (!Guid.TryParse(dinfo, out Company))
                {
                    MigratorErrorDescription = "El índice de Lucene no es un tipo Guid";
                    Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                    return false;
                }

                if (!File.Exists(ISMbak))
                {
                    MigratorErrorDescription = "El archivo ISM.bak no se encontró";
                    Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                    // This throw is caught by the catch below, so a missing ism.bak still ends as
                    // false, with the description replaced by the general error text that wraps
                    // this message.
                    throw new Exception(MigratorErrorDescription);
                }

                if (!Directory.Exists(Path.Combine(LuceneIndex, "docs")))
                {
                    MigratorErrorDescription = "La carpeta Docs de Lucene no existe";
                    Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
               
                MigratorErrorDescription = "Error en validaciones del índice de Lucene : " + ex.Message;
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                return false;
            }
        }

        /// <summary>
        /// Returns true when the descriptor RFC equals rfc or when isRestore is set. A null rfc
        /// never matches. The single | evaluates both sides, which gives the same result here
        /// because both sides are plain booleans.
        /// </summary>
        private bool validationRFC(string rfc,bool isRestore)
        {
            Common.LoggerMessage<Migrador>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, "Validacion del RFC",this);
            if (RFCIndex.Equals(rfc) | isRestore)
            {
                return true;
            }

            MigratorErrorDescription = "El RFC no coincide con el índice a migrar";
            Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
            return false;
        }
        
        /// <summary>
        /// Disconnects the shared db if there is one, records the catalog in the database field and
        /// returns a connection string with a 900-second timeout. It does not assign the string to
        /// db; every caller does that itself. Because of the database side effect, a later
        /// ScriptApplier is built with the catalog of the latest call.
        /// </summary>
        private string ChangeDB(String InitialCatalog)
        {
            Common.LoggerMessage<Migrador>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, "Cambiando la base de datos...", this);
            if (db != null)
            {
                db.DisonnectDB();
            }
            database = InitialCatalog;
            return "Data Source = " + server + "; Initial Catalog=" + InitialCatalog + "; User = " + user + "; Password = " + password + "; Timeout=900;";
        }

        /// <summary>
        /// Rebuilds the company's database state in this order: clear process control, report
        /// advance, delete index rows and report progress 4, delete the index folder and report
        /// progress 6, register company and owners, then create storages, which reports progress 5.
        /// Either failed registration step overwrites the description with its own text and returns
        /// false.
        /// </summary>
        private bool Validation_DBStructure(string guidProcess)
        {
            Common.LoggerMessage<Migrador>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, "Validando la estructura de la base de datos", this);
            try
            {
                var task =Helper.CancellationHelper.getCancellation(guidProcess);
                string process = string.Empty;
                if (task.parentTokenSource.Token.IsCancellationRequested)
                {
                    Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, "Migracion cancelada", this);
                    return false;
                }


                deleteProcessControl();
                setReportAdvance(guidProcess);                                
                // deleteIndexMaster returning 2 is reported as Delete and any other value as
                // Create. The directory rows are removed either way.
                process = removeIndexDB() == 2 ? "Delete":"Create";
                setProgress(guidProcess, 4, process);               
                process = removeIndexFolder() ? "Delete" : "Create";
                setProgress(guidProcess, 6, process);
                // A failure here replaces any more detailed description set inside insertCompany
                // with the generic owner text.
                if (!ExistsOwnerAndCompnay(guidProcess))
                {
                    MigratorErrorDescription = "Error Insertando Nuevo Owner";
                    Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                    return false;
                }
                if (!ValidateCompanyStorages(guidProcess))
                {
                    MigratorErrorDescription = "Error Validando ADD Company Storages";
                    Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                    return false;
                }
                return true;
                
            }
            catch (Exception e)
            {               
                MigratorErrorDescription = "Error Validation_DBStructure " + e.Message + " ";
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                return false;
            }

        }
        /// <summary>
        /// A failed insertCompany returns false. A descriptor without owners is only logged, and the
        /// method still returns true. It also returns false on cancellation or an exception raised here.
        /// </summary>
        private bool ExistsOwnerAndCompnay(string guidProcess)
        {
            Common.LoggerMessage<Migrador>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, "Validando el Owner y la empresa", this);
            try
            {
                //Si fue cancelada la migración
                if (Helper.CancellationHelper.getCancellation(guidProcess).parentTokenSource.Token.IsCancellationRequested)
                {
                    Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, "Migracion cancelada", this);
                    return false;
                }
                if (!insertCompany())
                {
                    Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, "Error al registrar la empresa", this);
                    return false;
                }
                if (!insertOwners())
                {
                    Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, "Error al registrar los owners del indice", this);
                }
                return true;
            }
            catch (Exception ex)
            {              
                MigratorErrorDescription = "Error Owner and Company Creation " + ex.Message;
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                return false;
            }
            finally
            {
                db.DisonnectDB();
                db.Dispose();
            }
        }
        /// <summary>
        /// Registers the company in DB_Directory from the descriptor fields through spSetDD. A
        /// GuidCompany that fails TryParse is sent as Guid.Empty rather than stopping the call. Any
        /// exception is logged with its message and returns false.
        /// </summary>
        private bool insertCompany()
        {
            Boolean insertValue = false;
            try
            {
                Guid idCompany;
                Guid.TryParse(GuidCompany, out idCompany);

                db.ConnectionString = ChangeDB("DB_Directory");
                db.AddProcedureParameter("@GuidCompany", idCompany);
                db.AddProcedureParameter("@Version", Version);
                db.AddProcedureParameter("@NombreEmpresa", NombreEmpresa);
                db.AddProcedureParameter("@DB_DocumentsMetadata", DB_DocumentsMetadata);
                db.AddProcedureParameter("@DB_DocumentsContent", DB_DocumentsContent);
                db.AddProcedureParameter("@DB_OthersMetadata", DB_OthersMetadata);
                db.AddProcedureParameter("@DB_OthersContent", DB_OthersContent);                
                db.AddProcedureParameter("@Accesibility", Accesibility);
                db.AddProcedureParameter("@Alias", Alias);
                db.AddProcedureParameter("@RFC", RFC);
                db.AddProcedureParameter("@CompanyPath", CompanyPath);                               
                DateTime datevalue;
                // Only the first ten characters are parsed, such as the yyyy-MM-dd part of a
                // longer timestamp. The parameter is left out when they do not parse or the year
                // is before 1900. A value shorter than ten characters, such as an empty string,
                // makes Substring throw, which the catch turns into false.
                if (DateTime.TryParse(Syncronized.Substring(0,10), out datevalue) && datevalue.Year >= 1900)
                    db.AddProcedureParameter("@Syncronized", datevalue);
                if (DateTime.TryParse(TimeStamp.Substring(0,10), out datevalue) && datevalue.Year >= 1900)
                    db.AddProcedureParameter("@TimeStamp", datevalue);

                db.ExecProc("spSetDD");
                insertValue = true;

            }
            catch (Exception ex)
            {
                
                MigratorErrorDescription = "Error company Creation " + ex.Message;
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                insertValue = false;
            }
            finally
            {
                db.DisonnectDB();
                db.Dispose();
            }
            return insertValue;
        }
        /// <summary>
        /// Returns false only when the descriptor had no owner entries. Otherwise it returns true
        /// even when some entries were skipped or failed. Entries with an empty guidOwner are
        /// skipped. Read and write become 1 only for the exact text true, so True becomes 0. Each
        /// insert failure is logged inside insertOwner and not reported here.
        /// </summary>
        private bool insertOwners()
        {
            if (_OwnersIndex.Count > 0)
            {
                int read = 0;
                int write = 0;

                foreach (var item in _OwnersIndex)
                {
                    if (((string)item.guidOwner).Equals("") == false)
                    {
                        read = (((string)item.read).Equals("true")) ? 1 : 0;
                        write = (((string)item.write).Equals("true")) ? 1 : 0;
                        string guidOwner = item.guidOwner;
                        string appType = item.application;
                        string type = item.type;
                        insertOwner(guidOwner, appType, type, read, write);
                    }
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Writes one owner row through spSetOwner. GuidCompany goes as a string here, while other
        /// helpers pass a parsed Guid. A failure sets the description and is logged, but nothing is
        /// returned to insertOwners.
        /// </summary>
        private void insertOwner(string guidOwner, string appType, string type, int read, int write)
        {
            try
            {
                db.ConnectionString = ChangeDB("DB_Directory");
                db.AddProcedureParameter("@GuidOwner", guidOwner);
                db.AddProcedureParameter("@GuidCompany", GuidCompany);
                db.AddProcedureParameter("@ApplicationType", appType);
                db.AddProcedureParameter("@MemberType", type);
                db.AddProcedureParameter("@Read", read);
                db.AddProcedureParameter("@Write", write);
                db.ExecProc("spSetOwner");
            }
            catch (Exception ex)
            {                
                MigratorErrorDescription = "Error owner creation " + ex.Message;
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
            }
            finally
            {
                db.DisonnectDB();
                db.Dispose();
            }
        }
        /// <summary>
        /// Applies the script folder nameFolder to the database named by instance. The connection
        /// is built with the current database field, which is the catalog of the latest ChangeDB
        /// call. An exception is logged and turned into false.
        /// </summary>
        private bool executeSqlFiles(string nameFolder, string instance)
        {
            Common.LoggerMessage<Migrador>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, "Ejecutando script in SQL...", this);
            try
            {
                return new ScriptApplier.ScriptApplier(server, user, password, database).ApplySqlScript(nameFolder, instance);
            }
            catch (Exception e)
            {
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, e.Message, this);
                return false;
            }
        }

        /// <summary>
        /// Base folder for instances, taken from pathInstance in the constructor and read by
        /// removeIndexFolder.
        /// </summary>
        private string pathIndex = string.Empty;

        //Se invoca el método para la creación del esquema: spCreateSchema
        private bool ValidateCompanyStorages(string guidProcess)
        {
            Common.LoggerMessage<Migrador>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, "Validando el almacenamiento de la empresa", this);
            try
            {
                //Si la migración es cancelada Salimos.
                if (Helper.CancellationHelper.getCancellation(guidProcess).parentTokenSource.Token.IsCancellationRequested)
                {
                    Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, "Migracion cancelada", this);
                    return false;
                }
                createSchema();
                getDbNames();
                setProgress(guidProcess, 5, "Create");

                if (!executeSqlFiles("DocumentMetadata", DB_DocumentsMetadata))
                {
                    MigratorErrorDescription = "Error Creating DocumentContent Schema";
                    Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                    return false;
                }
                if (!executeSqlFiles("Content", DB_DocumentsContent))
                {
                    MigratorErrorDescription = "Error Creating DocumentContent Schema";
                    Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                    return false;
                }
                if (!executeSqlFiles("Content", DB_OthersContent))
                {
                    MigratorErrorDescription = "Error Creating DocumentContent Schema";
                    Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                    return false;
                }
                if (!executeSqlFiles("DocumentMetadata", DB_OthersMetadata))
                {
                    MigratorErrorDescription = "Error Creating DocumentContent Schema";
                    Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                    return false;
                }

                setProgress(guidProcess, 5, "Create");

                return true;

            }
            catch (SqlException ex)
            {              
                MigratorErrorDescription = "Error por cancelacion de la migracion " + ex.Message ;
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                return false;
            }
            catch (Exception ex)
            {             
                MigratorErrorDescription = ex.Message.Contains("System.Data.SqlClient.SqlException") == true ? "Error en el proceso de migracion" + ex.Message : "Error Creating CreateSchema Procedure on Master " + ex.Message;
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                return false;
            }
            finally
            {
                db.DisonnectDB();
                db.Dispose();
                Recordset?.Close();
            }
        }
        /// <summary>
        /// Creates the company's databases from master through spCreateSchema, with size limits in
        /// MB from the MaxSizeDB and MaxSizeLogDB settings. A missing setting makes ToString throw.
        /// A non-numeric setting makes Convert throw. In both cases the procedure is skipped, the
        /// error is logged, and the caller carries on.
        /// </summary>
        private void createSchema()
        {
            try
            {
                int maxSizeDB = Convert.ToInt32(ConfigurationManager.AppSettings["MaxSizeDB"].ToString());
                int maxSizeLogDB = Convert.ToInt32(ConfigurationManager.AppSettings["MaxSizeLogDB"].ToString());
                db.ConnectionString = ChangeDB("master");
                db.AddProcedureParameter("@GuidCompany", Guid.Parse(GuidCompany));
                db.AddProcedureParameter("@MaxSizeDBMB", maxSizeDB);
                db.AddProcedureParameter("@MaxSizeLogDB", maxSizeLogDB);
                db.ExecProc("spCreateSchema");

            }
            catch (Exception ex)
            {               
                MigratorErrorDescription = "Error al crear los esquemas de las base de datos " + ex.Message;
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
            }
            finally
            {
                db.DisonnectDB();
                db.Dispose();
            }
        }

        /// <summary>
        /// Reads the database names from the directory row: column 4 holds documents metadata, 5
        /// documents content, 6 others metadata and 7 others content. With several rows the last
        /// one wins. With no rows the names keep the values validateISMBak derived. Errors are
        /// logged only.
        /// </summary>
        private void getDbNames()
        {
            try
            {
                db.ConnectionString = ChangeDB("DB_Directory");  
                db.AddProcedureParameter("@pGuid", Guid.Parse(GuidCompany));
                Recordset = db.GetRecordset("spGetDD");
                while (Recordset.Read())
                {
                    DB_DocumentsContent = Recordset[5].ToString();
                    DB_DocumentsMetadata = Recordset[4].ToString();
                    DB_OthersContent = Recordset[7].ToString();
                    DB_OthersMetadata = Recordset[6].ToString();
                }
            }
            catch (Exception ex)
            {               
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
            finally
            {
                db.DisonnectDB();
                db.Dispose();
                Recordset.Close();
            }
        }

        //Control Process Completed Contetn Migration
        private void StartMigration(string guidProcess,Boolean isSrcBackup)
        {
            string TypeProcess = "0|0|0|||";
            Common.LoggerMessage<Migrador>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, "Inicia la migracion", this);
            try
            {
                #region Dictionarys            
                var taskResult =Helper.CancellationHelper.getCancellation(guidProcess);
                if (taskResult.parentTokenSource.Token.IsCancellationRequested)
                {
                    taskResult.parentTokenSource.Token.ThrowIfCancellationRequested();
                    Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, "Migracion cancelada", this);
                }
                #endregion

                // Besides building the string, this disconnects any open db and sets the database
                // field to Master.
                ConnectionString = ChangeDB("Master");
                if (!Validation_DatabaseConection(guidProcess, ConnectionString))
                {                                        
                    TypeProcess += MigratorErrorDescription;
                    DSLCommon.semaphore.ProviderDictionary.setValueDictionaryProcess(guidCompany, TypeProcess, DSLCommon.semaphore.ProviderProcess.ProcessMigrate, guidProcess);
                    DSLCommon.semaphore.ProviderLock.setProcessMigrate(guidCompany);
                    Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                    throw new Exception(MigratorErrorDescription);
                }
                if (!Validation_DBStructure(guidProcess))
                {
                    TypeProcess += MigratorErrorDescription;
                    DSLCommon.semaphore.ProviderDictionary.setValueDictionaryProcess(guidCompany, TypeProcess, DSLCommon.semaphore.ProviderProcess.ProcessMigrate, guidProcess);
                    DSLCommon.semaphore.ProviderLock.setProcessMigrate(guidCompany);
                    Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                    throw new Exception(MigratorErrorDescription);
                }
                else { 
                    // Registers a TaskManager that holds the same cancellation source, keyed by
                    // GuidCompany, so that cancelling the process also reaches work looked up
                    // through that dictionary.
                    var taskManager = new ContentManager.Entities.TaskManager();
                    taskManager.tokenSource = taskResult.parentTokenSource;
                    ContentManager.Common.TaskDictionary.setTaskManager(GuidCompany, taskManager);
                    taskManager = null;
                }

                // Called outside the inner try, so an exception from enumerating the files goes
                // straight to the outer general catch.
                StartDocumentExtractor(luceneIndexPath, guidProcess);
                try
                {
                    Helper.CancellationHelper.getCancellation(guidProcess);
                    // Cancellation during parsing publishes the status without error text,
                    // releases the lock and removes the cancellation entry. The return still runs
                    // the inner finally block.
                    if (taskResult.parentTokenSource.Token.IsCancellationRequested)
                    {
                        DSLCommon.semaphore.ProviderDictionary.setValueDictionaryProcess(guidCompany, TypeProcess, DSLCommon.semaphore.ProviderProcess.ProcessMigrate, guidProcess);
                        DSLCommon.semaphore.ProviderLock.setProcessMigrate(guidCompany);
                        Helper.CancellationHelper.removeCancellation(guidProcess);
                        return;
                    }
                    // Success order: link documents, rewrite certificates, report advance, publish
                    // status, release lock, remove the cancellation entry. The helpers here log
                    // their own errors, so their failures do not reach these catches.
                    setRelationDocs();

                    Common.LoggerMessage<Migrador>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, "Incia el proceso para encripción de certificados", this);

                    Dictionary<Guid, string> certificates = getCertificates();
                    updateCertificates(certificates);
                    Common.LoggerMessage<Migrador>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, "Termina el proceso para encripción de certificados", this);
                    setReportAdvance(guidProcess);
                    DSLCommon.semaphore.ProviderDictionary.setValueDictionaryProcess(guidCompany, TypeProcess, DSLCommon.semaphore.ProviderProcess.ProcessMigrate, guidProcess);
                    DSLCommon.semaphore.ProviderLock.setProcessMigrate(guidCompany);
                    Common.LoggerMessage<Migrador>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, "Termina el proceso de migracion de documentos", this);
                    Helper.CancellationHelper.removeCancellation(guidProcess);

                }
                catch (AggregateException ex)
                {
                    Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, this);
                    TypeProcess += ex.Message;
                    DSLCommon.semaphore.ProviderDictionary.setValueDictionaryProcess(guidCompany, TypeProcess, DSLCommon.semaphore.ProviderProcess.ProcessMigrate, guidProcess);
                    DSLCommon.semaphore.ProviderLock.setProcessMigrate(guidCompany);
                }
                catch (Exception ex)
                {
                    Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name,ex.Message, this);
                    TypeProcess += ex.Message;
                    DSLCommon.semaphore.ProviderDictionary.setValueDictionaryProcess(guidCompany, TypeProcess, DSLCommon.semaphore.ProviderProcess.ProcessMigrate, guidProcess);
                    DSLCommon.semaphore.ProviderLock.setProcessMigrate(guidCompany);
                }
                finally
                {
                    // Closes the reader left by getCertificates and disposes the shared db once
                    // parsing and post-processing are over.
                    Recordset.Close();
                    db.Dispose();
                }
            }
            catch (OperationCanceledException ex)
            {
                DSLCommon.semaphore.ProviderDictionary.setValueDictionaryProcess(guidCompany, TypeProcess, DSLCommon.semaphore.ProviderProcess.ProcessMigrate, guidProcess);
                DSLCommon.semaphore.ProviderLock.setProcessMigrate(guidCompany);
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
            catch (Exception ex)
            {
                // A failed validation throws the description that TypeProcess already holds.
                TypeProcess = "0|0|0|||" + ex.Message;
                DSLCommon.semaphore.ProviderDictionary.setValueDictionaryProcess(guidCompany, TypeProcess, DSLCommon.semaphore.ProviderProcess.ProcessMigrate, guidProcess);
                DSLCommon.semaphore.ProviderLock.setProcessMigrate(guidCompany);
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
        }
        /// <summary>
        /// Runs spRelationDocs in the others-metadata database. An error is logged and the
        /// migration continues.
        /// </summary>
        private void setRelationDocs()
        {
            Common.LoggerMessage<Migrador>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, "Incia el proceso para generar las asociaciones de los documentos", this);
            try
            {                
                db.ConnectionString = ChangeDB(DB_OthersMetadata);
                db.ExecNonQuery("EXEC spRelationDocs");
            }
            catch (Exception ex)
            {
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
            finally
            {
                db.DisonnectDB();
                db.Dispose();
            }
            Common.LoggerMessage<Migrador>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, "Termina el proceso para generar las asociaciones de los documentos", this);
        }
        /// <summary>
        /// Builds a map from the first column, parsed as a Guid, to the second column. A malformed
        /// guid or a duplicate key throws on that row, the catch logs it, and the entries read so
        /// far are returned. A failed read returns an empty map.
        /// </summary>
        private Dictionary<Guid, string> getCertificates()
        {
            Dictionary<Guid, string> ret = new Dictionary<Guid, string>();
            try
            {                
                db.ConnectionString = ChangeDB(DB_OthersMetadata);
                Recordset = db.GetRecordset("spGetCertificates");
                while (Recordset.Read())
                {
                    ret.Add(Guid.Parse(Recordset[0].ToString()), Recordset[1].ToString());
                }
            }
            catch (Exception ex)
            {
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
            finally
            {
                db.DisonnectDB();
                Recordset.Close();
                db.Dispose();
            }
            return ret;
        }
        /// <summary>
        /// Runs one spUpdKeyCertificate per entry with a non-empty value, in the others-metadata
        /// database. The catch is outside the loop, so the first failed decryption or update skips
        /// all remaining entries. An empty map does nothing besides the connection setup.
        /// </summary>
        private void updateCertificates(Dictionary<Guid, string> certificates)
        {
            try
            {                
                db.ConnectionString = ChangeDB(DB_OthersMetadata);
                if (certificates.Count > 0)
                {
                    foreach (KeyValuePair<Guid, string> entry in certificates)
                    {
                        if (entry.Value.ToString() != String.Empty)
                        {
                            // The key and the decrypted value are written into the EXEC text. Each
                            // single quote in the value is doubled, as a T-SQL string literal
                            // requires, so O'Neil becomes O''Neil.
                            db.ExecNonQuery("EXEC spUpdKeyCertificate '" + entry.Key + "','" + UtilsCryptography.CryptoProvider.Decrypt(entry.Value.ToString()).ToString().Replace("'", "''") + "'");
                        }
                    }

                }
            }
            catch (Exception ex)
            {                
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
            finally
            {
                db.DisonnectDB();
                db.Dispose();
            }

        }
        /// <summary>
        /// Records the number of XML files found for the process through spInsXmlControl in the
        /// others-metadata database. It uses its own DataAcces, so the shared db's settings stay
        /// unchanged, though ChangeDB still disconnects the shared db. Errors are only logged.
        /// </summary>
        private void XMLControlLog(string processID, int count)
        {
            Common.LoggerMessage<Migrador>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, "Incia el XMLControl Log", this);
            DataAcces dbDirectory = new DataAcces("");
            try
            {
                dbDirectory.ConnectionString = ChangeDB(DB_OthersMetadata);
                dbDirectory.AddProcedureParameter("@GuidProcess", processID);
                dbDirectory.AddProcedureParameter("@TotalDocs", count);
                dbDirectory.ExecProc("spInsXmlControl");
            }
            catch (Exception ex)
            {                
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
            finally
            {
                dbDirectory.DisonnectDB();
                dbDirectory.Dispose();
            }
        }
        /// <summary>
        /// Returns once the work is scheduled. Results appear only through the status dictionary,
        /// the lock and the progress rows. The cancellation entry is stored before the task starts,
        /// so StartMigration can find it. A token already cancelled before the task starts means
        /// StartMigration never runs.
        /// </summary>
        public void Migrate(String guidProcess, bool isSrcBackup = false)
        {            
            Common.LoggerMessage<Migrador>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, "Incia el hilo para la migracion",this);
            // new Guid throws FormatException on a malformed process id before anything is
            // registered or scheduled.
            IDProcess = new Guid(guidProcess);
            Entities.CancellationEntity task = new Entities.CancellationEntity();
            task.parentTokenSource = new CancellationTokenSource();
            task.parentToken = task.parentTokenSource.Token;
            Helper.CancellationHelper.setCancellation(IDProcess.ToString(), task);
            Task.Factory.StartNew(()=> StartMigration(IDProcess.ToString(), isSrcBackup), task.parentTokenSource.Token);
        }
        /// <summary>
        /// Looks up the cancellation entry by the guidProcess string exactly as given. It returns
        /// false when no entry exists or when any step throws. Order: build a DB_Directory
        /// connection string, cancel the token seen by the parallel loop and the cancellation
        /// checks, remove the company's TaskManager, then delete the company through SQLProvider.
        /// </summary>
        public bool cancelMigrate(string guidCompany, string guidProcess) 
        {
            try
            {
                var sqlProvider = Database.SQLProvider.Instance;
                Entities.CancellationEntity task = Helper.CancellationHelper.getCancellation(guidProcess);
                if(task == null)
                {
                    Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, "No existe ningun registro de Threads con el GUID process", this);
                    return false;
                }
                var processmigration = ChangeDB("DB_Directory");
                task.parentTokenSource.Cancel();
                ContentManager.Common.TaskDictionary.removeTaskManager(guidCompany);
                sqlProvider.deleteCompany(guidCompany,processmigration);
                return true;
            }
            catch (Exception ex)
            {
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
            return false;
        }
        /// <summary>
        /// Lists every file matching *.XML under docs, including subfolders. With no files it
        /// reports advance and returns before any control row is written, so StartMigration moves
        /// straight on to linking and certificates.
        /// </summary>
        private void StartDocumentExtractor(string indexPath, string processID)
        {
            List<String> allfiles = Directory.EnumerateFiles(Path.Combine(indexPath, "docs"), "*.XML", System.IO.SearchOption.AllDirectories).ToList(); ;            
            if (allfiles.Count() == 0)
            {
                Common.LoggerMessage<Migrador>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, "No existen archivos en el indice", this);
                setReportAdvance(processID);
                return;
            }
            XMLControlLog(processID, allfiles.Count());
            startTaskDocuments(allfiles, processID);
        }
        /// <summary>
        /// Parses every file on up to ProcessorCount threads. The NoBuffering partitioner hands out
        /// one item at a time. All threads share one extractor. insertedFilesCount starts at the
        /// total and drops once for each failed parse, using Interlocked because iterations run at
        /// the same time: 10 files with 3 failures log 7. When the token is cancelled, the loop
        /// throws OperationCanceledException, which is logged, and the counts are not logged.
        /// </summary>
        private void startTaskDocuments(List<string> items, string processID) {
            Extractor.DocumentExtractor extractor = new Extractor.DocumentExtractor(GuidCompany, server, user, password);
            var task = Helper.CancellationHelper.getCancellation(processID);
            int totalFiles = items.Count;
            int insertedFilesCount = items.Count;
            // The extractor is already built when this check fails. The method then returns
            // without reporting advance or progress.
            if (task == null)
            {
                Common.LoggerMessage<Migrador>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, "No existe ningun registro de Threads con el ProcessID", this);
                return;
            }
            setReportAdvance(processID);
            setProgress(processID, 0, "Migrate");
            ParallelOptions po = new ParallelOptions();
            po.CancellationToken = task.parentTokenSource.Token;
            po.MaxDegreeOfParallelism = Environment.ProcessorCount;
            OrderablePartitioner<string> rangePartitioner = Partitioner.Create<string>(items, EnumerablePartitionerOptions.NoBuffering);
            try
            {
                Parallel.ForEach(rangePartitioner, po, file =>
                {
                    po.CancellationToken.ThrowIfCancellationRequested();
                    if (!extractor.parseDocument(file)){
                        Interlocked.Decrement(ref insertedFilesCount);
                    }
                });
                // Only OperationCanceledException is caught here, so an exception from
                // logFileCount goes on to StartMigration's inner catch.
                logFileCount(totalFiles,insertedFilesCount);
            }
            catch (OperationCanceledException ex)
            {
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
        }
        /// <summary>
        /// Logs the total and parsed counts, then one line per document type from
        /// spGetTypeDocuments, with the type shown in upper case. When the procedure returns no
        /// rows, nothing is logged, not even the counts. Unlike the other helpers, it leaves db
        /// connected, and the next ChangeDB call disconnects it.
        /// </summary>
        private void logFileCount(int totalFiles,int insertedFiles){
            db.ConnectionString = ChangeDB("DB_Directory");
            db.AddProcedureParameter("@GuidCompany", GuidCompany);
            DataTable ret = db.ExecProcWithResult("spGetTypeDocuments");
            if (ret.Rows.Count > 0)
            {
                Common.LoggerMessage<Migrador>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, "Total de documentos: "+ totalFiles +"\nDocumentos parseados correctamente:"+insertedFiles, this);
                var message = new StringBuilder();
                foreach(DataRow row in ret.Rows) {
                    message.Append("\n"+row["TYPE"].ToString().ToUpper()+": ");
                    message.Append(row["Total"].ToString());
                }
                Common.LoggerMessage<Migrador>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, message.ToString(), this);
            }
        }
        /// <summary>
        /// Runs spReportAdvance for the process and company. It is called before the database
        /// cleanup, when there are no files, before parsing and at the end of a successful run.
        /// Errors are only logged.
        /// </summary>
        private void setReportAdvance(String processId)
        {
            try
            {
                db.ConnectionString = ChangeDB("DB_Directory");
                db.AddProcedureParameter("@GuidProcess", processId);
                db.AddProcedureParameter("@GuidCompany", GuidCompany);
                db.ExecProc("spReportAdvance");
            }
            catch (Exception ex)
            {                
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
            finally
            {
                db.DisonnectDB();
                db.Dispose();
            }

        }
       
        /// <summary>
        /// Owner entries from the descriptor's security indexes. insertOwners reads guidOwner,
        /// read, write, application and type from each one.
        /// </summary>
        private List<dynamic> _OwnersIndex = new List<dynamic>();
        /// <summary>
        /// Loads the descriptor fields, using an empty string for any missing node or member key.
        /// Without a backup source or a restore, the descriptor guid must equal Company.ToString(),
        /// the lowercase hyphenated form, so the same guid in upper case fails; that mismatch is
        /// written to SaciLog and returns false. Any exception, such as an unreadable file, returns
        /// false with a wrapped description.
        /// </summary>
        private bool validateISMBak(String restoreGuid, Boolean isSrcBackup, bool isRestore = false)
        {
            Common.LoggerMessage<Migrador>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, "Validacion el archivo IsmBak", this);
            Helper.ISMBakHelper ismHelper;
            string pathISMbak = ISMbak;
            try
            {
                ismHelper = new Helper.ISMBakHelper(pathISMbak);
                string ISMbakAccessibility = ismHelper.getISMNode("accessibility");
                string ISMbakAlias = ismHelper.getISMNode("alias");
                string ISMbakCompanyID = ismHelper.getISMNode("guid");
                string ISMbakSynchronized = ismHelper.getISMNode("synchronized");
                string ISMbakTimestamp = ismHelper.getISMNode("timeStamp");
                string ISMbakVersion = ismHelper.getISMNode("version");
                List<dynamic> ownerList = ismHelper.getMemberTagsNode();
               
                _OwnersIndex = ismHelper.getSecurityIndexes();                     
                // Takes the value of the first member whose key is exactly RFC. FirstOrDefault
                // gives null when there is none, and the ?? below turns that into an empty string.
                string ISMbakRFC =  ownerList.Where(item => string.Equals(item.key, "RFC")).Select(item => (string)item.value).FirstOrDefault();
                string ISMbakNombreEmpresa =  ownerList.Where(item => string.Equals(item.key, "COMPANY_NAME")).Select(item => (string)item.value).FirstOrDefault();
                string ISMbakCompanyPath = ownerList.Where(item => string.Equals(item.key, "COMPANY_PATH")).Select(item => (string)item.value).FirstOrDefault();
                RFC = ISMbakRFC ?? string.Empty;
                NombreEmpresa = ISMbakNombreEmpresa ?? string.Empty;
                CompanyPath = ISMbakCompanyPath ?? string.Empty;
                GuidCompany = ISMbakCompanyID ?? string.Empty;
                Syncronized = ISMbakSynchronized ?? string.Empty;
                TimeStamp = ISMbakTimestamp ?? string.Empty;
                Accesibility = ISMbakAccessibility ?? string.Empty;
                Alias = ISMbakAlias ?? string.Empty;
                Version = ISMbakVersion ?? string.Empty;

                if (!Company.ToString().Equals(ISMbakCompanyID) && !isSrcBackup && !isRestore)
                {
                    MigratorErrorDescription = "ISM.bak is corrupted";
                    msg = string.Format("{0} - {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription);
                    SaciLog.Logger.Write(new SaciLog.LogEntry(msg, "Trace", 3, 1, SaciLog.TraceEventType.Information, "Migrate", null));
                    return false;
                }
                // A restore or a backup source uses the caller's guid instead of the descriptor
                // guid. The four database names are built from it, with a _tmp suffix for a
                // restore: guid g gives document_g_metadata normally and document_g_metadata_tmp
                // on a restore.
                GuidCompany = isRestore || isSrcBackup ? restoreGuid : ISMbakCompanyID;
                DB_DocumentsMetadata = (!isRestore) ? $"document_{GuidCompany}_metadata" : $"document_{GuidCompany}_metadata_tmp";
                DB_DocumentsContent = (!isRestore) ? $"document_{GuidCompany}_content" : $"document_{GuidCompany}_content_tmp";
                DB_OthersMetadata = (!isRestore) ? $"other_{GuidCompany}_metadata" : $"other_{GuidCompany}_metadata_tmp";
                DB_OthersContent = (!isRestore) ? $"other_{GuidCompany}_content" : $"other_{GuidCompany}_content_tmp";
                return true;
            }
            catch (Exception ex)
            {
                MigratorErrorDescription = "Error on ISM.bak file validation" + ex.Message;
                Common.LoggerMessage<Migrador>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, MigratorErrorDescription, this);
                return false;
            }
        }
        #endregion
    }
}
