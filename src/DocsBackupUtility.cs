/*
 * Static helpers for the backup code: reading parent folder ids and trash or removal markers from
 * feed entries, classifying a resource id by its prefix, choosing the extension that matches the
 * export format DocsAPI.DownloadFile requests, and copying or renaming local folders. None of them
 * keeps state. DocsRestoreItem only holds a local path and a flag saying whether it is a folder.
 */
using System;
using System.Collections.Generic;
using Google.GData.Client;
using GoogleDocuments = Google.GData.Documents;
using System.Text.RegularExpressions;
using System.IO;
using Google.GData.Documents;

namespace PelveTra
{
    public class DocsRestoreItem
    {
        public bool isFolder;

        public string localPath;
    }

    public class DocsBackupUtility
    {
        /// <summary>
        /// Turns each parent link of the entry into a resource id by rebuilding the id found after
        /// "folder%3A" in the link's absolute URI as "folder:&lt;id&gt;". For example,
        /// ".../private/full/folder%3Aabc123" gives "folder:abc123". \w stops at the first
        /// character that is not a letter, digit or underscore, and a null entry gives an empty
        /// list.
        /// </summary>
        public static IList<string> GetParentsResourceIds(DocumentEntry docEntry)
        {
            IList<string> parentsResourceIds = new List<string>();

            if (docEntry != null)
            {
                foreach (AtomLink link in docEntry.ParentFolders)
                {
                    string title = link.AbsoluteUri;
                    Regex titleMatch = new Regex(@"private/full/folder%3A(?<id>\w+)");
                    String folderId = titleMatch.Match(title).Result("folder:${id}");

                    parentsResourceIds.Add(folderId);
                }
            }

            return parentsResourceIds;
        }

        /// <summary>
        /// True when any extension element is gd:deleted, the marker that DoBackup and
        /// UnhideLocalFolders treat as trashed.
        /// </summary>
        public static bool IsEntryTrashed(ChangeEntry changeEntry)
        {
            bool isTrashed = false;
            foreach (IExtensionElementFactory ele in changeEntry.ExtensionElements)
            {
                if (ele.XmlPrefix == "gd" && ele.XmlName == "deleted")
                {
                    isTrashed = true;
                }
            }

            return isTrashed;
        }

        /// <summary>
        /// True when any extension element is docs:removed; the loop checks every element instead
        /// of stopping at the first match, with the same result.
        /// </summary>
        public static bool IsEntryRemoved(ChangeEntry changeEntry)
        {
            bool isRemoved = false;
            foreach (IExtensionElementFactory ele in changeEntry.ExtensionElements)
            {
                if (ele.XmlPrefix == "docs" && ele.XmlName == "removed")
                {
                    isRemoved = true;
                }
            }

            return isRemoved;
        }

        /// <summary>
        /// Classifies by the text before the first ':', so "spreadsheet:xyz" gives Spreadsheet. An
        /// id with no colon is compared whole, any unlisted prefix gives File, and only a null or
        /// empty id gives Invalid.
        /// </summary>
        public static DocType GetDocType(string resourceId)
        {
            if (string.IsNullOrEmpty(resourceId))
            {
                return DocType.Invalid;
            }
            string[] docTypeStr = resourceId.Split(':');
            string type = docTypeStr[0];
            switch (type)
            {
                case "folder":
                    return DocType.Folder;
                case "document":
                    return DocType.Document;
                case "spreadsheet":
                    return DocType.Spreadsheet;
                case "presentation":
                    return DocType.Presentation;
                case "drawing":
                    return DocType.Drawing;
                case "pdf":
                    return DocType.PDF;
                case "script":
                    return DocType.Script;
                default:
                    return DocType.File;
            }
        }

        /// <summary>
        /// Returns the extension to append, without a dot, or null when none is needed. Only the
        /// four exported native types can get one, and the title check ignores case, so a
        /// spreadsheet titled "Budget.XLS" gives null. Drawings accept either ".jpg" or ".jpeg".
        /// </summary>
        public static string GetFileExtForGoogleFile(DocumentEntry fileEntry)
        {
            string extension = null;

            DocType docType = GetDocType(fileEntry.ResourceId);
            switch (docType)
            {
                case DocType.Document:
                    if (Path.GetExtension(fileEntry.Title.Text).ToLower() != ".doc")
                    {
                        extension = "doc";
                    }
                    break;
                case DocType.Drawing:
                    if (Path.GetExtension(fileEntry.Title.Text).ToLower() != ".jpeg" && Path.GetExtension(fileEntry.Title.Text).ToLower() != ".jpg")
                    {
                        extension = "jpeg";
                    }
                    break;
                case DocType.Presentation:
                    if (Path.GetExtension(fileEntry.Title.Text).ToLower() != ".ppt")
                    {
                        extension = "ppt";
                    }
                    break;
                case DocType.Spreadsheet:
                    if (Path.GetExtension(fileEntry.Title.Text).ToLower() != ".xls")
                    {
                        extension = "xls";
                    }
                    break;
            }

            return extension;
        }

        /// <summary>
        /// Recreates the directory tree of sourcePath under destPath and then copies every file,
        /// returning silently if either path is empty or the source does not exist. Each
        /// destination is built by replacing the text of sourcePath in the found path. File.Copy is
        /// called without overwrite, so it throws if a destination file already exists.
        /// </summary>
        public static void CopyFolder(string sourcePath, string destPath)
        {
            if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(destPath))
            {
                return;
            }

            if (!Directory.Exists(sourcePath))
            {
                return;
            }

            foreach (string dirPath in Directory.GetDirectories(sourcePath, "*",
                SearchOption.AllDirectories))
                Directory.CreateDirectory(dirPath.Replace(sourcePath, destPath));

            //Copy all the files
            foreach (string newPath in Directory.GetFiles(sourcePath, "*.*",
                SearchOption.AllDirectories))
                File.Copy(newPath, newPath.Replace(sourcePath, destPath));
        }

        /// <summary>
        /// Moves a folder to newName in the same parent directory, found from the last backslash,
        /// and returns the name actually used. A clash with any existing file or directory adds the
        /// first free suffix, so "Work" becomes "Work_1" or "Work_2". Exceptions from
        /// Directory.Move reach the caller.
        /// </summary>
        public static string RenameFolder(string oldFullPath, string newName)
        {
            string parentDir = oldFullPath.Substring(0, oldFullPath.LastIndexOf("\\"));

            string newFullPath = parentDir + "\\" + newName;

            if (!Directory.Exists(newFullPath) && !File.Exists(newFullPath))
            {
                Directory.Move(oldFullPath, newFullPath);
                return newName;
            }

            int symbol = 1;
            while (Directory.Exists(newFullPath + "_" + symbol.ToString()) || File.Exists(newFullPath + "_" + symbol.ToString()))
            {
                symbol++;
            }

            newFullPath = newFullPath + "_" + symbol.ToString();
            newName = newName + "_" + symbol.ToString();

            try
            {
                Directory.Move(oldFullPath, newFullPath);
            }
            catch
            {
                // A failed suffixed move throws to the caller, as a failed first move does: the
                // name without suffix belongs to another folder.
                throw;
            }

            return newName;
        }
    }
}
