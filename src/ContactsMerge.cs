using System.IO;
using System.Xml.Xsl;
using System.Xml;
using System.Reflection;

namespace PelveTra
{
    public class ContactsMerge
    {
        /// <summary>
        /// Merges the update file into originalXmlFilePath in place, using the XSLT embedded in this
        /// assembly. The stylesheet receives the update file's path as the updateFileName
        /// parameter.
        /// </summary>
        public static void MergeXmlsWithXslt(string originalXmlFilePath, string updateXmlFilePath)
        {
            //判断原始文件是否为空，为空的话则直接采用新更新的文件作为原始文件
            FileInfo fi = new FileInfo(originalXmlFilePath);
            // A file shorter than 5 bytes counts as empty and is simply replaced by the update.
            if (fi.Length < 5)
            {
                System.IO.File.Copy(updateXmlFilePath, originalXmlFilePath, true);
                return;
            }

            using (Stream xsltStream = typeof(ContactsMerge).Assembly.GetManifestResourceStream("PelveTra.ContactsMerge.xslt"))
            {
                using (XmlReader xsltReader = XmlReader.Create(xsltStream))
                {
                    XslCompiledTransform xslt = new XslCompiledTransform();
                    // The first argument enables the XSLT document() function; script blocks stay
                    // disabled.
                    XsltSettings xsltSettings = new XsltSettings(true, false);
                    xslt.Load(xsltReader, xsltSettings, new XmlUrlResolver());

                    XsltArgumentList args = new XsltArgumentList();
                    args.AddParam("updateFileName", string.Empty, updateXmlFilePath);

                    // The fixed tmpMerge.xml is tried first, with a random temp path as the
                    // fallback. The result is copied over the original, so the temp file remains.
                    string tmpFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tmpMerge.xml");
                    XmlWriter writer;
                    try
                    {
                        writer = XmlWriter.Create(tmpFile);
                    }
                    catch
                    {
                        tmpFile = ContactsBackupUtility.GetTempFilePath();
                        writer = XmlWriter.Create(tmpFile);
                    }

                    // The writer is closed even when the transform fails, so no handle keeps
                    // the temp file locked.
                    try
                    {
                        xslt.Transform(originalXmlFilePath, args, writer);
                        writer.Flush();
                    }
                    finally
                    {
                        writer.Close();
                    }

                    System.IO.File.Copy(tmpFile, originalXmlFilePath, true);
                }
            }   
        }
    }
}
