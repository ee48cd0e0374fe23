// Stand-in for the maker's ContentManager library: stores a document's bytes in the company's
// content storage through the Content scripts' procedure spInsContent.
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using ContentManager.Common;
using ContentManager.Entities;
using DSLCommon.SQLStorage;

namespace ContentManager
{
    /// <summary>
    /// The document types an index holds.
    /// </summary>
    public enum DocumentType { XML, PDF, OTHER, CERTIFICATE }

    public interface IContentManager
    {
        bool writeContentDoc(string guidCompany, string guidDocument, string fileName, Stream stream, string documentType, string timeStamp);
    }

    public class ContentManager : IContentManager
    {
        /// <summary>
        /// False when the write fails or when the company's TaskManager has been cancelled.
        /// </summary>
        public bool writeContentDoc(string guidCompany, string guidDocument, string fileName, Stream stream, string documentType, string timeStamp)
        {
            TaskManager taskManager;
            if (TaskDictionary.tasks.TryGetValue(guidCompany, out taskManager) && taskManager.tokenSource.IsCancellationRequested)
            {
                return false;
            }
            try
            {
                StorageType storage = SqlConnector.getBDDocumentType(documentType).ToLower().Equals("document") ? StorageType.SaciStorage : StorageType.DataStorageISM;
                MemoryStream content = new MemoryStream();
                stream.CopyTo(content);
                using (SqlConnection connection = new SqlConnection(ProviderConnectionString.getConnectionString(guidCompany, storage, DataType.Document)))
                using (SqlCommand command = new SqlCommand("spInsContent", connection))
                {
                    connection.Open();
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@GuidDocument", Guid.Parse(guidDocument));
                    command.Parameters.AddWithValue("@FileName", fileName);
                    command.Parameters.AddWithValue("@Content", content.ToArray());
                    command.Parameters.AddWithValue("@DocumentType", documentType);
                    command.Parameters.AddWithValue("@TimeStamp", timeStamp);
                    command.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ContentManager: writeContentDoc - {0}", ex.Message);
                return false;
            }
        }
    }
}

namespace ContentManager.Entities
{
    public class TaskManager
    {
        public CancellationTokenSource tokenSource { get; set; }
    }
}

namespace ContentManager.Common
{
    /// <summary>
    /// The task managers of the companies being migrated, in memory.
    /// </summary>
    public static class TaskDictionary
    {
        internal static ConcurrentDictionary<string, TaskManager> tasks = new ConcurrentDictionary<string, TaskManager>();

        public static void setTaskManager(string guidCompany, TaskManager taskManager)
        {
            tasks[guidCompany] = taskManager;
        }

        public static void removeTaskManager(string guidCompany)
        {
            TaskManager taskManager;
            tasks.TryRemove(guidCompany, out taskManager);
        }
    }
}
