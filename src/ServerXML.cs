/*
 * Reads a book-list XML file and returns the numeric id attributes of VOICE elements two levels
 * below the BOOK whose TITLE equals the given title, under the element named by owner. GetBookID
 * always returns -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace lanriNor
{
    public class ServerXML
    {
        public static int GetBookID(String BookTitle, string xmlfile, string owner = "MYSELF")
        {
            return -1;
        }

        public static int[] GetVoicesID(String BookTitle, string xmlfile, string owner = "MYSELF")
        {
            List<int> ids = new List<int>();

            try
            {
                XPathDocument doc = new XPathDocument(xmlfile);
                XPathNavigator nav = doc.CreateNavigator();

                String xpath = "/GETBOOKLST/" + owner + "/BOOK[TITLE=" + ToXPathLiteral(BookTitle) + "]/*/VOICE";

                XPathNodeIterator nodesiter = nav.Select(xpath);
                while (nodesiter.MoveNext())
                {
                    var node = nodesiter.Current.SelectSingleNode("@id");
                    var v = (node == null) ? null : node.Value;
                    if (v != null)
                    {
                        ids.Add(Convert.ToInt32(v));
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
                // A file that cannot be read, an invalid path or a non-numeric id shows the
                // message and returns null. A title with no match returns an empty array.
                return null;
            }

            return ids.ToArray();
        }

        /// <summary>
        /// XPath literals have no escape, so a value that contains both kinds of quote is split
        /// with concat: He said "hi" it's becomes concat("He said ", '"', "hi", '"', " it's").
        /// </summary>
        private static string ToXPathLiteral(string value)
        {
            if (value == null) return "\"\"";
            if (!value.Contains("\"")) return "\"" + value + "\"";
            if (!value.Contains("'")) return "'" + value + "'";
            return "concat(\"" + value.Replace("\"", "\", '\"', \"") + "\")";
        }

    }
}
