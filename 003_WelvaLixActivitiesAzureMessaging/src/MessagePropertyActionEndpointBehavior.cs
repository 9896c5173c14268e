/*
 * Lets a client endpoint be configured to apply a message-property rule expression. The
 * configuration extension reads the enable and expression attributes and creates the behavior;
 * when enabled, the behavior adds one MessagePropertyActionClientInspector carrying the expression
 * to the client runtime. Only the client side does anything, and the binding-parameter, dispatch
 * and validation hooks are empty.
 */
using System;
using System.ServiceModel.Description;
using System.ServiceModel.Configuration;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ComponentModel;
using System.Configuration;

namespace WelvaLix.Activities.Azure.Messaging
{
    public class MessagePropertyActionEndpointBehavior : IEndpointBehavior
    {
        private string expression;
        public string Expression
        {
            get { return expression; }
            set { expression = value; }
        }
        /// <summary>
        /// Defaults to off when the behavior is built in code; when configuration creates it
        /// through the extension, the enable attribute defaults to true.
        /// </summary>
        private bool enable = false;
        public bool Enable
        {
            get { return enable; }
            set { enable = value; }
        }
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // With Enable false no inspector is added, so this behavior leaves requests on the
            // endpoint unchanged.
            if (Enable)
            {
                MessagePropertyActionClientInspector inspector = new MessagePropertyActionClientInspector()
                {
                    Expression = Expression
                };
                clientRuntime.MessageInspectors.Add(inspector);
            }
        }
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }
        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
    public class MessagePropertyActionEndpointBehaviorExtension : BehaviorExtensionElement
    {
        protected override object CreateBehavior()
        {
            var behavior = new MessagePropertyActionEndpointBehavior();
            behavior.Enable = Enable;
            behavior.Expression = Expression;
            return behavior;
        }

        public override Type BehaviorType
        {
            get { return typeof(MessagePropertyActionEndpointBehavior); }
        }

        /// <summary>
        /// Omitting enable in configuration turns the behavior on; expression is required and is
        /// limited by the validator to 1024 characters.
        /// </summary>
        [ConfigurationProperty("enable", IsRequired = false, DefaultValue = true)]
        public bool Enable
        {
            get { return (bool)base["enable"]; }
            set { base["enable"] = value; }            
        }
        [ConfigurationProperty("expression", IsRequired = true, DefaultValue = "")]
        [StringValidator(MaxLength = 1024)]
        public string Expression
        {
            get { return (string)base["expression"]; }
            set { base["expression"] = value; }
        }
        protected override System.Configuration.ConfigurationPropertyCollection Properties
        {
            get
            {
                // Builds a new collection on every read, with enable defaulting to true and
                // expression defaulting to empty.
                var props = new ConfigurationPropertyCollection();
                props.Add(new ConfigurationProperty("enable", typeof(bool), true));
                props.Add(new ConfigurationProperty("expression", typeof(string), string.Empty));
                return props;
            }
        }
    }
}
