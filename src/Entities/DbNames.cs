/*
 * Holds four database names; DocumentExtractor turns each non-empty one into a connection string.
 */
namespace Migrador.Entities
{
    public class DbNames
    {
        public string documentMetadata { get; set; }
        public string documentContent { get; set; }
        public string otherMetadata { get; set; }
        public string otherContent { get; set; }
    }
}
