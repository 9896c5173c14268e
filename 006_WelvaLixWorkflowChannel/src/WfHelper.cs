/*
 * Runs a XAML workflow activity, loaded from a repository, as the handler of a service message.
 * PreProcessing reads parameters from the request's query string, fetches the named resource,
 * checks credentials against its metadata, loads the activity and builds its input arguments.
 * CreateWorkflowApplication and WorkflowInvoker both start from that result and can attach a
 * tracking participant annotated with the activity name and an id read from the request headers.
 * The application from CreateWorkflowApplication is not started here: the caller runs it through
 * Run, or asynchronously and then passes the IAsyncResult to EndRun. Every path turns the
 * '_outMessage' output into the reply or builds a 'Workflow' fault message.
 */
using System;
using System.Activities;
using System.Activities.Tracking;
using System.Activities.XamlIntegration;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IdentityModel.Tokens;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Xml.Linq;
using System.ServiceModel.Security;

namespace WelvaLix.WorkflowChannel
{
    public class WfHelper
    {
		/// <summary>
		/// Argument names and metadata keys shared by all methods. The loaded activity must declare
		/// the first two as properties. '_metadata' receives a copy of the resource metadata, and
		/// the remaining names are keys looked up in that metadata.
		/// </summary>
		public static String InArgumentName = "_inMessage";
		public static String OutArgumentName = "_outMessage";
		public static String InMetadataArgumentName = "_metadata";
		public static String TrackingProfileName = "_trackingProfileName";
		public static String MetadataLocation = "_metadataLocation";
		public static String Username = "_username";
		public static String Password = "_password";
		public static String UrlQuery = "_urlQuery";

        /// <summary>
        /// Builds the application without starting it. Every handler closes over the xaml name so
        /// its trace lines identify the workflow. A Completed handler assigned later by Run or
        /// EndRun replaces the one set here.
        /// </summary>
        public static WorkflowApplication CreateWorkflowApplication(Message message, string repositorySettingName, TrackingParticipant trackingParticipent)
        {
            var preprocessed = PreProcessing(message, repositorySettingName, trackingParticipent);
            string name = preprocessed.name;
            var wfApp = new WorkflowApplication(preprocessed.activity, preprocessed.inputs);
            
            if (trackingParticipent != null && trackingParticipent.TrackingProfile != null)
            {
                wfApp.Extensions.Add(trackingParticipent);

                // Only the first query whose exact type is WorkflowInstanceQuery is annotated. The
                // profile object is changed in place, so the ContainsKey checks overwrite values
                // left by an earlier call instead of letting Add throw on a duplicate key.
                var workflowInstanceQuery = trackingParticipent.TrackingProfile.Queries.FirstOrDefault(q => q.GetType() == typeof(WorkflowInstanceQuery));
                if (workflowInstanceQuery != null)
                {
                    if (workflowInstanceQuery.QueryAnnotations.ContainsKey("__activityName")) workflowInstanceQuery.QueryAnnotations["__activityName"] = name;
                    else workflowInstanceQuery.QueryAnnotations.Add("__activityName", name);

                    var ticketId = GetTicketId(message);
                    if (!String.IsNullOrEmpty(ticketId))
                    {
                        if (workflowInstanceQuery.QueryAnnotations.ContainsKey("__ticketID")) workflowInstanceQuery.QueryAnnotations["__ticketID"] = ticketId;
                        else workflowInstanceQuery.QueryAnnotations.Add("__ticketID", ticketId);
                    }
                }
            }


            wfApp.Idle = (WorkflowApplicationIdleEventArgs e) =>
            {
                Trace.TraceInformation("[{0}] Worfklow '{1}' Idle", e.InstanceId, name);
            };

            wfApp.Completed = (e) =>
            {
                Trace.TraceInformation("[{0}] Worfklow '{1}' Completed, state = {2}", e.InstanceId, name, e.CompletionState.ToString());
                if (e.Outputs != null && e.Outputs.Count > 0)
                {
                    foreach (var kv in e.Outputs)
                    {
                        Trace.TraceInformation("  {0} = {1}", kv.Key, kv.Value == null ? "(null)" : kv.Value.ToString());
                    }
                }
            };

            wfApp.OnUnhandledException = (e) =>
            {
                Trace.TraceInformation("[{0}] Worfklow '{1}' UnhandledException '{2}'", e.InstanceId, name, e.UnhandledException.Message);
                // Terminate ends the instance. Run and EndRun then see the Faulted completion
                // state and build their fault from TerminationException.
                return UnhandledExceptionAction.Terminate;
            };

            wfApp.Aborted = (e) =>
            {
                Trace.TraceInformation("[{0}] Worfklow '{1}' Aborted, reason = {2}", e.InstanceId, name, e.Reason);
            };

            return wfApp;
        }

        /// <summary>
        /// Completes an asynchronous run. Both the WorkflowApplication and the original request are
        /// read from non-public members of the result and its AsyncState, because only the
        /// IAsyncResult is passed in.
        /// </summary>
        public static Message EndRun(IAsyncResult result)
        {
            ManualResetEvent completed = new ManualResetEvent(false);
            Message message = null;
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;

            // The Instance property is declared on the base type of the nested RunAsyncResult
            // type, so it is looked up there and read from the result.
            Type runAsyncResultType = typeof(WorkflowApplication).GetNestedType("RunAsyncResult", flags);
            
            var wfa = runAsyncResultType.BaseType.GetProperty("Instance", flags).GetValue(result, null) as WorkflowApplication;

            // AsyncState must carry an 'Rpc' field holding a ProxyRpc. Its Request message
            // supplies only the version and action used for fault and empty replies.
            object proxyRpc = result.AsyncState.GetType().GetField("Rpc", flags).GetValue(result.AsyncState);

            FieldInfo proxyRpcRequest = Type.GetType("System.ServiceModel.Dispatcher.ProxyRpc, System.ServiceModel, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089").GetField("Request", flags);
            var request = proxyRpcRequest.GetValue(proxyRpc) as Message;
            
            // Replaces any earlier Completed handler. The handler fills the captured message, and
            // the wait below reads it.
            wfa.Completed = (e) =>
            {
                if (e.CompletionState == ActivityInstanceState.Faulted)
                {
                    // The reply action is the request action plus "Response"; for example,
                    // "urn:a/Op" becomes "urn:a/OpResponse".
                    message = Message.CreateMessage(request.Version, MessageFault.CreateFault(new FaultCode("Workflow"), e.TerminationException.Message), request.Headers.Action + "Response");
                    Trace.TraceInformation("[{0}] Workflow faulted, reason = {1}", wfa.Id, e.TerminationException.Message);
                }
                else if (e.CompletionState == ActivityInstanceState.Canceled)
                {
                    message = Message.CreateMessage(request.Version, MessageFault.CreateFault(new FaultCode("Workflow"), "Workflow has been canceled"), request.Headers.Action + "Response");
                    Trace.TraceInformation("[{0}] Workflow has been canceled", wfa.Id);
                }
                else if (e.CompletionState == ActivityInstanceState.Closed)
                {
                    Trace.TraceInformation("[{0}] Workflow has been completed", wfa.Id);
                    if (e.Outputs != null && e.Outputs.Count > 0)
                    {
                        foreach (var kv in e.Outputs)
                        {
                            Trace.TraceInformation("  {0} = {1}", kv.Key, kv.Value == null ? "(null)" : kv.Value.ToString());
                        }

                        if (e.Outputs.ContainsKey(WfHelper.OutArgumentName) && e.Outputs[WfHelper.OutArgumentName] != null)
                        {
                            message = e.Outputs[WfHelper.OutArgumentName] as Message;
                        }
                        else
                        {
                            message = Message.CreateMessage(request.Version, request.Headers.Action + "Response");
                        }
                    }
                    else
                    {
                        // Unlike outputs that exist but lack '_outMessage', which give an empty
                        // reply, no outputs at all give a fault here.
                        message = Message.CreateMessage(request.Version, MessageFault.CreateFault(new FaultCode("Workflow"), "Missing '_outMessage' argument"), request.Headers.Action + "Response");
                    }
                }
                else return;

                completed.Set();
            };

            wfa.EndRun(result);

            // Waits at most 10 seconds and ignores the result of WaitOne. If the workflow has not
            // completed by then, null is returned.
            completed.WaitOne(10000);
            return message;
        }

        /// <summary>
        /// Runs a prepared application and blocks until its Completed handler has built the reply.
        /// It throws TimeoutException if completion does not arrive within the timeout.
        /// </summary>
        public static Message Run(WorkflowApplication wfa, TimeSpan timeout, Message request)
        {

            ManualResetEvent completed = new ManualResetEvent(false);
            Message message = null;

            wfa.Completed = (e) =>
            {
                if (e.CompletionState == ActivityInstanceState.Faulted)
                {
                    message = Message.CreateMessage(request.Version, MessageFault.CreateFault(new FaultCode("Workflow"), e.TerminationException.Message), request.Headers.Action + "Response");
                }
                else if (e.CompletionState == ActivityInstanceState.Canceled)
                {
                    message = Message.CreateMessage(request.Version, MessageFault.CreateFault(new FaultCode("Workflow"), "Workflow has been canceled"), request.Headers.Action + "Response");
                }
                else if (e.CompletionState == ActivityInstanceState.Closed)
                {
                    Trace.TraceInformation("[{0}] Workflow has been completed", wfa.Id);

                    // All conditions are checked in one test, so no outputs, a missing
                    // '_outMessage' or a null '_outMessage' all give an empty reply rather than a
                    // fault.
                    if (e.Outputs != null && e.Outputs.Count > 0 && e.Outputs.ContainsKey(WfHelper.OutArgumentName) && e.Outputs[WfHelper.OutArgumentName] != null)
                    {
                        message = e.Outputs[WfHelper.OutArgumentName] as Message;
                    }
                    else
                    {
                        message = Message.CreateMessage(request.Version, request.Headers.Action + "Response");
                    }
                }
                else return;

                completed.Set();
            };

            // Run(timeout) returns once execution is scheduled. Completion is observed only
            // through the handler above.
            wfa.Run(timeout);

            // WaitOne rejects a TimeSpan longer than Int32.MaxValue milliseconds, so
            // TimeSpan.MaxValue is mapped to an infinite wait.
            if (!completed.WaitOne(timeout == TimeSpan.MaxValue ? Timeout.InfiniteTimeSpan : timeout))
                throw new TimeoutException(string.Format("[{0}] The workflow has not completed within {1}", wfa.Id, timeout));
            return message;
        }

        /// <summary>
        /// Executes the workflow synchronously on the calling thread. Tracking is set up the same
        /// way as in CreateWorkflowApplication.
        /// </summary>
        public static Message WorkflowInvoker(Message message, string repositorySettingName, TimeSpan timeout, TrackingParticipant trackingParticipent)
        {
            var preprocessed = PreProcessing(message, repositorySettingName, trackingParticipent);
            string name = preprocessed.name;
            var invoker = new WorkflowInvoker(preprocessed.activity);

            if (trackingParticipent != null && trackingParticipent.TrackingProfile != null)
            {
                invoker.Extensions.Add(trackingParticipent);

                var workflowInstanceQuery = trackingParticipent.TrackingProfile.Queries.FirstOrDefault(q => q.GetType() == typeof(WorkflowInstanceQuery));
                if (workflowInstanceQuery != null)
                {
                    if (workflowInstanceQuery.QueryAnnotations.ContainsKey("__activityName")) workflowInstanceQuery.QueryAnnotations["__activityName"] = name;
                    else workflowInstanceQuery.QueryAnnotations.Add("__activityName", name);

                    var ticketId = GetTicketId(message);
                    if (!String.IsNullOrEmpty(ticketId))
                    {
                        if (workflowInstanceQuery.QueryAnnotations.ContainsKey("__ticketID")) workflowInstanceQuery.QueryAnnotations["__ticketID"] = ticketId;
                        else workflowInstanceQuery.QueryAnnotations.Add("__ticketID", ticketId);
                    }
                }
            }

            // No fault message is built here for a failing or overdue workflow. Whatever Invoke
            // throws reaches the caller.
            var result = invoker.Invoke(preprocessed.inputs, timeout);

            Trace.TraceInformation("WorkflowInvoker '{0}' has been completed", name);

            Message outMessage = null;

            if (result != null && result.Count > 0)
            {
                foreach (var kv in result)
                {
                    Trace.TraceInformation("  {0} = {1}", kv.Key, kv.Value == null ? "(null)" : kv.Value.ToString());
                }

                if (result.ContainsKey(OutArgumentName) && result[OutArgumentName] != null)
                {
                    outMessage = result[OutArgumentName] as Message;
                }
                else
                {
                    outMessage = Message.CreateMessage(message.Version, message.Headers.Action + "Response");
                }
            }
            else
            {
                // No outputs at all yield a fault, matching EndRun.
                outMessage = Message.CreateMessage(message.Version, MessageFault.CreateFault(new FaultCode("Workflow"), "Missing '_outMessage' argument"), message.Headers.Action + "Response");
            }

            return outMessage;
        }

        /// <summary>
        /// Collects the query string and parses it into a dictionary. It throws when no source
        /// gives a query or when an entry is malformed.
        /// </summary>
        private static Dictionary<String, String> GetQuery(Message message)
        {
            String query = String.Empty;

            // Entering a scope with a null context clears OperationContext.Current until the scope
            // is disposed. When there is no current context, no scope is created and the code
            // below skips to the message headers.
            using (var context = OperationContext.Current == null ? null : new OperationContextScope((OperationContext)null))
            {
                var bindingFlags = BindingFlags.NonPublic | BindingFlags.Instance;
                // The scope's non-public originalScope holds the context that was current before,
                // and its originalContext supplies the incoming properties.
                var originalScope = context?.GetType().GetField("originalScope", bindingFlags)?.GetValue(context);
                if (originalScope != null)
                {
                    var originalContext = originalScope.GetType().GetField("originalContext", bindingFlags).GetValue(originalScope) as OperationContext;
                    if (originalContext != null)
                    {
                        // Sources are tried in order: the HTTP request query string, then the
                        // IncomingVia URI, then the Via URI. The leading '?' is trimmed from URIs.
                        if (originalContext.IncomingMessageProperties.ContainsKey("httpRequest"))
                            query = (originalContext.IncomingMessageProperties["httpRequest"] as HttpRequestMessageProperty).QueryString;
                        else if (originalContext.IncomingMessageProperties.ContainsKey("IncomingVia"))
                            query = (originalContext.IncomingMessageProperties["IncomingVia"] as Uri).Query.Trim('?');
                        else if (originalContext.IncomingMessageProperties.ContainsKey("Via"))
                            query = (originalContext.IncomingMessageProperties["Via"] as Uri).Query.Trim('?');
                    }
                }
            }

            if (String.IsNullOrEmpty(query))
            {
                // Next falls back to the To address of the message. If that is still empty, a
                // string header named "query" is used.
                query = message.Headers.To.Query.Trim('?');
            }

            if (String.IsNullOrEmpty(query))
            {
                var index = message.Headers.FindHeader("query", "urn:welvalix/2014/wf");
                if (index >= 0)
                    query = message.Headers.GetHeader<string>(index);
            }

            if (String.IsNullOrEmpty(query))
                throw new Exception("The uri.query is empty");

            // Entries split on ';' or '&', and each splits on its first '=' only. For example,
            // "Xaml=Flow;x=a=b" gives {"xaml":"Flow","x":"a=b"}.
            string[] list = query.Split(new char[] { ';', '&' }, StringSplitOptions.RemoveEmptyEntries);
            // Where throws for any entry without a key or value, such as "a=" or "=b".
            // ToDictionary throws on keys that collide after lower-casing, such as "A=1&a=2".
            var parameters = list.Select(x => x.Split(new char[] { '=' }, 2)).Where(i => {
                if (i.Count() == 2 && !String.IsNullOrEmpty(i[0]) && !String.IsNullOrEmpty(i[1]))
                    return true;
                else
                    throw new Exception(String.Format("The uri.query '{0}' is wrong", query));
            }).ToDictionary(i => i[0].ToLower(), i => i[1].Trim());

            // The unparsed query is kept as well, so it appears in '_urlQuery' when that key is
            // built in PreProcessing.
            parameters.Add("__fullQuery__", query);

            return parameters;
        }

        /// <summary>
        /// Returns an anonymous object typed dynamic, whose name, activity and inputs members are
        /// read by the callers. Any failure throws, so callers never receive a partial result.
        /// </summary>
        private static dynamic PreProcessing(Message message, string repositorySettingName, TrackingParticipant trackingParticipent)
        {
            var queryList = GetQuery(message);

            if (!queryList.ContainsKey("xaml"))
                throw new Exception("Missing 'xaml' value in the uri.query expression");

            var name = queryList["xaml"];
            
            Resource resource = null;
            // For an address with authority "Repository" and local path "/Flows/", authority is
            // "repository" and path is "flows". An empty path defaults to "activities".
            var authority = message.Headers.To.Authority.Trim('/').ToLower();
            var path = message.Headers.To.LocalPath.Trim('/').ToLower();
            if (String.IsNullOrEmpty(path)) path = "activities";

            if (authority == "repository")
            {
                // A 'repository' query value replaces the path from the address and is not
                // lower-cased.
                path = queryList.ContainsKey("repository") ? queryList["repository"] : path;
                resource = RuntimeRepository.GetResource(repositorySettingName, path, name, true, queryList.ContainsKey("settings") ? queryList["settings"] : String.Empty, queryList);
            }
            else
            {
                throw new Exception(String.Format("The Authority '{0}' in address is not supported. Please use 'repository' as a storage of the xaml resources", authority));
            }
            
            if (String.IsNullOrEmpty(resource.Body))
                throw new Exception(String.Format("Empty Activity '{0}' in the repository '{1}' is null or empty", name, path));

            // The pairs are joined with spaces. For the query "xaml=Flow", this gives "xaml=Flow
            // __fullQuery__=xaml=Flow".
            if (resource.Metadata != null && String.IsNullOrEmpty(resource.Metadata.Get(UrlQuery)))
            {
                resource.Metadata.Add(UrlQuery,  String.Join(" ", queryList.Select(pair => pair.Key + "=" + pair.Value)));
            }
            
            if (resource.Metadata != null)
            {
                // The NameValueCollection indexer gives null for missing keys. "*" on both values
                // disables the check; otherwise a supplied UserName token must match every value
                // that is not "*".
                var requiredUsername = resource.Metadata[Username];
                var requiredPassword = resource.Metadata[Password];
                if (requiredUsername != "*" || requiredPassword != "*")
                {
                    SupportingTokenSpecification usernameToken = null;
                    if (message.Properties != null && message.Properties.Security != null)
                        usernameToken = message.Properties.Security.IncomingSupportingTokens.FirstOrDefault(t => t.SecurityToken is UserNameSecurityToken);
                    if (usernameToken != null)
                    {
                        var userNameToken = usernameToken.SecurityToken as UserNameSecurityToken;
                        // "*" takes any user name or any password.
                        if (userNameToken == null ||
                            (requiredUsername != "*" && userNameToken.UserName != requiredUsername) ||
                            (requiredPassword != "*" && userNameToken.Password != requiredPassword)
                            )
                        {
                            throw new SecurityTokenException("Unknown Username or Incorrect Password");
                        }
                    }
                    else if ((requiredUsername != null && requiredUsername != "*") ||
                             (requiredPassword != null && requiredPassword != "*"))
                    {
                        throw new SecurityTokenException("Unknown Username or Incorrect Password");
                    }
                }
            }

            Activity activity = null;
            // The resource body is treated as UTF-8 XAML text.
            using (var xamlStream = new MemoryStream(Encoding.UTF8.GetBytes(resource.Body)))
            {
                activity = ActivityXamlServices.Load(xamlStream);
            }

            if (activity == null)
                throw new NullReferenceException(String.Format("Load activity '{0}' from the resource failed", name));

            // '_inMessage' and '_outMessage' are always required, but '_metadata' is required only
            // when the metadata has entries.
            if ((activity as DynamicActivity).Properties.Contains(InArgumentName) == false ||
                (activity as DynamicActivity).Properties.Contains(OutArgumentName) == false ||
                ((activity as DynamicActivity).Properties.Contains(InMetadataArgumentName) == false && // Empty metadata is allowed
                resource.Metadata.Count > 0)
                )
                throw new Exception(String.Format("Missing one or more arguments (_inMessage, _outMessage, _metadata) in the Activity '{0}', repository = {1}", name, path));

            Message inMessage = null;
            // The workflow gets its own message from a buffered copy, with the buffer limited only
            // by Int32.MaxValue.
            using (var buffer = message.CreateBufferedCopy(Int32.MaxValue))
            {
                inMessage = buffer.CreateMessage();
            }

            Dictionary<string, object> args = new Dictionary<string, object>();
            args.Add(InArgumentName, inMessage);
            // The workflow receives a copy of the metadata, so changes it makes do not reach the
            // resource.
            if (resource.Metadata.Count > 0) args.Add(InMetadataArgumentName, new NameValueCollection(resource.Metadata));

            // A profile is fetched only when the metadata names one. Callers then attach the
            // participant only if TrackingProfile is non-null.
            if (trackingParticipent != null && !String.IsNullOrEmpty(resource.Metadata[TrackingProfileName]))
            {
                trackingParticipent.TrackingProfile = TrackingProfiles.GetProfile(resource.Metadata[TrackingProfileName], resource.Name);
            }

            return new { name = name, activity = activity, inputs = args };
        }

        /// <summary>
        /// Reads the 'Id' child of a header named "___Ticket" in the empty namespace. It returns
        /// null when the header or the child is missing or when the value is empty.
        /// </summary>
        private static string GetTicketId(Message message)
        {
            int index = message.Headers.FindHeader("___Ticket", String.Empty);
            if (index < 0)
                return null;

            var node = XElement.Load(message.Headers.GetReaderAtHeader(index).ReadSubtree());
            if (node == null)
                return null;

            var idNode = node.Element("Id");
            if (idNode == null)
                return null;

            if (String.IsNullOrEmpty(idNode.Value))
                return null;

            // The value is split at its first ':' with empty parts dropped, and the last part is
            // kept. For example, "q:42" gives "42", "42" gives "42", ":42" gives "42" and "q:"
            // gives "q".
            return idNode.Value.Split(new char[] { ':' }, 2, StringSplitOptions.RemoveEmptyEntries).Reverse().FirstOrDefault();
        }
    }
}
