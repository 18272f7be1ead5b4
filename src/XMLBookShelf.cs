/*
 * Static helper that loads a book shelf from XML, giving each book the XML file's folder as its
 * base path.
 */
using System;
using System.Xml;
using System.IO;
using System.Windows;

namespace lanriNor
{
public class XMLBookShelf
{
    static public BookShelf Open(string xmlFile)
    {
        BookShelf bs = new BookShelf();
        try
        {
            using (XmlTextReader xtr = new XmlTextReader(xmlFile))
            {
                xtr.ReadStartElement("BookShelf");
                while (true)
                {
                    // The shelf's m_Path stays unset; read errors are swallowed, and books loaded
                    // before them are kept.
                    Book bk = new Book(Path.GetDirectoryName(xmlFile), null, false);
                    if (bk.ImportBookXML(xtr) <= 0)
                        break;

                    bs.Add(bk);
                }
                xtr.ReadEndElement();
            }
        }
        catch (Exception)
        {

        }
        return bs;

    }

    static public int SaveTo(string xmlFile)
    {
        return 0;
    }
}
}
