/*
 * Asynchronous workflow activity that sends one HTTP request and returns the response.
 * BeginExecute builds a new HttpClient with the configured timeout and creates the request from
 * AddressUri, Method, Content and optional Headers. It then emits a custom tracking record and
 * starts SendAsync, wrapped by ToAPM for the workflow's Begin/End pattern. EndExecute reads the
 * completed task's result and rethrows the inner exception of a failed send.
 */
using System;
using System.Activities;
using System.Activities.Tracking;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;

namespace WelvaLix.MessageMediationActivityLibrary {
  public sealed class SendHttpRequest : AsyncCodeActivity<HttpResponseMessage> {

    [DefaultValue(null)]
    [RequiredArgument]
    [Category("Input")]
    public InArgument<string> AddressUri { get; set; }

    [RequiredArgument]
    [Category("Input")]
    [DefaultValue(null)]
    public InArgument<System.Net.Http.HttpContent> Content { get; set; }

    [DefaultValue(null)]
    [Category("Input")]
    public InArgument<NameValueCollection> Headers { get; set; }

    [Category("Input")]
    public HttpMethods Method { get; set; }

    public TimeSpan Timeout { get; set; }

    public SendHttpRequest() {
      // HttpClient's own default is also 100 seconds; setting it here makes the value visible and
      // editable on the activity.
      this.Timeout = TimeSpan.FromSeconds(100.0);
    }

    protected override void CacheMetadata(CodeActivityMetadata metadata) {
      var contentArgument = new RuntimeArgument("Content", typeof(HttpContent), ArgumentDirection.In, true);
      metadata.Bind(Content, contentArgument);

      var addressUriArgument = new RuntimeArgument("AddressUri", typeof(String), ArgumentDirection.In, true);
      metadata.Bind(AddressUri, addressUriArgument);

      // The false flag makes Headers optional, unlike AddressUri and Content.
      var headerArgument = new RuntimeArgument("Headers", typeof(NameValueCollection), ArgumentDirection.In, false);
      metadata.Bind(Headers, headerArgument);

      metadata.SetArgumentsCollection(new Collection<RuntimeArgument> { addressUriArgument, contentArgument, headerArgument });
    }


    protected override IAsyncResult BeginExecute(AsyncCodeActivityContext context, AsyncCallback callback, object state) {

      var httpClient = new HttpClient {
        Timeout = this.Timeout
      };

      httpClient.BaseAddress = new Uri(AddressUri.Get(context));
      var httpRequest = new HttpRequestMessage(new HttpMethod(this.Method.ToString()), AddressUri.Get(context));

      httpRequest.Content = Content.Get(context);

      if (Headers != null && Headers.Get(context) != null) {
        var headers = Headers.Get(context);
        foreach (var item in headers.Keys) {
          // Each value comes from the NameValueCollection indexer, which joins repeated values for
          // a key with commas. HttpRequestHeaders.Add rejects content headers such as
          // Content-Type, which belong on the Content object.
          httpRequest.Headers.Add(item.ToString(), headers[item.ToString()]);
        }
      }

      var trackingRecord = new CustomTrackingRecord(httpRequest.Method + " " + httpRequest.RequestUri.AbsoluteUri.Split('?')[0], TraceLevel.Verbose);
      trackingRecord.Data.Add("_Param1", httpRequest.Content == null ? (long?)0L : httpRequest.Content.Headers.ContentLength);
      trackingRecord.Data.Add("_Param2", Uri.UnescapeDataString(httpRequest.RequestUri.Query));
      trackingRecord.Data.Add("RequestUri", httpRequest.RequestUri);
      trackingRecord.Data.Add("Request", httpRequest.ToString());
      context.Track(trackingRecord);

      // ResponseContentRead makes the task complete only after the whole response body is
      // buffered.
      return httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseContentRead).ToAPM(callback, state);
    }

    protected override HttpResponseMessage EndExecute(AsyncCodeActivityContext context, IAsyncResult result) {
      try {
        // The cast relies on ToAPM having returned the Task itself as the IAsyncResult.
        var task = (Task<HttpResponseMessage >) result;
        return task.Result;
      }
      catch (AggregateException ae) {
        // Task.Result wraps failures in AggregateException; its first inner exception is rethrown,
        // so callers see the HTTP or timeout error directly.
        throw ae.InnerException;
      }
    }


  }
}
