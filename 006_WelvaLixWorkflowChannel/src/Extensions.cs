using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Collections.Specialized;
using System.Text;
using System.Linq;

namespace WelvaLix.WorkflowChannel
{
    internal static class CloudBlobClientExtension
    {
        // 获得绝对URI
        public static CloudBlockBlob GetBlockBlobReference(this CloudBlobClient client, string blobAddress)
        {
            // Builds a block blob reference from a path relative to the account, reusing the
            // client's credentials.
            return new CloudBlockBlob(AppendPathToUri(client.BaseUri, blobAddress, client.DefaultDelimiter), client.Credentials);
        }

        // 必须使用这个方法，直接追加URI不行
        public static Uri AppendPathToUri(Uri uri, string relativeOrAbsoluteUri, string sep)
        {
            Uri absoluteUri;
            // if you create the functionality of 
            // returning BlockBlobs directly from BlobContainers, 
            // whereby one would pass just the blob name (like “completereplay.wmv”) in the Create function, 
            // and it would automatically resolve it to the full address (“https://[account-name.].../completereplay.wmv”). 
            // This would otherwise require string concatenation before the Create call.
            // http://social.msdn.microsoft.com/Forums/en-US/windowsazureconduct/thread/13b3408c-f6f0-4b0d-9061-74f621bb6ed9
            if (Uri.TryCreate(relativeOrAbsoluteUri, UriKind.Absolute, out absoluteUri) && (absoluteUri.Scheme == "http" || absoluteUri.Scheme == "https")) {
                // An absolute URL under this account is returned unchanged, keeping any query it
                // carries.
                if (uri.IsBaseOf(absoluteUri)) {
                    // If the relative URI we get is the absolute URL of the same storage account, return it as is
                    return absoluteUri;
                } else {
                    // If the relative URI we get is the absolute URL of a different storage account, then use its path
                    return new Uri(uri, absoluteUri.AbsolutePath);
                }
            } else {
                UriBuilder separatedUriBuilder = new UriBuilder(uri);
                string relativeEscapedUri = null;
                // Adds the separator only when the base path lacks it, so "c/b" on base path "/"
                // becomes "/c/b".
                if (separatedUriBuilder.Path.EndsWith(sep)) {
                    relativeEscapedUri = relativeOrAbsoluteUri;
                } else {
                    relativeEscapedUri = sep + relativeOrAbsoluteUri;
                }

                separatedUriBuilder.Path = separatedUriBuilder.Path + Uri.EscapeUriString(relativeEscapedUri);

                return separatedUriBuilder.Uri;
            }
        }      
    }

    // generic IO extensions
    internal static class CloudBlockBlobExtension {
        public static string DownloadText(this CloudBlockBlob blob)
        {
            using (var ms = new MemoryStream())
            {
                using (var sr = new StreamReader(ms, Encoding.UTF8))
                {
                    // The reader is created before download but reads nothing until the stream is
                    // rewound.
                    blob.DownloadToStream(ms);
                    ms.Position = 0;
                    return sr.ReadToEnd();
                }
            }
        }

        public static byte[] DownloadByteArray(this CloudBlockBlob blob)
        {
            using (var ms = new MemoryStream())
            {
                blob.DownloadToStream(ms);
                ms.Position = 0;
                return ms.ToArray();
            }
        }
    }

    // called only internally
    internal static class DictionaryExtensions
    {
        /// <summary>
        /// Duplicate keys cannot occur from a dictionary; a null value throws
        /// NullReferenceException on ToString.
        /// </summary>
        public static NameValueCollection ToNameValueCollection(this IDictionary<string, string> dictionary)
        {
            NameValueCollection nvc = new NameValueCollection();
            foreach (KeyValuePair<string, string> keyvalue in dictionary)
                nvc.Add(keyvalue.Key, keyvalue.Value.ToString());
            return nvc;
        }
    }
}
