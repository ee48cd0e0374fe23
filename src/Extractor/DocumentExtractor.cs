/*
 * Migrates one XML document file per parseDocument call. It reads the Metadata and SourceFile
 * attributes and the Document body through DocumentHelper, then stores the whole file text as
 * metadata through SQLProvider. Only when that insert answers 2 does it write the body to the
 * shared content store. Connection strings are resolved per company through
 * ProviderConnectionString, and the constructor fills that cache from the directory database when
 * it has no document entry yet, so it runs before any lookup. parseDocument catches every
 * exception, logs it, records the file through setErrorStructure and answers false.
 */
using ContentManager;
using DSLCommon;
using DSLCommon.SQLStorage;
using DSLCommon.SQLStorage.Entities;
using Migrador.Common;
using Migrador.Database;
using Migrador.Entities;
using Migrador.Helper;
using SaciLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Migrador.Extractor
{
    public class DocumentExtractor
    {
        /// <summary>
        /// One content store shared by all instances and created in the static constructor;
        /// parseDocument writes document bodies through it.
        /// </summary>
        private static ContentManager.IContentManager contentStorage = null;
        private static object syncIns = new object();

        private string _guidCompany = string.Empty;
        private string _server = string.Empty;
        private string _user = string.Empty;
        private string _password = string.Empty;
        private string _DBDocumentMetadata = string.Empty;
        private string _DBOtherMetadata = string.Empty;

        /// <summary>
        /// Attribute lists for the three lookups in parseDocument: fields for the Metadata node,
        /// fieldsSrc for SourceFile and fieldsDoc for the Document element. They are static and
        /// filled once by the static constructor.
        /// </summary>
        private static List<string> fields = new List<string>();
        private static List<string> fieldsSrc = new List<string>();
        private static List<string> fieldsDoc = new List<string>();
        private string msg = string.Empty;

        static DocumentExtractor()
        {
            contentStorage = new ContentManager.ContentManager();
            fields.Add("Type");
            fields.Add("GuidDocument");
            fields.Add("TimeStamp");
            fieldsSrc.Add("Value");
            fieldsDoc.Add("Type");
        }

        /// <summary>
        /// Stores the company and login values, then makes sure the company's connection strings
        /// are cached before parseDocument resolves storage.
        /// </summary>
        public DocumentExtractor(string guidCompany, string server, string user, string password)
        {
            _guidCompany = guidCompany;
            _server = server;
            _user = user;
            _password = password;
            initConnectionString();
        }

        /// <summary>
        /// Returns true only when metadata was inserted with result 2 and the content was written.
        /// </summary>
        public bool parseDocument(string pathFile)
        {
            LoggerMessage<DocumentExtractor>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, "Parseando documento ...", this);

            string exPath = string.Empty;
            string guidDoc = string.Empty;
            string docType = string.Empty;
            MemoryStream ms = null;

            try
            {
                DocumentHelper docHelper = DocumentHelper.Instance;
                Dictionary<string, string> resultsDoc = new Dictionary<string, string>();

                LoggerMessage<DocumentExtractor>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, "Recuperando datos del documento ...", this);

                // Each lookup stops at the first matching element and leaves out attributes that
                // element lacks, so a missing attribute later reads as null through
                // FirstOrDefault.
                Dictionary<string, string> results = docHelper.getNodeAttributes(pathFile, "Metadata", fields);
                Dictionary<string, string> resultsSrc = docHelper.getNodeAttributes(pathFile, "SourceFile", fieldsSrc);

                // An empty result means no Metadata element carrying any of the three attributes
                // was found, or the XML failed to parse; the file is logged under type Other and
                // skipped.
                if (results.Count == 0) //si es un documento con estructura incorrecta
                {
                    setErrorStructure("00000000-0000-0000-0000-000000000000", "Other", pathFile);
                    return false;
                }

                docType = results.Where(x => x.Key.Equals("Type")).Select(j => j.Value).FirstOrDefault();
                guidDoc = results.Where(x => x.Key.Equals("GuidDocument")).Select(j => j.Value).FirstOrDefault();
                string timeStamp = results.Where(x => x.Key.Equals("TimeStamp")).Select(j => j.Value).FirstOrDefault();
                string originalFileName = resultsSrc.Where(x => x.Key.Equals("Value")).Select(j => j.Value).FirstOrDefault();

                // For type Other the body is read one node further in. resultsDoc receives the
                // Type attribute of the Document element, which supplies the file extension below.
                string content = docHelper.getDocument(pathFile, "Document", docType, fieldsDoc, out resultsDoc); //aqui viene el contenido del documento
                string newName = resultsDoc.Where(x => x.Key.Equals("Type")).Select(j => j.Value).FirstOrDefault();

                // insertDocument stores this raw file text as metadata, not the extracted body.
                string fileContent = getContentFile(pathFile);

                string originalName = string.Empty;
                // Takes the leading run of letters of docType as the enum name, e.g. "Abc12" gives
                // "Abc", upper-cased to "ABC". If that name is not a DocumentType member,
                // Enum.Parse throws and the catch block records the file.
                Regex rgx = new Regex("([a-zA-Z]*)");
                Match mtc = rgx.Match(docType);
                DocumentType myType = (DocumentType)Enum.Parse(typeof(DocumentType), mtc.Value.Trim().ToUpper());
                

                // Bodies of type Other are Base64 text and become the decoded bytes. A source file
                // name ending in a letter-only extension is kept; otherwise the name is built as
                // guid.extension, e.g. "report" with Type "PDF" becomes "<guid>.pdf".
                if (docType.ToLower().Equals("other"))
                {
                    string contentEncoding = Serializer.DeserializeObject<string>(Serializer.SerializeObject<string>(content));
                    originalName = docHelper.isNameValid(originalFileName) ? originalFileName : string.Format("{0}.{1}", guidDoc, newName.ToLower());
                    ms = new MemoryStream(Convert.FromBase64String(contentEncoding));
                }
                else
                {
                    // IndexOf searches the whole text, so the declaration is prepended only when
                    // this exact spelling appears nowhere in it; the text is then encoded as UTF-8
                    // to match that declaration.
                    if (content.IndexOf("<?xml version=\"1.0\" encoding=\"utf-8\"?>") == -1) //Si el documento no empieza con la definicion del tipo <?xml ... se le inserta 
                    {
                        content = string.Format("{0}{1}", "<?xml version=\"1.0\" encoding=\"utf-8\"?>", content);
                    }
                    // Names of non-Other documents are always built from the guid and the
                    // lower-cased Type attribute, and the source file name is ignored.
                    originalName = string.Format("{0}.{1}", guidDoc, newName.ToLower());
                    ms = new MemoryStream(Encoding.UTF8.GetBytes(content));
                }

                //insert metadata
                int result = insertDocument(guidDoc, docType, fileContent, pathFile);

                // insertDocument answers 0 when no connection string was found or the insert
                // threw; otherwise it passes on what SQLProvider.insertMetadata returns. Only 2
                // leads to writing content, 3 is logged as an insert error, and any other value
                // returns false without a log here.
                if (result == 2)
                {
                    // The type is passed as the upper-cased enum name, not the raw docType string.
                    // By this point the metadata insert has already happened and is not undone
                    // here.
                    if (!contentStorage.writeContentDoc(_guidCompany, guidDoc, originalName, ms, myType.ToString(), timeStamp))
                    {
                        LoggerMessage<DocumentExtractor>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, string.Format("Error en la empresa: {0} con el contenido del documento: {1}", _guidCompany, originalName), this);
                        return false;
                    }
                    return true;
                }
                else if (result == 3)
                {
                    LoggerMessage<DocumentExtractor>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, string.Format("Ocurrio un error al insertar el documento {0} del GUIDSL {1}", guidDoc, _guidCompany), this);
                }

                return false;
            }
            catch (Exception ex)
            {
                // guidDoc and docType hold whatever was read before the exception and may still be
                // empty.
                setErrorStructure(guidDoc, docType, pathFile);
                LoggerMessage<DocumentExtractor>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, this);
                return false;
            }
            finally
            {
                // Runs on every path, including the early returns, so the stream built above is
                // always released.
                if (ms != null)
                    ms.Dispose();
            }
        }

        /// <summary>
        /// Writes a migration log row for a file that could not be migrated, into the metadata
        /// database chosen by docType. It does not throw: a missing connection string or a failed
        /// insert is only logged, so it can be called from catch blocks without raising a second
        /// exception.
        /// </summary>
        private void setErrorStructure(string guidDoc, string docType, string pathFile)
        {
            SQLProvider sqlEx = SQLProvider.Instance;
            try
            {
                LoggerMessage<DocumentExtractor>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, "El documento esta vacio ...", this);
                string connectionString = getStorageByType(docType);

                if (connectionString == null || connectionString.Equals(""))
                {
                    LoggerMessage<DocumentExtractor>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, "Error no existe una cadena de conexion para la empresa : " + _guidCompany, this);
                    return;
                }

                sqlEx.insertMigragorLog(guidDoc, pathFile, connectionString);
            }
            catch (Exception ex)
            {
                LoggerMessage<DocumentExtractor>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
        }

        /// <summary>
        /// Stores the given text as metadata after stripping every single quote, e.g. "it's"
        /// becomes "its". Returns 0 when no connection string exists or the insert throws; on a
        /// throw the file is also recorded through setErrorStructure.
        /// </summary>
        private int insertDocument(string guidDoc, string docType, string content, string pathFile)
        {
            /*Aqui se inserta el metadata*/
            int results = 0;
            SQLProvider sqlInsert = SQLProvider.Instance;
            try
            {
                string connectionString = getStorageByType(docType);

                if (connectionString == null || connectionString.Equals(""))
                {
                    LoggerMessage<DocumentExtractor>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, "Error no existe una cadena de conexion para la empresa : " + _guidCompany, this);
                    return 0;
                }

                results = sqlInsert.insertMetadata(content.Replace("'", ""), pathFile, connectionString);
            }
            catch (Exception ex)
            {
                LoggerMessage<DocumentExtractor>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, this);
                setErrorStructure(guidDoc, docType, pathFile);
            }
            return results;
        }

        /// <summary>
        /// Runs from the constructor. When the cache has no document connection string for the
        /// company, it looks up the four database names in DB_Directory and caches a
        /// DbConnectionString in which each empty name stays an empty string.
        /// </summary>
        private void initConnectionString()
        {
            string conectionString = ProviderConnectionString.getConnectionString(_guidCompany, StorageType.SaciStorage, DataType.Document);
            if (conectionString == null || conectionString.Equals(""))
            {
                DbConnectionString con = new DbConnectionString();
                DbNames dbs = getDBNames();
                con.documentMetadata = (!dbs.documentMetadata.Equals(string.Empty)) ? SqlConnector.getConnectionString(dbs.documentMetadata) : string.Empty;
                con.documentContent = (!dbs.documentContent.Equals(string.Empty)) ? SqlConnector.getConnectionString(dbs.documentContent) : string.Empty;
                con.otherMetadata = (!dbs.otherMetadata.Equals(string.Empty)) ? SqlConnector.getConnectionString(dbs.otherMetadata) : string.Empty;
                con.otherContent = (!dbs.otherContent.Equals(string.Empty)) ? SqlConnector.getConnectionString(dbs.otherContent) : string.Empty;
                ProviderConnectionString.setConnectionString(_guidCompany, con);
            }
        }

        /// <summary>
        /// Queries the directory catalog for this company's database names. On an exception it logs
        /// and returns a DbNames whose properties were never set.
        /// </summary>
        private DbNames getDBNames()
        {
            SQLProvider sql = SQLProvider.Instance;
            DbNames dbs = new DbNames();
            try
            {
                string directoryConnstring = createConnectionString("DB_Directory");
                dbs = sql.getDBNames(_guidCompany, directoryConnstring);
            }
            catch (Exception ex)
            {
                LoggerMessage<DocumentExtractor>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
            return dbs;
        }

        /// <summary>
        /// Maps a document type to a metadata connection string. A SqlConnector classification of
        /// "document" in any case selects SaciStorage, and any other non-empty classification
        /// selects DataStorageISM. An empty classification is logged and answered with an empty
        /// string, which both callers treat as missing.
        /// </summary>
        private string getStorageByType(string typeDocument)
        {
            string type = SqlConnector.getBDDocumentType(typeDocument);
            if (type.Equals(""))
            {
                string msg = string.Format("Error no se encontro la clasificación para el tipo de documento {0} de la empresa {1}", typeDocument, _guidCompany);
                LoggerMessage<DocumentExtractor>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, msg, this);
                return "";
            }

            if (!type.ToLower().Equals("document"))
            {
                return ProviderConnectionString.getConnectionString(_guidCompany, StorageType.DataStorageISM, DataType.Metadata);
            }
            return ProviderConnectionString.getConnectionString(_guidCompany, StorageType.SaciStorage, DataType.Metadata);
        }

        /// <summary>
        /// Builds a connection string for the named catalog; here it is used only for DB_Directory.
        /// </summary>
        private string createConnectionString(string initialCatalogo)
        {
            return DSLCommon.SQLStorage.SqlConnector.getConnectionString(initialCatalogo);
        }

        /// <summary>
        /// Reads the whole file into one string. A missing or unreadable file throws, and
        /// parseDocument catches that.
        /// </summary>
        private string getContentFile(string pathFile)
        {
            string content = string.Empty;
            using (StreamReader sr = new StreamReader(pathFile))
            {
                content = sr.ReadToEnd();
            }
            return content;
        }
    }
}
