/*
 * A workflow activity that emits one custom tracking record named by Text, falling back to
 * "Checkpoint", at the chosen severity. When an ambient transaction exists, the record carries its
 * status and identifiers. Each parameter adds one data entry: a Message as XML, anything else as
 * its value. A parameter that fails to read does not stop the activity; its error goes into a
 * LogInternalError entry. The record is passed to the workflow's tracking through context.Track
 * once all parameters are processed.
 */
using System;
using System.Activities;
using System.Activities.Tracking;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Transactions;
using WelvaLix.MessageMediationActivityLibrary.Editors;
using System.Collections.Generic;
using System.ServiceModel.Channels;
using System.Activities.Presentation.PropertyEditing;
using System.Windows.Markup;
using System.Xml.Linq;

namespace WelvaLix.MessageMediationActivityLibrary
{
    [ContentProperty("Parameters")]
    public sealed class Log : CodeActivity
    {
        /// <summary>
        /// Created on first use by the getter. Unlike Assign2, the arguments may have any
        /// direction, which the message handling below relies on.
        /// </summary>
        IDictionary<string, Argument> parameters;

        [Category("Input")]
        [Browsable(true)]
        [Editor(typeof(DynamicArgumentDictionaryEditor), typeof(PropertyValueEditor))]
        public IDictionary<string, Argument> Parameters
        {
            get
            {
                if (parameters == null)
                {
                    parameters = new Dictionary<string, Argument>();
                }

                return parameters;
            }
        }

        /// <summary>
        /// DefaultValue only informs the designer and serializer. A Log built in code without
        /// setting Severity keeps the enum's zero value, TraceLevel.Off.
        /// </summary>
        [Category("Input")]
        [DefaultValue(TraceLevel.Info)]
        public TraceLevel Severity { get; set; }

        [Category("Input")]
        [DefaultValue("Checkpoint")]
        public InArgument<string> Text { get; set; }

        protected override void Execute(CodeActivityContext context)
        {
            var id = this.Text.Get(context);
            // A null or empty Text gives the record the name "Checkpoint".
            if (string.IsNullOrEmpty(id)) id = "Checkpoint";
            var record = new CustomTrackingRecord(id, this.Severity);
            
            // Transaction.Current is the ambient transaction, present, for example, when the
            // activity runs inside a transaction scope.
            if (Transaction.Current != null)
            {
                record.Data.Add("TransactionInfo",
                    string.Format("Status = {0}, id = {1}, DtcId = {2}", Transaction.Current.TransactionInformation.Status,
                    Transaction.Current.TransactionInformation.LocalIdentifier,
                    Transaction.Current.TransactionInformation.DistributedIdentifier));
            }

            this.Parameters.Keys.ToList().ForEach(name =>
            {
                // A failure stores the inner exception's message when there is one. Two failing
                // parameters give "first message; second message".
                try
                {
                    // Dispatches on the declared argument type, so subclasses of Message also take
                    // the message path. A parameter named "TransactionInfo" collides with the
                    // transaction entry and is reported as an error.
                    if (typeof(Message).IsAssignableFrom(this.Parameters[name].ArgumentType))
                    {
                        var messageVariable = this.Parameters[name].Get(context) as Message;
                        // Reading a Message consumes it, so an InOut message is buffered, a fresh
                        // copy is written back for later steps, and another copy is what gets
                        // logged. An In message can't be given back, so its text is logged
                        // without reading it.
                        if (this.Parameters[name].Direction == ArgumentDirection.InOut)
                        {
                            //make a copy of message
                            using (var buffer = messageVariable.CreateBufferedCopy(int.MaxValue))
                            {
                                // Writes a fresh copy back to the InOut argument, so later
                                // activities get a readable message.
                                this.Parameters[name].Set(context, buffer.CreateMessage());
                                record.Data.Add(name, buffer.CreateMessage().ToXml());
                            }
                        }
                        else
                        {
                            // Parses the message text as XML; text that is not well-formed throws
                            // and is reported through the catch below.
                            record.Data.Add(name, XElement.Parse(messageVariable.ToString()));
                        }
                    }
                    else
                        record.Data.Add(name, this.Parameters[name].Get(context));
                }
                catch (Exception exception)
                {
                    // Each parameter that fails adds its reason to the one entry.
                    record.Data["LogInternalError"] = (record.Data.ContainsKey("LogInternalError") ? record.Data["LogInternalError"] + "; " : string.Empty)
                        + (exception.InnerException == null ? exception.Message : exception.InnerException.Message);
                }
            });

            // The record is tracked once, after every parameter has been added or has reported an
            // error.
            context.Track(record);
        }
    }
}
