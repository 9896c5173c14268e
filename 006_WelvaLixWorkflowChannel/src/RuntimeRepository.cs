using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.WindowsAzure.ServiceRuntime;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Configuration;
using System.Collections.Specialized;

namespace WelvaLix.WorkflowChannel
{
    /// <summary>
    /// Repository to store Xml reource.
    /// On Azure, the resource maybe stored at persisted storage.
    /// On WCF Client side, the resource maybe stored at local file system.
    /// 
    /// Format:
    /// RepositorySettingName -> [Xaml] -> [Uri Content] -> [Via Metadata]
    /// </summary>
    internal class RuntimeRepository
    {
        //  默认访问存储器的名称，用于保存第三方包引用的其它程序集
        public static string VirtualBridgesStorageContainerNameForAssemblies	= "WelvaLix.VirtualBridges.Storage.ContainerForAssemblies";
        //  设置环境所希望的存储器
        public static string VirtualBridgesStorageSettingName     = "WelvaLix.VirtualBridges.Storage.ConnectionString";

        // The bIsText flag tell the caller if the content is in plain text format
        // By default, the resource is stored in the plain text mode... but this might be a binary format
        internal static Resource GetResource(string settingName, string container, string name, 
            bool bIsText = true, string metadataName = "", Dictionary<string, string> originalQuery = null)
        {
            CloudBlockBlob blob = null;
            CloudBlobClient client = null;
            Resource resource = new Resource();
            NameValueCollection md = null;
            // location and xamlLocation are declared outside the try so the catch can report which
            // redirect was being followed when the failure happened.
            var location = string.Empty;
            var xamlLocation = string.Empty;
            // Both names are required because they form the blob path; this throw sits before the
            // try, so it reaches the caller as is and is not rewrapped.
            if (string.IsNullOrEmpty(container) || string.IsNullOrEmpty(name)) {
                throw new ArgumentNullException("Resource must have valid container and name arguments.");
            }
            try {
                // Has SAS credentials... WCF Client code is calling; a setting that the configuration
                // holds (app settings or the role's) names the storage too.
                if (settingName == RuntimeRepository.VirtualBridgesStorageSettingName || settingName == "UseDevelopmentStorage" || settingName.IndexOf('=') > 0
                    || GetConfigString(settingName) != null)
                {
                    // A SAS request needs both sig and sr in the caller's query; the blob is then
                    // addressed by URL alone, with no account key. If either is missing, the
                    // account named by settingName is used instead.
                    if ((originalQuery != null) && originalQuery.ContainsKey("sig") && originalQuery.ContainsKey("sr"))
                    {
                        if (originalQuery.ContainsKey("ns") && originalQuery.ContainsKey("repository"))
                        {
                            string fullAddress = string.Format("https://{0}.blob.core.windows.net/{1}/{2}?{3}",
                                originalQuery["ns"],
                                container,
                                name,
                                originalQuery["__fullQuery__"]);

                            // The client is taken from the blob, so later ~/ pointers and metadata
                            // paths resolve under the account named by ns.
                            blob = new CloudBlockBlob(new Uri(fullAddress));
                            client = blob.ServiceClient;
                        }
                        else
                            throw new Exception("Missing some parameters for this security driven query");
                    }
                    else
                    {
                        // Normal Reource request
                        // It depends on the configName passed to this routine and the consumer
                        // Azure code always pass the config name
                        // WCF Client code sometimes pass the connection string directly.
                        CloudStorageAccount credentials = GetCloudStorageAccount(settingName);
                        client = credentials.CreateCloudBlobClient();
                        // A container reference is built locally without contacting storage; a
                        // missing container or blob shows up when the download fails, and the
                        // catch then rewraps it.
                        CloudBlobContainer cachedContainer = client.GetContainerReference(container);
                        if (cachedContainer == null)
                            throw new Exception(string.Format("The Container '{0}' in the Repository doesn't exist",
                                container));

                        blob = cachedContainer.GetBlockBlobReference(name);
                        if (blob == null)
                            throw new Exception(string.Format("The resource '{0}/{1}' in the Repository doesn't exist",
                                container, name));
                    }

                    // Text mode reads the body as UTF-8 and may follow one pointer and one
                    // metadata redirect; binary mode does neither.
                    if (bIsText) {
                        // Get resource from the container of this app
                        var text = blob.DownloadText().TrimStart();
                        // check if it's a pointer to another storage account, more precisely other XAML
                        if (blob.Properties.ContentType == "text/plain" && (text.StartsWith("https://") || text.StartsWith("~/")))
                        {
                            xamlLocation = text;
                            md = blob.Metadata.ToNameValueCollection();
                            blob = text.StartsWith("~/") ? 
                                client.GetBlockBlobReference(text.Replace("~/", "")) : new CloudBlockBlob(new Uri(text));
                            // Only one hop is followed: the target's text becomes the body even if
                            // it is itself a pointer, and unlike the pointer text it is not
                            // trimmed.
                            resource.Body                   = blob.DownloadText();
                            // Via holds the target's address; Uri, set at the end, gets the same
                            // value, and Name, ContentType and Length also describe the target
                            // rather than the pointer.
                            resource.Via                    = blob.Uri;
                            // The pointer's location metadata decides where the returned metadata
                            // comes from; with no such entry, or an unrecognised value, the
                            // pointer's own metadata is kept.
                            if (md.AllKeys.Contains(WfHelper.MetadataLocation) && ! string.IsNullOrEmpty(md[WfHelper.MetadataLocation]))
                            {
                                location = md[WfHelper.MetadataLocation].Trim();
                                // 'remote', in any case, switches to the metadata of the target
                                // blob.
                                if (string.Compare(location, "remote", true) == 0)
                                {
                                    md = blob.Metadata.ToNameValueCollection();
                                }
                                else if (location.StartsWith("https://") || location.StartsWith("~/"))
                                {
                                    // Same address rules as the pointer. FetchAttributes is needed
                                    // because a fresh reference has no metadata until its
                                    // attributes are read from storage.
                                    var metadataBlob = location.StartsWith("~/") ? 
                                        client.GetBlockBlobReference(location.Replace("~/", "")) : new CloudBlockBlob(new Uri(location));
                                    
                                    metadataBlob.FetchAttributes();
                                    md = metadataBlob.Metadata.ToNameValueCollection();
                                }
                                else if (string.Compare(location, "user", true) == 0 && !string.IsNullOrEmpty(metadataName))
                                {
                                    //  这里的metadataName必须是完整URL
                                    location = metadataName;
                                    // 'user' reads metadata from the caller's metadataName, which
                                    // must be an absolute URL or new Uri throws. location is
                                    // overwritten so an error message shows that URL. When
                                    // metadataName is empty, 'user' is ignored.
                                    var metadataBlob = new CloudBlockBlob(new Uri(metadataName));
                                    metadataBlob.FetchAttributes();
                                    md = metadataBlob.Metadata.ToNameValueCollection();
                                }
                            }
                        } else {
                            resource.Body = text;
                            md = blob.Metadata.ToNameValueCollection();
                            if (md.AllKeys.Contains(WfHelper.MetadataLocation) && !string.IsNullOrEmpty(md[WfHelper.MetadataLocation]))
                            {
                                location = md[WfHelper.MetadataLocation].Trim();
                                if (location.StartsWith("https://") || location.StartsWith("~/"))
                                {
                                    var metadataBlob = location.StartsWith("~/") ?
                                        client.GetBlockBlobReference(location.Replace("~/", "")) : new CloudBlockBlob(new Uri(location));
                                    // As in the pointer branch, the redirected blob's attributes
                                    // must be fetched before its metadata can be read.
                                    metadataBlob.FetchAttributes();
                                    md = metadataBlob.Metadata.ToNameValueCollection();
                                }
                                else if (string.Compare(location, "user", true) == 0 && !string.IsNullOrEmpty(metadataName))
                                {
                                    //  这里的metadataName必须是完整URL
                                    location = metadataName;
                                    var metadataBlob = new CloudBlockBlob(new Uri(metadataName));
                                    metadataBlob.FetchAttributes();
                                    md = metadataBlob.Metadata.ToNameValueCollection();
                                }
                            }
                        }
                    }
                    else
                    {
                        // Binary Content
                        resource.Body   = blob.DownloadByteArray();
                        // Binary content, which WorkflowTransportElement requests for assemblies,
                        // gets no pointer or metadata redirect; Body holds a byte array.
                        md              = blob.Metadata.ToNameValueCollection();
                    }

                    resource.Name = blob.Name;
                    resource.ContentType    = blob.Properties.ContentType;
                    // A missing last-modified value becomes DateTimeOffset.MinValue. .DateTime
                    // drops the offset, so the stored value has Unspecified kind.
                    resource.LastModifiedUtc = blob.Properties.LastModified.GetValueOrDefault(DateTimeOffset.MinValue).DateTime;
                    resource.Length         = blob.Properties.Length;
                    resource.Metadata = md;
                    resource.Uri = blob.Uri;
                }

                // If settingName passes none of the checks above, no storage call is made and a
                // Resource with every property at its default is returned.
                return resource;
            }
            catch (Exception exception)
            {
				// Only the first two ';' boundaries split, so a third pair keeps the rest of the
				// string in its value. For example,
				// 'DefaultEndpointsProtocol=https;AccountName=acct;AccountKey=k' yields acct, and
				// a plain setting name yields '?'.
				Dictionary<string, string> props = settingName.Split(new[] { ';' }, 3, StringSplitOptions.RemoveEmptyEntries)
					.Select(t => t.Split(new[] { '=' }, 2))
					.Where(keyvalue => keyvalue.Length == 2)
					.ToDictionary(keyvalue => keyvalue[0].Trim(), keyvalue => keyvalue[1].Trim());
                string accountName      = props.ContainsKey("AccountName") ? props["AccountName"] : "?";
                // 如果指定了XAML路径，或者config文件路径，则指出都有哪些
                if (! string.IsNullOrEmpty(xamlLocation) || !string.IsNullOrEmpty(location))
                {
                    //  这里要排除url中带的token。
                    xamlLocation   = Regex.Split(xamlLocation, "&sig=")[0];
                    location        = Regex.Split(location, "&sig=")[0];
                    throw new Exception(string.Format(
                     "GetResource failed for [name={0}, container={1}, storage={2}, xamlLoc={3}, metadataLoc={4}]. Reason = {5}",
                     name, container, accountName, xamlLocation, location, exception.Message));
                }
                // Without redirect locations the shorter message is used; in both cases the new
                // exception carries only the original message text.
                throw new Exception(string.Format("GetResource name={0}, container={1} from storage={2} failed. Reason = {3}", name, container, accountName, exception.Message));
            }
        }

        // Put the management routine here for easy to use
        internal static CloudStorageAccount GetCloudStorageAccount(string configurationName)
        {
            // A value with '=' after its first character is taken as a connection string, e.g.
            // 'UseDevelopmentStorage=true'; anything else is a setting name looked up through
            // GetConfigString.
            if(string.IsNullOrEmpty(configurationName))
                throw new ArgumentNullException("configurationName");

            // if configurationName is a pair of "name=value", probably used as a key
            if (configurationName.IndexOf('=') > 0)
                return CloudStorageAccount.Parse(configurationName);

            // A setting that is missing or empty throws NullReferenceException naming it, and
            // Parse throws for a value that is not a valid connection string.
            string account = GetConfigString(configurationName, null);

            if (String.IsNullOrEmpty(account))
                throw new NullReferenceException(string.Format("The config value of '{0}' is null or empty", configurationName));

            return CloudStorageAccount.Parse(account);
        }

        // Load a string configure Value
        internal static string GetConfigString(string configName, string defaultName = null)
        {
            // App settings win over the role configuration, even when the app setting's value is
            // empty.
            if (ConfigurationManager.AppSettings.AllKeys.Contains(configName))
                return ConfigurationManager.AppSettings.Get(configName);
            else
            {
                try
                {
                    // Any exception from the role lookup is swallowed and defaultName returned, so
                    // GetResource reads a null result as 'no such setting'.
                    return RoleEnvironment.GetConfigurationSettingValue(configName);
                }
                catch
                {
                    return defaultName;
                }
            }
        }
    }
}
