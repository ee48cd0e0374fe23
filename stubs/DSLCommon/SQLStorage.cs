// Stand-in for the maker's DSLCommon library: the companies' storages and their connection strings.
using System.Collections.Concurrent;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using DSLCommon.SQLStorage.Entities;

namespace DSLCommon.SQLStorage.Entities
{
    public class DbConnectionString
    {
        public string documentMetadata { get; set; }
        public string documentContent { get; set; }
        public string otherMetadata { get; set; }
        public string otherContent { get; set; }
    }
}

namespace DSLCommon.SQLStorage
{
    public enum StorageType { SaciStorage, DataStorageISM }

    public enum DataType { Document, Metadata }

    public static class ProviderConnectionString
    {
        private static ConcurrentDictionary<string, DbConnectionString> companies = new ConcurrentDictionary<string, DbConnectionString>();

        public static string getConnectionString(string guidCompany, StorageType storage, DataType dataType)
        {
            DbConnectionString con;
            if (!companies.TryGetValue(guidCompany, out con))
            {
                return string.Empty;
            }
            if (storage == StorageType.SaciStorage)
            {
                return dataType == DataType.Metadata ? con.documentMetadata : con.documentContent;
            }
            return dataType == DataType.Metadata ? con.otherMetadata : con.otherContent;
        }

        public static void setConnectionString(string guidCompany, DbConnectionString con)
        {
            companies[guidCompany] = con;
        }
    }

    public static class SqlConnector
    {
        public static string getConnectionString(string catalog)
        {
            return string.Format("Data Source={0}; Initial Catalog={1}; User={2}; Password={3};",
                Util.DecodeValue(ConfigurationManager.AppSettings["DBServerName"]), catalog,
                Util.DecodeValue(ConfigurationManager.AppSettings["DBUserName"]),
                Util.DecodeValue(ConfigurationManager.AppSettings["DBPassword"]));
        }

        /// <summary>
        /// The classification that DB_Directory holds for a document type, or "" for an unknown type.
        /// </summary>
        public static string getBDDocumentType(string type)
        {
            using (SqlConnection connection = new SqlConnection(getConnectionString("DB_Directory")))
            using (SqlCommand command = new SqlCommand("spGetDocumentType", connection))
            {
                connection.Open();
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@Type", type);
                object classification = command.ExecuteScalar();
                return classification == null ? string.Empty : classification.ToString();
            }
        }
    }
}
