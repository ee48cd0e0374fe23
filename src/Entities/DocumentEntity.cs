/*
 * Plain data holder that pairs a document's string fields (guid, type, timestamp, source file,
 * path) with a parsed DocumentType value.
 */
using ContentManager;

namespace Migrador.Entities
{
    public class DocumentEntity
    {
        public string guidDocument { get; set; }
        public string docType { get; set; }
        public string timeStamp { get; set; }
        public string sourceFile { get; set; }
        public string pathFile { get; set; }
        public DocumentType documentType { get; set; }
    }
}
