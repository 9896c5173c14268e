/*
 * Wraps one Send activity and replaces its endpoint binding at run time before scheduling it. The
 * Binding value may be a ready binding object. It may also be WCF binding configuration XML, as an
 * XElement or a string. That XML is wrapped in a bindings section and deserialized, and a fresh
 * binding of the matching type is built from it. Headers works as in BindingScope, through a
 * "MessageInspector" execution property. CacheMetadata reports a validation error when there is no
 * Send. It gives a Send without an endpoint a BasicHttpBinding endpoint at a fixed local address,
 * so later steps can find an endpoint to change.
 */
using System;
using System.Xml.Linq;
using Activity = System.Activities.Activity;
using Argument = System.Activities.Argument;
using RuntimeArgument = System.Activities.RuntimeArgument;
using System.Activities;
using System.Activities.Presentation;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ServiceModel.Activities;
using System.ServiceModel.Channels;
using System.Windows.Markup;
using System.ServiceModel.Configuration;
using System.Xml;
using Microsoft.CSharp.RuntimeBinder;
using WelvaLix.Activities.Azure.Messaging;


namespace WelvaLix.MessageMediationActivityLibrary
{
    [ContentProperty("Body"), DesignTimeVisible(false)]
    public sealed class BindingScope2 : NativeActivity, IXamlLoadErrorService
    {
        [DefaultValue(null), Category("Input")]
        public InArgument<object> Binding { get; set; }

        [DefaultValue(null), Category("Input")]
        public InArgument<object> Headers { get; set; }

        [Browsable(false)]
        public Send Body { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            if(Body == null)
            {
                metadata.AddValidationError("Missing a Send Activity in the scope");
            }
            if (Body != null)
            {
                if (Body.Endpoint == null)
                {
                    Body.Endpoint = new System.ServiceModel.Endpoint
                        {
                            Binding = new System.ServiceModel.BasicHttpBinding(),
                            AddressUri = new Uri("http://localhost/Fake")
                        };
                }
            }

            Collection<RuntimeArgument> arguments = new Collection<RuntimeArgument>();

            if (Binding != null)
            {
                // Typed as object so the same argument can carry a binding instance, an XElement
                // or a string.
                RuntimeArgument runtimeBinding = new RuntimeArgument("Binding", typeof(object), ArgumentDirection.In, true);
                metadata.Bind(Binding, runtimeBinding);
                arguments.Add(runtimeBinding);               
            }
            if (Headers != null)
            {
                RuntimeArgument runtimeMessageHeaders = new RuntimeArgument("Headers", typeof (object), ArgumentDirection.In, true);
                metadata.Bind(Headers, runtimeMessageHeaders);
                arguments.Add(runtimeMessageHeaders);   
            }
            metadata.SetArgumentsCollection(arguments);
            metadata.AddChild(Body);
        }

        protected override void Execute(NativeActivityContext context)
        {
            if (Headers != null)
            {
                context.Properties.Add("MessageInspector", new SendMessageInspector { MessageHeaders = Headers.Get(context) });
            }

            if (Binding != null)
            {
                Object binding = Binding.Get(context);

                // A string is parsed as XML first, e.g. "<basicHttpBinding><binding
                // maxReceivedMessageSize=\"65536\"/></basicHttpBinding>".
                if (binding is XElement || binding is string)
                {
                    var bindingElement = binding is XElement ? (XElement)binding : XElement.Parse((string)binding);
                    // The root's local name, such as "basicHttpBinding", picks the binding
                    // collection from the deserialized section.
                    BindingsSection section = LibHelper.DeserializeSection<BindingsSection>("<bindings>" + bindingElement.ToString() + "</bindings>");
                    BindingCollectionElement collection = section.BindingCollections.Find(b => b.BindingName == bindingElement.Name.LocalName);
                    var concreteBinding = Activator.CreateInstance(collection.BindingType) as System.ServiceModel.Channels.Binding;
                    // A new binding of that collection's type starts with defaults. The XML
                    // settings are applied only when exactly one binding entry is configured; zero
                    // or several leave the defaults.
                    if(collection.ConfiguredBindings.Count == 1)
                    {
                        collection.ConfiguredBindings[0].ApplyConfiguration(concreteBinding);                        
                    }   
                    // Unlike BindingScope, the endpoint gets a new binding object instead of
                    // having the existing one changed.
                    Body.Endpoint.Binding = concreteBinding;
                } 
                else
                {
                    // Any other value is cast directly, so a non-binding object throws
                    // InvalidCastException and a null value clears the endpoint's binding.
                    Body.Endpoint.Binding = (System.ServiceModel.Channels.Binding) binding;
                }
            }
            context.ScheduleActivity(Body, OnFaulted);
        }

        private void OnFaulted(NativeActivityFaultContext faultContext, Exception propagatedException, ActivityInstance propagatedFrom)
        {
            ; // does nothing, but this will cause the exception to be rethrown if the error bubbles to the root of the workflow
        }

        public void ShowXamlLoadErrors(System.Collections.Generic.IList<XamlLoadErrorInfo> errors)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Designer template matching BindingScopeFactory: a Send with Action "*", operation
    /// ProcessMessage, contract IGenericContract and a BasicHttpBinding endpoint.
    /// </summary>
    public class BindingScope2Factory : IActivityTemplateFactory
    {
        public Activity Create(System.Windows.DependencyObject target)
        {
            return new BindingScope2
            {
                DisplayName = "BindingScope2",
                Body = new Send
                {
                    Action = "*",
                    OperationName = "ProcessMessage",
                    ServiceContractName = "IGenericContract"
                    ,
                    Endpoint = new System.ServiceModel.Endpoint { 
                        Binding = new System.ServiceModel.BasicHttpBinding() 
                    }
                }
            };
        }
    }
}
