/*
 * Plugs workflows into WCF as a transport. The binding element builds a channel factory for
 * request channels only, and the factory creates the channels. Each Request builds a workflow
 * application through WfHelper with a tracing participant and runs it with the request message.
 * The element, with its three settings, is shared by reference from the factory to every channel,
 * and Clone copies the settings so the binding's copies keep them. Begin/End pairs run the
 * synchronous work on a Task that also serves as the IAsyncResult.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Linq;

namespace WelvaLix.WorkflowChannel
{
    /// <summary>
    /// The workflow transport: its request channel runs the workflow that the address names
    /// (wf://repository/[container]?xaml=Name) from the repository, with the request as
    /// _inMessage, and answers with the workflow's _outMessage or a fault.
    /// </summary>
    public class WorkflowTransportBindingElement : TransportBindingElement
    {
        public WorkflowTransportBindingElement() { }

        /// <summary>
        /// The base copy constructor copies only the base settings, such as the message size
        /// limits. The three settings here must be copied as well, or a cloned element would lose
        /// them.
        /// </summary>
        protected WorkflowTransportBindingElement(WorkflowTransportBindingElement elementToBeCloned) : base(elementToBeCloned)
        {
            RepositorySettingName = elementToBeCloned.RepositorySettingName;
            TrackingProfileName = elementToBeCloned.TrackingProfileName;
            ContainerNameForAssemblies = elementToBeCloned.ContainerNameForAssemblies;
        }

        /// <summary>The storage connection string, or the name of the setting that holds it</summary>
        public string RepositorySettingName { get; set; }

        /// <summary>The tracking profile of the workflows, unless their metadata names another</summary>
        public string TrackingProfileName { get; set; }

        /// <summary>The blob container that holds the assemblies that the workflows need</summary>
        public string ContainerNameForAssemblies { get; set; }

        public override string Scheme { get { return "wf"; } }

        public override BindingElement Clone() { return new WorkflowTransportBindingElement(this); }

        public override bool CanBuildChannelFactory<TChannel>(BindingContext context) { return typeof(TChannel) == typeof(IRequestChannel); }

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            if (!CanBuildChannelFactory<TChannel>(context))
                throw new ArgumentException(string.Format("The workflow transport supports request channels only, not {0}", typeof(TChannel).Name));
            // context.Binding supplies the default timeouts. The cast goes through object because
            // a WorkflowChannelFactory can't be cast straight to IChannelFactory<TChannel> for an
            // open TChannel; the check above makes TChannel IRequestChannel.
            return (IChannelFactory<TChannel>)(object)new WorkflowChannelFactory(this, context.Binding);
        }

        public override T GetProperty<T>(BindingContext context)
        {
            // MessageVersion is looked up among the binding parameters. If no encoding element is
            // found there, MessageVersion.Default is reported.
            if (typeof(T) == typeof(MessageVersion))
            {
                var encoding = context.BindingParameters.Find<MessageEncodingBindingElement>();
                return (T)(object)(encoding == null ? MessageVersion.Default : encoding.MessageVersion);
            }
            return base.GetProperty<T>(context);
        }

        private sealed class WorkflowChannelFactory : ChannelFactoryBase<IRequestChannel>
        {
            private readonly WorkflowTransportBindingElement element;

            internal WorkflowChannelFactory(WorkflowTransportBindingElement element, IDefaultCommunicationTimeouts timeouts) : base(timeouts)
            {
                this.element = element;
            }

            protected override IRequestChannel OnCreateChannel(EndpointAddress address, Uri via) { return new WorkflowRequestChannel(this, element, address, via); }
            protected override void OnOpen(TimeSpan timeout) { }
            /// <summary>
            /// Opening has nothing to do, but the async form still returns a Task so OnEndOpen can
            /// wait on it.
            /// </summary>
            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { return Completed(callback, state, () => (object)null); }
            protected override void OnEndOpen(IAsyncResult result) { ((Task)result).Wait(); }
        }

        private sealed class WorkflowRequestChannel : ChannelBase, IRequestChannel
        {
            private readonly WorkflowTransportBindingElement element;

            internal WorkflowRequestChannel(ChannelManagerBase manager, WorkflowTransportBindingElement element, EndpointAddress address, Uri via) : base(manager)
            {
                this.element = element;
                RemoteAddress = address;
                Via = via;
            }

            public EndpointAddress RemoteAddress { get; private set; }
            public Uri Via { get; private set; }

            public Message Request(Message message) { return Request(message, DefaultSendTimeout); }

            public Message Request(Message message, TimeSpan timeout)
            {
                // A request without a To header gets the channel's address, so WorkflowName below
                // always has an address to read.
                if (message.Headers.To == null) message.Headers.To = RemoteAddress.Uri;
                var participant = new TraceTrackingParticipant();
                // Without a profile name, the participant keeps its default profile. With one, the
                // profile chosen can also depend on the workflow named in the address.
                if (!string.IsNullOrEmpty(element.TrackingProfileName))
                    participant.TrackingProfile = TrackingProfiles.GetProfile(element.TrackingProfileName, WorkflowName(message.Headers.To));
                var workflow = WfHelper.CreateWorkflowApplication(message, element.RepositorySettingName, participant);
                return WfHelper.Run(workflow, timeout, message);
            }

            /// <summary>The xaml value of the address's query. HttpUtility is not used: under Mono it switches the configuration to the web's.</summary>
            private static string WorkflowName(Uri address)
            {
                // For example, the query ?xaml=Order.xaml&v=2 splits into xaml=Order.xaml and v=2,
                // and the first pair, whose key matches xaml in any case, gives Order.xaml. Pairs
                // may also be separated by ';', values are not decoded, only the first xaml pair
                // counts, and an address without one gives null.
                return address.Query.TrimStart('?').Split('&', ';').Select(pair => pair.Split(new[] { '=' }, 2))
                    .Where(pair => pair.Length == 2 && pair[0].ToLower() == "xaml").Select(pair => pair[1]).FirstOrDefault();
            }

            public IAsyncResult BeginRequest(Message message, AsyncCallback callback, object state) { return BeginRequest(message, DefaultSendTimeout, callback, state); }
            public IAsyncResult BeginRequest(Message message, TimeSpan timeout, AsyncCallback callback, object state) { return Completed(callback, state, () => Request(message, timeout)); }

            public Message EndRequest(IAsyncResult result)
            {
                // Task.Result wraps a failure in an AggregateException. Rethrowing the inner one
                // gives callers the same exception that the synchronous Request would throw.
                try { return ((Task<Message>)result).Result; }
                catch (AggregateException exception) { throw exception.InnerException; }
            }

            /// <summary>
            /// The channel holds nothing of its own, so abort, close and open have nothing to do.
            /// </summary>
            protected override void OnAbort() { }
            protected override void OnClose(TimeSpan timeout) { }
            protected override void OnOpen(TimeSpan timeout) { }
            protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { return Completed(callback, state, () => (object)null); }
            protected override void OnEndClose(IAsyncResult result) { ((Task)result).Wait(); }
            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { return Completed(callback, state, () => (object)null); }
            protected override void OnEndOpen(IAsyncResult result) { ((Task)result).Wait(); }
        }

        /// <summary>
        /// Runs work on a pool task that carries state as its AsyncState, so the task itself is the
        /// IAsyncResult. The callback receives the finished task, and the End methods cast it back
        /// to wait on it or read its result, which is where any exception surfaces.
        /// </summary>
        private static IAsyncResult Completed<T>(AsyncCallback callback, object state, Func<T> work)
        {
            var task = Task.Factory.StartNew(_ => work(), state);
            if (callback != null) task.ContinueWith(t => callback(t));
            return task;
        }
    }
}
