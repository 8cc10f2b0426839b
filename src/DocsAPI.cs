/*
 * Wraps the document-list feed calls the backup needs: reading the change feed, fetching one
 * entry, downloading a file's content to disk, and checking that an account answers a metadata
 * query. Every method builds its own two-legged OAuth request factory and DocumentsService, with
 * the consumer key from GlobalVars.AppsDomain and the secret from GlobalVars.ConsumerSecret. The
 * instance methods act for the account in the profile given to the constructor, and IsUserValid is
 * static and takes the account as an argument. No service state is kept between calls.
 */
using System;
using System.Linq;
using Google.GData.Client;
using Google.GData.Documents;
using GoogleDocuments = Google.GData.Documents;
using System.IO;
using System.Threading;

namespace PelveTra
{
    public class DocsAPI
    {
        /// <summary>
        /// Profile whose account goes into every feed URL built by the instance methods; set once
        /// by the constructor.
        /// </summary>
        private UserProfile m_userProfile;

        public DocsAPI(UserProfile up)
        {
            m_userProfile = up;
        }

        /// <summary>
        /// Returns up to entryNumber entries of the account's change feed, passing startChangeStamp
        /// as the query's StartIndex; ShowRoot asks the feed to include root-folder parent links.
        /// Exceptions from the query reach the caller, and DoBackup logs them and ends its pass.
        /// </summary>
        public ChangesFeed GetChangeEntries(int startChangeStamp, int entryNumber)
        {
            // Negative stamps are clamped to 0, so a caller passing -1 reads from the start of the
            // feed.
            if (startChangeStamp < 0)
            {
                startChangeStamp = 0;
            }

            // The factory signs each request with the consumer key and secret alone, with no user
            // token, so the account the request acts for is named by xoauth_requestor_id in the
            // URL.
            GOAuthRequestFactory requestFactory = new GOAuthRequestFactory("apps", "PelveTra");
            requestFactory.ConsumerKey = GlobalVars.AppsDomain;
            requestFactory.ConsumerSecret = GlobalVars.ConsumerSecret;

            GoogleDocuments.DocumentsService docsService = new GoogleDocuments.DocumentsService("PelveTra");
            docsService.RequestFactory = requestFactory;

            ChangesQuery query = new ChangesQuery();
            // The account appears twice: as the feed's path segment and as the xoauth_requestor_id
            // value.
            query.Uri = new Uri("https://docs.google.com/feeds/" + HelperUtilities.UrlEncode(m_userProfile.account) + "/private/changes"
                + "?xoauth_requestor_id=" + HelperUtilities.UrlEncode(m_userProfile.account));
            query.NumberToRetrieve = entryNumber;
            query.ShowRoot = true;
            query.StartIndex = startChangeStamp;
            ChangesFeed feed = docsService.Query(query);

            return feed;
        }

        /// <summary>
        /// Looks up one entry by resource id in the account's full feed. It returns null for a null
        /// or empty id, for any exception from the query, for an empty feed, or when the first
        /// entry is not a DocumentEntry. CreateLocalFolders and BackupFile skip a parent when this
        /// returns null.
        /// </summary>
        public DocumentEntry GetDocumentEntry(string resourceId)
        {
            if (string.IsNullOrEmpty(resourceId))
            {
                return null;
            }

            GOAuthRequestFactory requestFactory = new GOAuthRequestFactory("apps", "PelveTra");
            requestFactory.ConsumerKey = GlobalVars.AppsDomain;
            requestFactory.ConsumerSecret = GlobalVars.ConsumerSecret;

            GoogleDocuments.DocumentsService docsService = new GoogleDocuments.DocumentsService("PelveTra");
            docsService.RequestFactory = requestFactory;

            DocumentsListQuery query = new DocumentsListQuery();
            query.Uri = new Uri("https://docs.google.com/feeds/" + HelperUtilities.UrlEncode(m_userProfile.account) + "/private/full/" + HelperUtilities.UrlEncode(resourceId)
                + "?xoauth_requestor_id=" + HelperUtilities.UrlEncode(m_userProfile.account));
            query.ShowRoot = true;
            DocumentsFeed feed;
            try
            {
                feed = docsService.Query(query);
            }
            catch (Exception)
            {
                return null;
            }

            if (feed.Entries.Count <= 0)
            {
                return null;
            }

            return feed.Entries[0] as DocumentEntry;
        }

        /// <summary>
        /// Writes the content of one entry to destFilePath. It returns false, without sending any
        /// request, for folders, scripts, invalid ids or an entry with no content source, and it
        /// returns true once the bytes are written. An existing file at destFilePath is truncated
        /// by FileMode.Create. If the first attempt throws, it waits and tries once more, and an
        /// exception from the second attempt goes to the caller.
        /// </summary>
        public bool DownloadFile(DocumentEntry fileEntry, string destFilePath)
        {
            DocType docType = DocsBackupUtility.GetDocType(fileEntry.ResourceId);
            if (docType == DocType.Folder || docType == DocType.Script || docType == DocType.Invalid)
            {
                return false;
            }

            if (fileEntry.Content.Src == null)
            {
                return false;
            }

            GOAuthRequestFactory requestFactory = new GOAuthRequestFactory("apps", "PelveTra");
            requestFactory.ConsumerKey = GlobalVars.AppsDomain;
            requestFactory.ConsumerSecret = GlobalVars.ConsumerSecret;

            GoogleDocuments.DocumentsService docsService = new GoogleDocuments.DocumentsService("PelveTra");
            docsService.RequestFactory = requestFactory;

            string srcUri = fileEntry.Content.Src.Content;

            // Native document types are fetched with export format parameters that match the
            // extensions chosen by DocsBackupUtility.GetFileExtForGoogleFile (doc, jpeg, ppt,
            // xls). PDF and other file types keep the source URL as given. The parameters are
            // appended with '&', so this relies on the content URL already carrying a query
            // string.
            switch (docType)
            {
                case DocType.Document:
                    srcUri = srcUri + "&exportFormat=doc" + "&format=doc";
                    break;
                case DocType.Drawing:
                    srcUri = srcUri + "&exportFormat=jpeg";
                    break;
                case DocType.Presentation:
                    srcUri = srcUri + "&exportFormat=ppt";
                    break;
                case DocType.Spreadsheet:
                    srcUri = srcUri + "&exportFormat=xls";
                    break;
            }

            try
            {
                using (Stream input = docsService.Query(new Uri(srcUri)))
                {
                    using (Stream output = new FileStream(destFilePath, FileMode.Create))
                    {
                        int bufferSize = 2048;
                        int byteRead = 0;
                        byte[] buffer = new byte[bufferSize];
                        // Copies in 2048-byte chunks until Read returns 0, so a 5000-byte file is
                        // written as 2048, 2048 and 904 bytes.
                        while ((byteRead = input.Read(buffer, 0, bufferSize)) > 0)
                        {
                            output.Write(buffer, 0, byteRead);
                        }
                    }
                }
            }
            catch (Exception)
            {
                //Sometime the file content could be null, wait and try it again
                Random r = new Random();
                // Waits between 8001 and 8999 ms, since Next(1, 1000) excludes its upper bound,
                // before the single retry. The retry runs outside any try, so a second failure
                // propagates.
                int rand = r.Next(1, 1000);
                Thread.Sleep(8000 + rand);

                using (Stream input = docsService.Query(new Uri(srcUri)))
                {
                    using (Stream output = new FileStream(destFilePath, FileMode.Create))
                    {
                        int bufferSize = 2048;
                        int byteRead = 0;
                        byte[] buffer = new byte[bufferSize];
                        while ((byteRead = input.Read(buffer, 0, bufferSize)) > 0)
                        {
                            output.Write(buffer, 0, byteRead);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reports whether the account's metadata feed can be read. It returns false for a null or
        /// empty account, for any exception during the query, or for a feed with no entries, and
        /// true otherwise. Being static, it needs no UserProfile or DocsAPI instance.
        /// </summary>
        public static bool IsUserValid(string userAccount)
        {
            if (string.IsNullOrEmpty(userAccount))
            {
                return false;
            }

            GOAuthRequestFactory requestFactory = new GOAuthRequestFactory("apps", "PelveTra");
            requestFactory.ConsumerKey = GlobalVars.AppsDomain;
            requestFactory.ConsumerSecret = GlobalVars.ConsumerSecret;

            GoogleDocuments.DocumentsService docsService = new GoogleDocuments.DocumentsService("PelveTra");
            docsService.RequestFactory = requestFactory;

            MetadataQuery query = new MetadataQuery();
            query.Uri = new Uri("https://docs.google.com/feeds/metadata/" + HelperUtilities.UrlEncode(userAccount)
                + "?xoauth_requestor_id=" + HelperUtilities.UrlEncode(userAccount));

            try
            {
                MetadataFeed feed = docsService.Query(query);
                if (feed.Entries.Count == 0)
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
