/*
 * HTTP verbs that SendHttpRequest can use, each carrying its meaning as Description text.
 * SendHttpRequest turns the chosen member into the request method through ToString, so member
 * names must stay spelled exactly as the upper-case verb they send.
 */
using System.ComponentModel;

namespace WelvaLix.MessageMediationActivityLibrary {

  public enum HttpMethods {
    /// <summary>
    /// GET is first and so has the value 0, which makes it the method used when Method is never
    /// set.
    /// </summary>
    [Description("The GET method requests a representation of the specified resource")]
    GET,
    [Description("The POST method is used to submit an entity to the specified resource, often causing a change in state or side effects on the server.")]
    POST,
    [Description("The PUT method requests that the enclosed entity be stored under the supplied Request-URI. If the Request-URI refers to an already existing resource, the enclosed entity SHOULD be considered as a modified version of the one residing on the origin server. ")]
    PUT,
    [Description("The DELETE method requests that the origin server delete the resource identified by the Request-URI ")]
    DELETE,
    [Description("The HEAD method is identical to GET except that the server does not return any data in the message body, but only the headers.")]
    HEAD,
    [Description("The OPTIONS method represents a request for information about the communication options available on the request/response chain identified by the Request-URI.")]
    OPTIONS,
    [Description("The CONNECT method is reserved for use with a proxy that can change to being an SSL tunnel.")]
    CONNECT,
    [Description("The TRACE method is used to perform a message loop-back test")]
    TRACE
  }
}
