/*
 * Pulls values out of one backup XML file given at construction. Each method opens its own
 * forward-only XmlReader and scans from the start, so calls are independent and can run in any
 * order. Most lookups match local names and ignore prefixes, but the d2p1:guid and d2p1:read steps
 * and the indexMetadata check compare full qualified names. Several methods take a value from the
 * node right after an element, so they depend on the exact node layout of the file.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Migrador.Helper
{
    public class ISMBakHelper
    {
        private string _pathIsmFile = string.Empty;
        /// <summary>
        /// Only stores the path. The file is first opened by a lookup, so a bad path fails there.
        /// </summary>
        public ISMBakHelper(string pathIsm)
        {
            _pathIsmFile = pathIsm;
        }

        /// <summary>
        /// Returns the inner XML of the first element with the given local name, or null when there
        /// is none.
        /// </summary>
        public string getISMNode(string node)
        {
            using (XmlReader reader = XmlReader.Create(_pathIsmFile))
            {
                while (reader.Read())
                {
                    if (reader.IsStartElement() && reader.LocalName.Equals(node))
                    {
                        return reader.ReadInnerXml();
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Collects one anonymous key/value object per text element, keyed by that element's inner
        /// XML; repeated keys are all kept.
        /// </summary>
        public List<object> getMemberTagsNode()
        {
            List<object> result = new List<object>();
            using (XmlReader reader = XmlReader.Create(_pathIsmFile))
            {
                while (reader.Read())
                {
                    if (reader.IsStartElement() && reader.LocalName.Equals("text"))
                    {
                        // ReadInnerXml leaves the reader on the node after the element; the
                        // following Read takes that node's text as the value.
                        string codeTag = reader.ReadInnerXml();
                        reader.MoveToContent();
                        reader.Read();
                        result.Add(new { key = codeTag, value = reader.Value });
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Runs the same scan as getMemberTagsNode but keys the result the other way, from the
        /// following text value to the inner XML; a repeated name keeps its first code.
        /// </summary>
        public Dictionary<string,string> getMemberTagsNode2()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            using (XmlReader reader = XmlReader.Create(_pathIsmFile))
            {
                while (reader.Read())
                {
                    if (reader.IsStartElement() && reader.LocalName.Equals("text"))
                    {
                        string codeTag = reader.ReadInnerXml();
                        reader.MoveToContent();
                        reader.Read();
                        string nameTag = reader.Value;
                        if(!result.ContainsKey(nameTag)) result.Add(nameTag, codeTag);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// For every member element, ReadToFollowing scans forward, possibly past the member's end,
        /// to the next element literally named d2p1:guid. Its inner XML becomes the guid entry and
        /// the value of the node after it becomes the type entry, so each member adds two objects.
        /// </summary>
        public List<object> getMemberNode()
        {
            List<object> result = new List<object>();
            using (XmlReader reader = XmlReader.Create(_pathIsmFile))
            {
                while (reader.Read())
                {
                    if (reader.IsStartElement() && reader.LocalName.Equals("member"))
                    {
                        reader.MoveToContent();
                        reader.ReadToFollowing("d2p1:guid");
                        string Guid = reader.ReadInnerXml();
                        result.Add(new { CodeTag = "guid", NameTag = Guid });
                        reader.Read();
                        string Type = reader.Value;
                        result.Add(new { CodeTag = "type", NameTag = Type });
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// For each IndexSecurityMember, the inner XML of its first child node becomes the
        /// application. Forward searches for d2p1:guid and d2p1:read then each yield inner XML plus
        /// the value of the following node, stored as type and as write.
        /// </summary>
        public List<object> getSecurityIndexes()
        {
            List<object> result = new List<object>();
            using (XmlReader reader = XmlReader.Create(_pathIsmFile))
            {
                while (reader.Read())
                {
                    if (reader.IsStartElement() && reader.LocalName.Equals("IndexSecurityMember"))
                    {
                        reader.Read();
                        string name = reader.ReadInnerXml();

                        reader.MoveToContent();
                        reader.ReadToFollowing("d2p1:guid");
                        string guid = reader.ReadInnerXml();

                        reader.Read();
                        string value = reader.Value;

                        reader.MoveToContent();
                        reader.ReadToFollowing("d2p1:read");
                        string read = reader.ReadInnerXml();

                        reader.Read();
                        string value2 = reader.Value;
                        result.Add(new { application = name, guidOwner = guid, type = value, read, write = value2 });
                    }
                }                
                return result;
            }
        }

        /// <summary>
        /// Finds the first indexMetadata element, then scans every later node in the file, not only
        /// its children, and returns the inner XML of the first node at depth 2 whose local name
        /// matches. Depth counts from 0 at the root element, and the method returns null when
        /// nothing matches.
        /// </summary>
        public string getIndexMetadataItem(string name)
        {
            string result = string.Empty;
            using (XmlReader reader = XmlReader.Create(_pathIsmFile))
            {
                while (reader.Read())
                {
                    if (reader.IsStartElement() && reader.Name.Equals("indexMetadata"))
                    {
                        while (reader.Read())
                        {
                            if (reader.LocalName.Equals(name) && reader.Depth == 2)
                            {
                                return reader.ReadInnerXml();
                            }
                        }                        
                    }
                }
            }
            return null;
        }
    }
}
