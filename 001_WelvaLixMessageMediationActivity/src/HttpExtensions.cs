/*
 * Chainable header helpers for HttpContent and HttpHeaders, response creation linked to a request,
 * and synchronous POSTs with an optional WRAP access token. The SendMessage overloads reduce a
 * Message, an XElement or a byte array to ByteArrayContent with a content type. The last overload
 * then posts it and blocks for the response. GetAcsToken posts issuer name, key and scope as a
 * form to a WRAP endpoint and returns the raw token, which SendMessage URL-decodes into the
 * Authorization header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Channels;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace WelvaLix.MessageMediationActivityLibrary
{
    public static class HttpExtensions
    {

        # region HttpContent
        public static HttpContent AddHeader(this HttpContent content, string name, string value)
        {
            // Content headers are validated by name and value: a request-only header such as
            // "Authorization" or an invalid value makes Add throw.
            content.Headers.Add(name, value);
            return content;
        }

        public static HttpContent AddHeader(this HttpContent content, string name, IEnumerable<string> values)
        {
            content.Headers.Add(name, values);
            return content;
        }

        public static HttpContent AddHeader(this HttpContent content, System.Collections.Specialized.NameValueCollection collection)
        {
            // Enumerating yields keys, and the indexer joins multiple values with commas, so key
            // "a" holding x and y is added as the single value "x,y".
            foreach (string key in collection)
            {
                content.Headers.Add(key, collection[key]);
            }
            return content;
        }

        public static HttpContent RemoveHeader(this HttpContent content, string name)
        {
            // Removal only happens when the header is present; an absent name leaves the content
            // unchanged.
            if (content.Headers.Contains(name))
            {
                content.Headers.Remove(name);
            }
            return content;
        }
        # endregion

        #region HttpHeaders
        public static HttpHeaders AddHeader(this HttpHeaders headers, string name, string value)
        {
            headers.Add(name, value);
            return headers;
        }

        public static HttpHeaders AddHeader(this HttpHeaders headers, string name, IEnumerable<string> values)
        {
            headers.Add(name, values);
            return headers;
        }

        public static HttpHeaders AddHeader(this HttpHeaders headers, System.Collections.Specialized.NameValueCollection collection)
        {
            foreach (string key in collection)
            {
                headers.Add(key, collection[key]);
            }
            return headers;
        }


        public static HttpHeaders RemoveHeader(this HttpHeaders headers, string name)
        {
            if (headers.Contains(name))
            {
                headers.Remove(name);
            }
            return headers;
        }
        #endregion

        #region HttpResponseMessage
        /// <summary>
        /// Returns the text "(null)" instead of throwing when there is no response or it carries no
        /// request; otherwise returns the request's own text, which lists method, URI and headers.
        /// </summary>
        public static string ShowRequest(this HttpResponseMessage response)
        {
            if (response == null || response.RequestMessage == null)
            {
                return "(null)";
            }
            return response.RequestMessage.ToString();
        }
        #endregion

        #region HttpRequestMessage

        public static HttpResponseMessage CreateResponse(this HttpRequestMessage request)
        {
            if (request == null)
                throw new ArgumentNullException("request");
            // Sets RequestMessage so that ShowRequest can later describe the request; the status
            // defaults to 200 OK.
            return new HttpResponseMessage() { RequestMessage = request };
        }

        public static HttpResponseMessage CreateResponse(this HttpRequestMessage request, HttpStatusCode statusCode)
        {
            if (request == null)
                throw new ArgumentNullException("request");
            return new HttpResponseMessage(statusCode) { RequestMessage = request };
        }
        #endregion

        #region HttpClient
        public static HttpResponseMessage SendMessage(this HttpClient client, string address, Message message, string token = null, string contentType = @"application/soap+xml")
        {
            return client.SendMessage(address, message.GetMessageBytes(), token, contentType);
        }

        public static HttpResponseMessage SendMessage(this HttpClient client, string address, XElement payload, string token = null, string contentType = @"application/soap+xml")
        {
            // ToString gives the element indented and without an XML declaration, and the text is
            // sent as UTF-8.
            return client.SendMessage(address, Encoding.UTF8.GetBytes(payload.ToString()), token, contentType);
        }

        public static HttpResponseMessage SendMessage(this HttpClient client, string address, byte[] messageBytes, string token = null, string contentType = @"application/soap+xml")
        {
            HttpContent content = new ByteArrayContent(messageBytes);
            // Parse throws a FormatException if contentType is not a valid media type.
            content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(contentType);
            return client.SendMessage(address, content, token);
        }

        public static HttpResponseMessage SendMessage(this HttpClient client, string address, HttpContent content, string token = null)
        {
            // Always a POST. A relative address is resolved against the client's BaseAddress.
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, address);
            request.Content = content;
            if (!string.IsNullOrEmpty(token))
            {
                // The token is URL-decoded first, so "abc%3d" is sent as WRAP access_token="abc=".
                // A null or empty token, such as the null from a failed GetAcsToken, sends no
                // Authorization header.
                request.Headers.AddHeader("Authorization", "WRAP access_token=\"" + HttpUtility.UrlDecode(token) + "\"");
            }
            // Result blocks the calling thread until the response arrives, and failures surface
            // wrapped in an AggregateException.
            return client.SendAsync(request).Result;
        }


        public static string GetAcsToken(this HttpClient client, string configString, string appliesToAddress)
        {
            // The configuration string is split on ';' and must provide AccountName and AccountKey
            // entries.
            var settings = configString.ToDictionary(';');
            return client.GetAcsToken(settings["AccountName"], settings["AccountKey"], appliesToAddress);
        }

        public static string GetAcsToken(this HttpClient client, string issuerName, string issuerKey, string appliesToAddress)
        {
            // The form carries the WRAP v0.9 fields: issuer name, issuer key and the address the
            // token applies to.
            var body = new List<KeyValuePair<string, string>>() 
            {
                new KeyValuePair<string,string>("wrap_name", issuerName), 
                new KeyValuePair<string,string>("wrap_password", issuerKey), 
                new KeyValuePair<string,string>("wrap_scope", appliesToAddress)
            };
            var formContent = new FormUrlEncodedContent(body);
            var response = client.PostAsync("WRAPv0.9/", formContent).Result;
            if (response.IsSuccessStatusCode)
            {
                string content = response.Content.ReadAsStringAsync().Result;
                // Single throws unless exactly one "wrap_access_token=" pair exists. Its value is
                // returned still URL-encoded:
                // "wrap_access_token=abc%3d&wrap_access_token_expires_in=600" gives "abc%3d".
                return content.Split('&').Single(value => value.StartsWith("wrap_access_token=", StringComparison.OrdinalIgnoreCase)).Split('=')[1];
            }
            else
                return null;
        }

        # endregion

        /// <summary>
        /// Non-extension overloads that create and dispose their own HttpClient for the token
        /// request.
        /// </summary>
        public static string GetAcsToken(string acsAddress, string configString, string appliesToAddress)
        {
            var settings = configString.ToDictionary(';');
            return GetAcsToken(acsAddress, settings["AccountName"], settings["AccountKey"], appliesToAddress);
        }

        public static string GetAcsToken(string acsAddress, string issuerName, string issuerKey, string appliesToAddress)
        {
            using (var client = new HttpClient())
            {
                // The client is disposed when the using block ends, after the token has been read.
                client.BaseAddress = new Uri(acsAddress + "/WRAPV0.9");
                return client.GetAcsToken(issuerName, issuerKey, appliesToAddress);
            }
        }

    }
}
