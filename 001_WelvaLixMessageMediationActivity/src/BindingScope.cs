/*
 * Wraps one Send activity and reconfigures its endpoint binding just before the Send runs. The
 * Binding text holds "Name=Value" entries, separated by commas or newlines. Each entry is applied
 * by reflection to a public property of the binding object, and SecurityMode then sets the
 * binding's Security.Mode. If Headers is set, a SendMessageInspector carrying those headers is
 * added as an execution property named "MessageInspector", which the child Send can see. These
 * changes alter the Body's binding object in place. The factory gives the designer an instance
 * preset with a BasicHttpBinding Send.
 */
using System;
using System.Activities;
using System.Activities.Presentation;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ServiceModel.Activities;
using System.ServiceModel.Channels;
using System.Windows.Markup;
using Activity = System.Activities.Activity;
using Argument = System.Activities.Argument;
using Enum = System.Enum;
using RuntimeArgument = System.Activities.RuntimeArgument;
using WelvaLix.Activities.Azure.Messaging;

namespace WelvaLix.MessageMediationActivityLibrary
{
    [ContentProperty("Body"), DesignTimeVisible(false)]
    public sealed class BindingScope : NativeActivity, IXamlLoadErrorService
    {
        [RequiredArgument, DefaultValue(null), Category("Input")]
        public InArgument<string> Binding { get; set; }

        [Category("Input")]
        public string SecurityMode { get; set; }
        
        [DefaultValue(null), Category("Input")]
        public InArgument<object> Headers { get; set; }

        [Browsable(false)]
        public Send Body { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            Collection<RuntimeArgument> arguments = new Collection<RuntimeArgument>();
            // Arguments are declared only when set, and this collection replaces reflection-based
            // discovery. Body is added as a child so that Execute may schedule it.
            if (Binding != null)
            {
                RuntimeArgument runtimeBinding = new RuntimeArgument("Binding", typeof(string), ArgumentDirection.In, true);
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
                // Execution properties are visible to activities scheduled from here, which is how
                // the Send below can reach the headers.
                context.Properties.Add("MessageInspector", new SendMessageInspector{ MessageHeaders = Headers.Get(context) });
            }

            if (Binding != null)
            {
                // For example "MaxReceivedMessageSize=65536, SendTimeout=00:01:00" gives two
                // entries. Empty pieces, and pieces with no '=' or more than one '=', are skipped.
                String[] bindings = Binding.Get(context).Split(new[] { ',', '\n' });
                foreach (string binding in bindings)
                {
                    if (!String.IsNullOrEmpty(binding))
                    {
                        String[] pair = binding.Split('=');
                        if (pair.Length == 2)
                        {
                            String propertyName = pair[0].Trim(new[] { ' ', '\n' });
                            String value = pair[1].Trim(new[] { ' ' });
    
                            // Property names are matched exactly and case-sensitively, and an
                            // unknown name is skipped without error.
                            var prop = Body.Endpoint.Binding.GetType().GetProperty(propertyName);
                            if (prop != null)
                            {
                                // Enums parse by member name, e.g. "TransferMode=Streamed";
                                // TimeSpan takes "00:01:00"; Uri builds from the text; anything
                                // else goes through Convert.ChangeType, e.g. "65536" to Int64.
                                if (prop.PropertyType.IsEnum)
                                {
                                    prop.SetValue(Body.Endpoint.Binding, Enum.Parse(prop.PropertyType, value), null);                                    
                                }
                                else if (prop.PropertyType == typeof(TimeSpan))
                                {
                                    prop.SetValue(Body.Endpoint.Binding, TimeSpan.Parse(value), null);
                                }
                                else if (prop.PropertyType == typeof(Uri))
                                {
                                    prop.SetValue(Body.Endpoint.Binding, new Uri(value), null);
                                }
                                else
                                {
                                    prop.SetValue(Body.Endpoint.Binding, Convert.ChangeType(value, prop.PropertyType), null);
                                }
                            }
                        }
                    }
                }
            }

            // Applied after the entries above, so it wins over any Security setting made there. It
            // reads the binding's Security object and sets that object's Mode, e.g. "Transport"
            // for BasicHttpSecurityMode. A binding without a Security property is left unchanged.
            if (!String.IsNullOrEmpty(SecurityMode))
            {
                var securityProperty = Body.Endpoint.Binding.GetType().GetProperty("Security");
                if (securityProperty != null)
                {
                    var prop = securityProperty.PropertyType.GetProperty("Mode");
                    prop.SetValue(securityProperty.GetValue(Body.Endpoint.Binding, null), Enum.Parse(prop.PropertyType,  SecurityMode), null);
                }
            }
            // The Send is scheduled only after every binding change above, so it sends with the
            // modified binding.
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
    /// Designer template: a Send with Action "*", operation ProcessMessage, contract
    /// IGenericContract and a BasicHttpBinding endpoint with no address.
    /// </summary>
    public class BindingScopeFactory : IActivityTemplateFactory
    {
        public Activity Create(System.Windows.DependencyObject target)
        {
            return new BindingScope
            {
                DisplayName = "BindingScope",
                Body = new Send
                {
                    Action = "*",
                    OperationName = "ProcessMessage",
                    ServiceContractName = "IGenericContract"
                    , 
                    Endpoint = new System.ServiceModel.Endpoint
                    {
                        Binding = new System.ServiceModel.BasicHttpBinding()         
                    }
                }
            };
        }
    }
}
