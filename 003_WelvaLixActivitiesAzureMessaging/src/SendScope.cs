/*
 * Wraps one Send activity so it can be sent with extra headers and properties and, if wanted, over
 * a binding chosen at run time. CacheMetadata validates the wrapped Send, gives it an endpoint if
 * it has none and registers only the arguments that are bound. Execute publishes a
 * SendMessageInspector as an execution property when headers or properties are given, replaces the
 * endpoint binding if Binding is set, and then schedules the Send. SendScopeFactory supplies the
 * default toolbox configuration.
 */
using System;
using System.Activities;
using System.Activities.Presentation;
using System.Activities.Presentation.Model;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ServiceModel.Activities;
using System.ServiceModel.Channels;
using System.Windows;
using System.Xml.Linq;
using System.Windows.Markup;
using System.ComponentModel;

namespace WelvaLix.Activities.Azure.Messaging
{
    /// <summary>
    /// Sends a message with added headers and properties
    /// </summary>
    [ContentProperty("Body")]
    [DesignTimeVisible(false)]
    public sealed class SendScope : NativeActivity, IXamlLoadErrorService
    {
        #region Fields

        private InArgument<object> binding;
        private InArgument<object> messageHeaders;
        private InArgument<object> messageProperties;
        private Send body;

        #endregion

        #region Properties

        [Category("Input")]
        [DefaultValue(null)]
        public InArgument<object> Binding
        {
            get { return binding; }
            set { binding = value; }
        }
        [DefaultValue(null)]
        [Category("Input")]
        public InArgument<object> Headers
        {
            get { return messageHeaders; }
            set { messageHeaders = value; }
        }
        [Category("Input")]
        [DefaultValue(null)]
        public InArgument<object> Properties
        {
            get { return messageProperties; }
            set { messageProperties = value; }
        }
        [Browsable(false)]
        public Send Body
        {
            get { return body; }
            set { body = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// <see cref="NativeActivity.CacheMetadata" />
        /// </summary>
        /// <param name="metadata"></param>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            if (Body == null)
                metadata.AddValidationError("Missing a Send Activity in the scope");
            // Binding can only replace the binding of an inline Endpoint, so it is rejected when
            // the Send relies on endpoint configuration instead.
            if (Body != null && Body.Endpoint == null && Binding != null)
                metadata.AddValidationError("When Binding is declared then Endpoint cannot be null");
            // A Send with neither an inline endpoint nor a configuration name is given an inline
            // endpoint with a BasicHttpBinding and a fixed local address; this changes Body itself
            // during metadata caching.
            if (Body != null && Body.Endpoint == null && string.IsNullOrEmpty(Body.EndpointConfigurationName))
                Body.Endpoint = new System.ServiceModel.Endpoint()
                {
                    Binding = new System.ServiceModel.BasicHttpBinding(),
                    AddressUri = new Uri("http://localhost/Fake")
                };

            Collection<RuntimeArgument> arguments = new Collection<RuntimeArgument>();
            // Each optional argument is registered only when it is bound, and then as required, so
            // Execute must test the property for null before calling Get.
            if (Binding != null)
            {
                RuntimeArgument bindingArg = new RuntimeArgument("Binding", typeof(object), ArgumentDirection.In, true);
                metadata.Bind(Binding, bindingArg);
                arguments.Add(bindingArg);
            }
            if (Headers != null)
            {
                RuntimeArgument messageHeadersArg = new RuntimeArgument("Headers", typeof(object), ArgumentDirection.In, true);
                metadata.Bind(Headers, messageHeadersArg);
                arguments.Add(messageHeadersArg);
            }
            if (Properties != null)
            {
                RuntimeArgument messagePropertiesArg = new RuntimeArgument("Properties", typeof(object), ArgumentDirection.In, true);
                metadata.Bind(Properties, messagePropertiesArg);
                arguments.Add(messagePropertiesArg);
            }
            metadata.SetArgumentsCollection(arguments);
            // Body is registered as a child so that Execute can schedule it.
            metadata.AddChild(Body);
        }

        /// <summary>
        /// <see cref="NativeActivity.Execute" />
        /// </summary>
        /// <param name="context"></param>
        protected override void Execute(NativeActivityContext context)
        {
            // The inspector is added under the name MessageInspector as an execution property of
            // this activity instance, so the scheduled Send and its descendants can see it; an
            // unset Headers or Properties is passed as null.
            if (Headers != null || Properties != null)
            {
                var inspector = new SendMessageInspector()
                {
                    MessageHeaders = Headers == null ? null : Headers.Get(context),
                    MessageProperties = Properties == null ? null : Properties.Get(context),
                };
                // apply the inspector to the activity context as an execution property
                context.Properties.Add("MessageInspector", inspector);
            }
            // change binding
            if (Body.Endpoint != null && Binding != null)
            {
                // Any value other than an XElement or a string is cast directly, so it must be a
                // Binding.
                var value = Binding.Get(context);
                // An XElement or XML string is treated as one binding configuration element: it is
                // wrapped in a bindings root, deserialized as a BindingsSection and used to select
                // the collection named by its element name. For example, a basicHttpBinding
                // element selects the basicHttpBinding collection and yields a new
                // BasicHttpBinding.
                if (value is XElement || value is string)
                {
                    var bindingElement = (value is XElement) ? (XElement)value : XElement.Parse((string)value);
                    var section = LibHelper.DeserializeSection<System.ServiceModel.Configuration.BindingsSection>("<bindings>" + bindingElement.ToString() + "</bindings>");
                    var collection = section.BindingCollections.Find(
                        b => b.BindingName == bindingElement.Name.LocalName);
                    var concreteBinding = System.Activator.CreateInstance(collection.BindingType) as System.ServiceModel.Channels.Binding;
                    // The configuration is applied only when the section holds exactly one
                    // configured binding; with none or several, the new binding keeps its default
                    // settings.
                    if (collection.ConfiguredBindings.Count == 1)
                        collection.ConfiguredBindings[0].ApplyConfiguration(concreteBinding);
                    // The new binding is assigned to the Send activity's own Endpoint object.
                    Body.Endpoint.Binding = concreteBinding;
                }
                else
                    Body.Endpoint.Binding = (System.ServiceModel.Channels.Binding)value;
            }
            // The fault callback is empty and does not call HandleFault, so a fault in the Send
            // still propagates past this scope.
            context.ScheduleActivity(Body, new FaultCallback(OnFaulted));
        }

        private void OnFaulted(NativeActivityFaultContext faultContext, Exception propagatedException, ActivityInstance propagatedFrom)
        {
        }

        /// <summary>
        /// <see cref="IXamlLoadErrorService.ShowXamlLoadErrors" />
        /// </summary>
        /// <param name="errors"></param>
        public void ShowXamlLoadErrors(IList<XamlLoadErrorInfo> errors)
        {
        }

        #endregion
    }

    /// <summary>
    /// Default template used for adding a Send Activity into a scope
    /// </summary>
    public class SendScopeFactory : IActivityTemplateFactory
    {
        /// <summary>
        /// Create new SendScope activity
        /// </summary>
        /// <param name="target">Target instance</param>
        /// <returns>The new instance</returns>
        public Activity Create(DependencyObject target)
        {
            // The template names an endpoint configuration, so CacheMetadata leaves Endpoint
            // unset, and setting Binding on such a scope raises the validation error above; the
            // Send uses Action "*" on a one-way generic contract.
            return new SendScope() { 
                DisplayName = "Publisher",
                Body = new Send() { 
                    OperationName = "ProcessMessage", 
                    Action = "*",
                    ServiceContractName = "IGenericOneWayContract", 
                    EndpointConfigurationName = "TopicPublisher" } 
            };
        }
    }
}
