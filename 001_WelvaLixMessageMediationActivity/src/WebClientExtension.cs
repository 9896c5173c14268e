/*
 * Chainable header addition for WebClient, and an upload of a string as a block blob by HTTP PUT.
 */
using System.Net;

namespace WelvaLix.MessageMediationActivityLibrary
{
    public static class WebClientExtension
    {
        public static WebClient AddHeader(this WebClient client, string name, string value)
        {
            client.Headers.Add(name, value);
            return client;
        }

        public static string ToBlob(this WebClient client, string address, string blobContent)
        {
            // Sets XML content type, storage service version and block-blob headers on the client,
            // then PUTs the text and returns the response body as a string.
            client.Headers[HttpRequestHeader.ContentType] = "text/xml";
            client.Headers["x-ms-version"] = "2012-02-12";
            client.Headers["x-ms-blob-type"] = "BlockBlob";
            return client.UploadString(address, "PUT", blobContent);
        }
    }
}
