/*
 * Reads parts of XML document files with forward-only XmlReader scans, each of which opens the
 * file anew. It returns the attributes of the first element with a given name or the inner XML of
 * a document body, and it also checks file-name extensions. One lazily created instance is shared
 * through Instance and holds no per-call state. Read failures are logged and answered with an
 * empty dictionary or null rather than thrown.
 */
using Migrador.Common;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

namespace Migrador.Helper
{
    public class DocumentHelper
    {
        /// <summary>
        /// Marked volatile so the first null check outside the lock sees a fully built instance;
        /// the second check inside the lock stops two threads from each creating one.
        /// </summary>
        private static volatile DocumentHelper instance = null;
        private static object syncInst = new object();

        private string _typeOther = "Other";

        public static DocumentHelper Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncInst)
                    {
                        if (instance == null)
                        {
                            instance = new DocumentHelper();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Returns the requested attributes of the first element named node and skips absent ones;
        /// e.g. asking for Type, GuidDocument and TimeStamp on an element carrying only the first
        /// two gives two entries. No match or a parse error gives an empty dictionary.
        /// </summary>
        public Dictionary<string, string> getNodeAttributes(string pathDocument, string node, List<string> attrs)
        {
            Dictionary<string, string> attributes = new Dictionary<string, string>();
            try
            {
                using (XmlReader reader = XmlReader.Create(pathDocument))
                {
                    while (reader.Read())
                    {
                        if (reader.IsStartElement() && reader.Name.Equals(node))
                        {
                            if (attrs.Count > 0)
                            {
                                foreach (string attr in attrs)
                                {
                                    string value = reader[attr];
                                    if (value != null) attributes.Add(attr, value);
                                }
                            }
                            return attributes;
                        }
                    }
                    return attributes;
                }
            }
            catch (Exception ex)
            {
                LoggerMessage<DocumentHelper>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, this);
                return attributes;
            }
        }

        /// <summary>
        /// Finds the first element named node, then ReadToFollowing moves past it to the next
        /// Document element, so the attributes and body come from that following element. If none
        /// follows, the attributes come back empty.
        /// </summary>
        public string getDocument(string pathDocument, string node, string typeDocument, List<string> attrs, out Dictionary<string, string> results)
        {
            results = new Dictionary<string, string>();
            string content = String.Empty;
            try
            {
                using (XmlReader reader = XmlReader.Create(pathDocument))
                {
                    while (reader.Read())
                    {
                        if (reader.IsStartElement() && reader.Name.Equals(node))
                        {
                            reader.ReadToFollowing("Document");

                            if (attrs.Count > 0)
                            {
                                    foreach (string at in attrs)
                                    {
                                        string value2 = reader[at];
                                        if (value2 != null) results.Add(at, value2);
                                    }                                    
                            }

                            // This match is exact and case-sensitive: for Other, the reader first
                            // steps one node further in and takes the inner XML from there.
                            if (typeDocument.Equals(_typeOther))
                            {
                                reader.Read();
                                content = reader.ReadInnerXml();
                                break;
                            }
                            content = reader.ReadInnerXml();
                            break;
                        }
                    }
                }
                return content;
            }
            catch (Exception ex)
            {
                LoggerMessage<DocumentHelper>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, this);
                // A read error answers null, while no match answers an empty string.
                return null;
            }
        }

        public bool isNameValid(string name)
        {
            // True when the name ends in a dot followed only by letters: "scan.pdf" passes, while
            // "scan" and "scan.mp4" fail.
            string pattern = @"(\.[a-zA-Z]+)$";
            return Regex.Match(name, pattern, RegexOptions.IgnoreCase).Success;
        }
    }
}
