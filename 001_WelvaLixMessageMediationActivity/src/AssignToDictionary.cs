/*
 * Writes a designer-defined set of named input values into a Dictionary<string, T> that already
 * exists in an InOut argument. CacheMetadata declares To plus one input runtime argument per
 * Parameters entry, so the runtime evaluates those values before Execute runs. Execute then
 * inserts or overwrites each key and writes the same dictionary back.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Markup;
using Activity = System.Activities.Activity;
using Argument = System.Activities.Argument;
using DataContractAttribute = System.Runtime.Serialization.DataContractAttribute;
using DataMemberAttribute = System.Runtime.Serialization.DataMemberAttribute;
using RuntimeArgument = System.Activities.RuntimeArgument;

namespace WelvaLix.MessageMediationActivityLibrary
{
    [ContentProperty("Parameters")]
    public sealed class AssignToDictionary<T> : CodeActivity
    {
        private IDictionary<string, InArgument> parameters;

        [Browsable(true), Category("Input"), Editor(typeof (Editors.DynamicArgumentDictionaryEditor), typeof (System.Activities.Presentation.PropertyEditing.PropertyValueEditor))]
        public IDictionary<string, InArgument> Parameters
        {
            get {
                if(parameters == null)
                {
                    parameters = new Dictionary<string, InArgument>();
                }
                return parameters;
            }
        }

        [DefaultValue(null), Category("Input"), RequiredArgument]
        public InOutArgument<Dictionary<string, T>> To { get; set; }

        protected override void CacheMetadata(CodeActivityMetadata metadata)
        {
            Collection<RuntimeArgument> collection = new Collection<RuntimeArgument>();
            // SetArgumentsCollection below replaces automatic argument discovery, so To and every
            // Parameters entry must be bound here or they cannot be read at run time.
            RuntimeArgument runtimeArgument = new RuntimeArgument("To", typeof (Dictionary<string, T>), ArgumentDirection.InOut, true);
            metadata.Bind(To, runtimeArgument);
            collection.Add(runtimeArgument);

            Parameters.Keys.ToList().ForEach(name =>
            {
                Type parameterType = Parameters[name].ArgumentType;
                // Each entry gets a runtime name prefixed with "ra_", e.g. key "Id" becomes
                // "ra_Id", so no entry can take the name "To".
                RuntimeArgument rArg = new RuntimeArgument("ra_" + name, parameterType, ArgumentDirection.In);
                metadata.Bind(Parameters[name], rArg);
                collection.Add(rArg);
            });
            
            metadata.SetArgumentsCollection(collection);
        }

        protected override void Execute(CodeActivityContext context)
        {
            var dictionary = context.GetValue(To);

            if(dictionary == null)
            {
                var reference = To.Expression as Microsoft.VisualBasic.Activities.VisualBasicReference<Dictionary<string, T>>;
                throw new ArgumentException(string.Format("The variable '{0}' nust be initiated", reference != null ? reference.ExpressionText : "To"));
            }

            Parameters.Keys.ToList().ForEach(name => {
                // A key named "WorkflowInstanceId" ignores its bound value and stores the instance
                // ID as a string, so T must accept a string there.
                Object parameterValue = name == "WorkflowInstanceId" ? context.WorkflowInstanceId.ToString() : Parameters[name].Get(context);
                if(dictionary.ContainsKey(name))
                {
                    // The cast unboxes exactly, so an int value written into a Dictionary<string,
                    // long> throws InvalidCastException.
                    dictionary[name] = (T)parameterValue;
                }
                else
                {
                    dictionary.Add(name, (T)parameterValue);
                }
            });
            // The same dictionary instance is written back, so callers holding that reference
            // already see the changes.
            context.SetValue(To, dictionary);
        }
    }
}
