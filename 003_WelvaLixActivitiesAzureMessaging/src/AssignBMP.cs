/*
 * Builds a Service Bus BrokeredMessageProperty from bound workflow arguments and from a
 * designer-edited dictionary of named custom properties, then either stores it in a WCF Message or
 * assigns it to the To variable. CacheMetadata registers each fixed argument and one runtime
 * argument per dictionary entry. Execute reads those arguments, fills in defaults for the unset
 * ones and copies each dictionary value into the property bag. To must already hold a non-null
 * value when the activity runs, even when T is BrokeredMessageProperty and that value is then
 * overwritten.
 */
using System;
using System.Activities;
using System.Activities.Presentation;
using System.Activities.Presentation.Model;
using System.Activities.Presentation.PropertyEditing;
using WelvaLix.Activities.Azure.Messaging;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.ServiceBus.Messaging;
using System.ServiceModel.Channels;
using System.ComponentModel;
using System.Windows.Markup;

namespace WelvaLix.Activities.Azure.Messaging
{
    /// <summary>
    /// Assigns an Azure Service Bus (queue or topic) BrokeredMessage and assigns the result to the variable.
    /// When the variable is an Azure Message then the BrokeredMessageProperty is added to the Properties collection of the message
    /// </summary>
    /// <typeparam name="T">Variable type (BrokeredMessageProperty or Message allowed)</typeparam>
    [ContentProperty("Parameters")]
    public sealed class AssignBMP<T> : CodeActivity, IXamlLoadErrorService
    {
        #region Fields

        private IDictionary<string, InArgument> parameters;
        private InOutArgument<T> to;
        private InArgument<TimeSpan> timeToLive;
        private InArgument<string> label;
        private InArgument<string> correlationId;
        private InArgument<DateTime> scheduledEnqueueTimeUtc;
        private InArgument<string> sessionId;
        private InArgument<string> replyTo;
        private InArgument<string> replyToSessionId;

        #endregion

        #region Properties

        /// <summary>
        /// Each key becomes a custom property name on the brokered message, and the evaluated
        /// argument becomes its value; the same key also names the runtime argument and is looked
        /// up as a property of T.
        /// </summary>
        [Category("Properties")]
        [Browsable(true)]
        [Editor(typeof(Editors.DynamicArgumentDictionaryEditor), typeof(PropertyValueEditor))]
        public IDictionary<string, InArgument> Parameters
        {
            get
            {
                // Created on first read, so CacheMetadata and Execute can enumerate Parameters
                // without a null check; an activity with no custom properties just gets an empty
                // dictionary.
                if (parameters == null)
                {
                    parameters = new Dictionary<string, InArgument>();
                }
                return parameters;
            }
        }
        /// <summary>
        /// The variable to be assigned
        /// </summary>
        [Category("AssignTo")]
        [DefaultValue(null)]
        [RequiredArgument]
        public InOutArgument<T> To
        {
            get { return to; }
            set { to = value; }
        }
        [Category("Properties")]
        public InArgument<TimeSpan> TimeToLive
        {
            get { return timeToLive; }
            set { timeToLive = value; }
        }
        [Category("Properties")]
        [DefaultValue(null)]
        public InArgument<string> Label
        {
            get { return label; }
            set { label = value; }
        }
        [Category("Properties")]
        [DefaultValue(null)]
        public InArgument<string> CorrelationId
        {
            get { return correlationId; }
            set { correlationId = value; }
        }
        [Category("Properties")]
        [DefaultValue(null)]
        public InArgument<DateTime> ScheduledEnqueueTimeUtc
        {
            get { return scheduledEnqueueTimeUtc; }
            set { scheduledEnqueueTimeUtc = value; }
        }
        [Category("Properties")]
        [DefaultValue(null)]
        public InArgument<string> SessionId
        {
            get { return sessionId; }
            set { sessionId = value; }
        }
        [Category("Properties")]
        [DefaultValue(null)]
        public InArgument<string> ReplyTo
        {
            get { return replyTo; }
            set { replyTo = value; }
        }
        [Category("Properties")]
        [DefaultValue(null)]
        public InArgument<string> ReplyToSessionId
        {
            get { return replyToSessionId; }
            set { replyToSessionId = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// <see cref="CodeActivity.CacheMetadata" />
        /// </summary>
        /// <param name="metadata"></param>
        protected override void CacheMetadata(CodeActivityMetadata metadata)
        {
            Collection<RuntimeArgument> arguments = new Collection<RuntimeArgument>();
            // The last constructor argument marks To, Label and TimeToLive as required, so a
            // workflow that leaves them unbound fails validation; the other five are optional and
            // Execute substitutes defaults for them.
            RuntimeArgument ToArg = new RuntimeArgument("To", typeof(T), ArgumentDirection.InOut, true);
            metadata.Bind(To, ToArg);
            arguments.Add(ToArg);
            RuntimeArgument LabelArg = new RuntimeArgument("Label", typeof(string), ArgumentDirection.In, true);
            metadata.Bind(Label, LabelArg);
            arguments.Add(LabelArg);
            RuntimeArgument TimeToLiveArg = new RuntimeArgument("TimeToLive", typeof(TimeSpan), ArgumentDirection.In, true);
            metadata.Bind(TimeToLive, TimeToLiveArg);
            arguments.Add(TimeToLiveArg);
            RuntimeArgument CorrelationIdArg = new RuntimeArgument("CorrelationId", typeof(string), ArgumentDirection.In, false);
            metadata.Bind(CorrelationId, CorrelationIdArg);
            arguments.Add(CorrelationIdArg);
            RuntimeArgument ScheduledEnqueueTimeUtcArg = new RuntimeArgument("ScheduledEnqueueTimeUtc", typeof(DateTime), ArgumentDirection.In, false);
            metadata.Bind(ScheduledEnqueueTimeUtc, ScheduledEnqueueTimeUtcArg);
            arguments.Add(ScheduledEnqueueTimeUtcArg);
            RuntimeArgument SessionIdArg = new RuntimeArgument("SessionId", typeof(string), ArgumentDirection.In, false);
            metadata.Bind(SessionId, SessionIdArg);
            arguments.Add(SessionIdArg);
            RuntimeArgument ReplyToArg = new RuntimeArgument("ReplyTo", typeof(string), ArgumentDirection.In, false);
            metadata.Bind(ReplyTo, ReplyToArg);
            arguments.Add(ReplyToArg);
            RuntimeArgument ReplyToSessionIdArg = new RuntimeArgument("ReplyToSessionId", typeof(string), ArgumentDirection.In, false);
            metadata.Bind(ReplyToSessionId, ReplyToSessionIdArg);
            arguments.Add(ReplyToSessionIdArg);
            // Keys are copied with ToList before iterating; each entry gets its own runtime
            // argument so the workflow runtime evaluates its expression like any other input.
            Parameters.Keys.ToList().ForEach(name =>
            {
                Type argumentType = Parameters[name].ArgumentType;
                // The check against the properties of T runs only when a bound To carries no
                // argument type of its own.
                if (To != null && To.ArgumentType == null)
                {
                    // Lookup is by exact public property name, and the types must match exactly: a
                    // parameter Count of type Int32 fails against a property Count of type Int64,
                    // with no conversion tried.
                    var property = typeof(T).GetProperty(name);
                    if (property == null)
                        throw new ArgumentException(string.Format("The parameter '{0}' doesn't exist in the object '{1}', Assign2 = '{2}'", name, typeof(T).FullName, this.DisplayName));
                    if (property.PropertyType != argumentType)
                        throw new ArgumentException(string.Format("The parameter '{0}' has different type from the property defined in the object '{1}', Assign2 = '{2}'", name, typeof(T).FullName, this.DisplayName));
                }
                // The ra_ prefix keeps these names apart from the fixed arguments, so a parameter
                // named Label gets its own argument "ra_Label".
                RuntimeArgument argument = new RuntimeArgument("ra_" + name, argumentType, ArgumentDirection.In);
                metadata.Bind(Parameters[name], argument);
                arguments.Add(argument);
            });
            // Replaces the argument list the runtime would otherwise infer, so only the arguments
            // collected above are available to Execute.
            metadata.SetArgumentsCollection(arguments);
        }

        /// <summary>
        /// <see cref="CodeActivity.Execute" />
        /// </summary>
        /// <param name="context"></param>
        protected override void Execute(CodeActivityContext context)
        {
            // Only a null check is made; for a reference type such as Message, the existing
            // instance is edited in place below.
            T target = context.GetValue<T>(To);
            if (target==null)
                throw new ArgumentException(string.Format("The variable '{0}' nust be initiated", ((To.Expression as Microsoft.VisualBasic.Activities.VisualBasicReference<T>)).ExpressionText));
            // Unset optional arguments get defaults: TimeToLive becomes TimeSpan.MaxValue,
            // ScheduledEnqueueTimeUtc becomes the current UTC time at execution, and each string
            // property becomes empty whether its argument is unbound or evaluates to null. Label
            // is read without an unbound check because it is a required argument.
            BrokeredMessageProperty bmp = new BrokeredMessageProperty()
            {
                Label = Label.Get(context) ?? string.Empty,
                TimeToLive = TimeToLive == null ? TimeSpan.MaxValue : TimeToLive.Get(context),
                ScheduledEnqueueTimeUtc = ScheduledEnqueueTimeUtc == null ? DateTime.UtcNow : ScheduledEnqueueTimeUtc.Get(context),
                CorrelationId = CorrelationId == null ? string.Empty : CorrelationId.Get(context) ?? string.Empty,
                SessionId = SessionId == null ? string.Empty : SessionId.Get(context) ?? string.Empty,
                ReplyTo = ReplyTo == null ? string.Empty : ReplyTo.Get(context) ?? string.Empty,
                ReplyToSessionId = ReplyToSessionId == null ? string.Empty : ReplyToSessionId.Get(context) ?? string.Empty,
            };
            // Values are added under the dictionary keys as they stand; the property bag was just
            // created, so no key is already present.
            Parameters.Keys.ToList().ForEach(name => 
                {
                    object value = Parameters[name].Get(context);
                    bmp.Properties.Add(name, value);
                });
            // Only these two exact types are handled: for Message, the property is stored in the
            // message under BrokeredMessageProperty.Name; for BrokeredMessageProperty, the new
            // object is written back to To. For any other T, nothing is assigned.
            if (typeof(T) == typeof(Message))
            {
                // Any earlier entry is removed first, so the Add below does not meet an existing
                // key and the new property replaces the old one.
                if ((target as Message).Properties.ContainsKey(BrokeredMessageProperty.Name))
                    (target as Message).Properties.Remove(BrokeredMessageProperty.Name);
                (target as Message).Properties.Add(BrokeredMessageProperty.Name, bmp);
            }
            else if (typeof(T) == typeof(BrokeredMessageProperty))
            {
                context.SetValue(To, bmp);
            }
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
}
