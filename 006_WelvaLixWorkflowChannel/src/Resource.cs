/*
 * Holds one resource fetched from blob storage: its name, content type, length, body (text or byte
 * array), last-modified time, metadata, its address and the address reached through a pointer.
 */
using System;
using System.Collections.Specialized;

namespace WelvaLix.WorkflowChannel
{
    public class Resource
    {
        public string Name                  { get; set; }
        public string ContentType           { get; set; }
        public long Length                  { get; set; }
        public dynamic Body                 { get; set; }
        public DateTime LastModifiedUtc     { get; set; }
        public NameValueCollection Metadata { get; set; }
        public Uri Uri                      { get; set; }
        public Uri Via                      { get; set; }
    }
}
