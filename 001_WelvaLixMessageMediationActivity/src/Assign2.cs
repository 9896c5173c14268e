/*
 * Sets named properties on an existing object of type T from a dictionary of input arguments
 * edited in the workflow designer. CacheMetadata binds To as a required InOut argument and each
 * dictionary entry as an In argument. Unless T is object, it also checks that T has a property
 * with the entry's name and exactly the entry's argument type. Execute reads the object from To
 * and throws if it is null. It then sets each named property by reflection on the object's runtime
 * type and writes the object back to To.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Xml.XPath;
using System.Windows.Markup;
using System.Activities.Presentation.PropertyEditing;
using WelvaLix.MessageMediationActivityLibrary.Editors;

namespace WelvaLix.MessageMediationActivityLibrary
{
    /// <summary>
    /// Makes Parameters the XAML content of the element, so its entries can be written as child
    /// elements.
    /// </summary>
    [ContentProperty("Parameters")]
    public sealed class Assign2<T> : CodeActivity
    {
        /// <summary>
        /// Created on first use by the getter, so Parameters never returns null.
        /// </summary>
        IDictionary<string, InArgument> parameters;

        [Browsable(true)]
        [Editor(typeof(DynamicArgumentDictionaryEditor), typeof(PropertyValueEditor))]
        [Category("Input")]
        public IDictionary<string, InArgument> Parameters
        {
            get
            {
                if (parameters == null)
                {
                    parameters = new Dictionary<string, InArgument>();
                }

                return parameters;
            }
        }

        [Category("Input")]
        [DefaultValue(null)]
        [RequiredArgument]
        public InOutArgument<T> To { get; set; }

        /// <summary>
        /// The arguments are handed over as one collection at the end, so To and every parameter
        /// must be added here to be bound at run time.
        /// </summary>
        protected override void CacheMetadata(CodeActivityMetadata metadata)
        {
            Collection<RuntimeArgument> arguments = new Collection<RuntimeArgument>();
            // The last argument marks To as required, matching the RequiredArgument attribute on
            // the property.
            RuntimeArgument toArgument = new RuntimeArgument("To", typeof(T), ArgumentDirection.InOut, true);
            metadata.Bind(this.To, toArgument);
            arguments.Add(toArgument);

            this.Parameters.Keys.ToList().ForEach(name =>
            {
                var argType = this.Parameters[name].ArgumentType;
                // Properties are checked against T at design time, unless T is object; then the
                // check is skipped and only traced.
                if (typeof(T) == typeof(object))
                    Trace.WriteLine("The type of the assign2 is object");
                else
                {
                    // The match is by exact property name on T. A key such as "Nme" for a property
                    // "Name" fails here when the workflow is validated, not at run time.
                    PropertyInfo toProp = typeof(T).GetProperty(name);
                    if (toProp == null)
                        throw new ArgumentException(string.Format("The parameter '{0}' doesn't exist in the object '{1}', Assign2 = '{2}'", name, typeof(T).FullName, this.DisplayName));

                    // The types must be identical: an InArgument<object> for a string property, or
                    // an argument typed as a derived class, is rejected.
                    if (toProp.PropertyType != argType)
                        throw new ArgumentException(string.Format("The parameter '{0}' has different type from the property defined in the object '{1}', Assign2 = '{2}'", name, typeof(T).FullName, this.DisplayName));
                }

                // The "ra_" prefix gives a key named "To" the runtime name "ra_To", so it does not
                // clash with the To argument.
                RuntimeArgument runtimeArgument = new RuntimeArgument("ra_" + name, argType, ArgumentDirection.In);
                metadata.Bind(this.Parameters[name], runtimeArgument);
                arguments.Add(runtimeArgument);
            });

            metadata.SetArgumentsCollection(arguments);
        }

        protected override void Execute(CodeActivityContext context)
        {
            // For a non-nullable value type T this comparison with null is always false, so the
            // check only applies to reference and nullable types.
            T objTo = context.GetValue(this.To);
            if (objTo == null)
            {
                // When To is bound to a Visual Basic reference, the message shows its expression
                // text, such as the variable name; otherwise it shows the expression object
                // itself.
                var reference = this.To.Expression as Microsoft.VisualBasic.Activities.VisualBasicReference<T>;
                throw new ArgumentException(string.Format("The variable '{0}' nust be initiated",
                    reference == null ? (object)this.To.Expression : reference.ExpressionText));
            }

            this.Parameters.Keys.ToList().ForEach(name =>
            {
                var argValue = this.Parameters[name].Get(context);
                // Looks up the property on the object's runtime type. A property declared only on
                // a subclass of T can be set, and when T is object this is the only check.
                var argProp = objTo.GetType().GetProperties().FirstOrDefault(p => p.Name == name);
                if (argProp == null)
                    throw new ArgumentException(string.Format("The parameter '{0}' doesn't exist in the object '{1}', Assign2 = '{2}'", name, typeof(T).FullName, this.DisplayName));

                // The index argument is null because only plain properties are set. A property
                // without a setter, or a value of the wrong type, makes SetValue throw.
                argProp.SetValue(objTo, argValue, null);
            });

            // Writes the object back so the InOut location holds it when the activity completes.
            context.SetValue(this.To, objTo);
        }
    }

}
