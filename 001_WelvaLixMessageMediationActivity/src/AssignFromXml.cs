/*
 * Copies values out of an incoming XML element, or out of a string-keyed dictionary, into a
 * designer-defined set of workflow output arguments. Each key of To names a source child element,
 * attribute or dictionary entry. Its text is converted to the declared type of the output argument
 * and set on it. Keys starting with "//" are skipped, so they can serve as comment rows. When
 * ValidateName is true, a missing source throws; otherwise the output is left unset. AssignFromXml
 * reads child elements when the message has any, and reads attributes only when it has none.
 */
using System;
using System.Activities;
using System.Activities.Presentation.PropertyEditing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using DataContractAttribute = System.Runtime.Serialization.DataContractAttribute;
using DataMemberAttribute = System.Runtime.Serialization.DataMemberAttribute;
using RuntimeArgument = System.Activities.RuntimeArgument;
using System.Windows.Markup;

namespace WelvaLix.MessageMediationActivityLibrary
{
    [ContentProperty("To")]
    public sealed class AssignFromXml : CodeActivity
    {
        /// <summary>
        /// Created on first read of To; To has no setter, so XAML content and the designer fill
        /// this same dictionary in place.
        /// </summary>
        private IDictionary<string, OutArgument> outputs;

        [Category("Input"), RequiredArgument]
        public InArgument<XElement> From { get; set; }

        [Category("Input")]
        public bool ValidateName { get; set; }
        
        [Editor(typeof(Editors.DynamicArgumentDictionaryEditor), typeof(PropertyValueEditor))]
        [Browsable(true), Category("Result")]
        public IDictionary<string, OutArgument> To
        {
            get
            {
                if (outputs == null)
                {
                    outputs = new Dictionary<string, OutArgument>();
                }
                return outputs;
            }
        }

        protected override void Execute(CodeActivityContext context)
        {
            // From is required, so a null element reaches message.Name and fails there rather than
            // with a named argument error.
            XElement message = From.Get(context);
            // Unqualified keys are looked up in the parent's namespace, so key "Id" on a message
            // whose name is in namespace "urn:x" resolves to {urn:x}Id.
            String ns = message.Name.NamespaceName;

            // An element with any child element is read only through its children, and its
            // attributes are ignored; the return below keeps the attribute branch from running as
            // well.
            if (message.HasElements)
            {
                // shared logic for parsing a specific var type
                Action<string> parseAndAssignNode = name =>
                    {
                        if (name.StartsWith("//")) return; // comment line for GUI
                        Type varType = To[name].ArgumentType;
                        // A key such as "{urn:y}Id" is already an expanded name and converts
                        // implicitly to an XName with its own namespace. Any other key gets the
                        // parent's namespace.
                        XName xName = (name.StartsWith("{") ? name : XName.Get(name, ns));
                        XElement child = message.Element(xName);
                        // With ValidateName false, a missing child simply leaves that output
                        // unassigned and the loop moves on.
                        if (ValidateName && child == null)
                        {
                            throw new XmlFormatException(message, String.Format("Didn't find required child element {0}", xName));
                        }
                        if (child != null)
                        {
                            if (varType == typeof(string))
                            {
                                To[name].Set(context, child.Value);
                            }
                            else if (varType.IsPrimitive)
                            {
                                // Primitive targets such as Int32 or Boolean parse the element
                                // text with Convert.ChangeType; text like "abc" for Int32 throws
                                // FormatException.
                                To[name].Set(context, Convert.ChangeType(child.Value, varType));                                 
                            }
                            else if (varType == typeof(DateTime))
                            {
                                To[name].Set(context, Convert.ToDateTime(child.Value));
                            }
                            else if (varType == typeof(Guid))
                            {
                                To[name].Set(context, new Guid(child.Value));                                 
                            }
                            else if (varType == typeof(XElement))
                            {
                                // The XElement copy constructor makes a deep, parentless copy, so
                                // the output does not keep the whole message attached.
                                To[name].Set(context, new XElement(child));                                    
                            }
                            else if (varType == typeof(string[]))
                            {
                                // For arrays every sibling with this name is passed to the helper,
                                // not just the first child found above; the null check still
                                // requires at least one to exist.
                                To[name].Set(context, XElementHelper.ToStringArray(message.Elements(xName)));
                            }
                            // this works with IEnumerable<string>
                            else if (varType.Name == "IEnumerable`1") // Argument of type IEnumerable<T>
                            {
                                // Matches any single-parameter IEnumerable by name. IEnumerable<string>
                                // gets the values of the elements; any other gets the Elements query
                                // itself, which is evaluated lazily against the message.
                                To[name].Set(context, varType == typeof(IEnumerable<string>) ? (object)XElementHelper.ToStringArray(message.Elements(xName)) : message.Elements(xName));
                            }
                            // this works with Dictionary<string,string>
                            else if (varType.Name == "Dictionary`2")
                            {
                                // For dictionaries the child's own sub-elements and the concrete
                                // dictionary type go to the helper.
                                To[name].Set(context, XElementHelper.ToDictionary(child.Elements(), varType));
                            }
                            else
                            {
                                // Any other target type throws, naming that type; outputs already
                                // assigned for earlier keys stay set.
                                throw new NotSupportedException(varType.FullName);
                            }

                        }
                    };
                // The key list is copied first and processed in the dictionary's key order. The
                // first exception stops all later keys.
                To.Keys.ToList().ForEach(parseAndAssignNode);
                return;
            }

            // Attributes are read only when the message has no child elements. Only string,
            // primitive, DateTime and Guid targets are accepted here.
            if (message.HasAttributes)
            {
                Action<string> parseAndAssignNode = name =>
                    {
                        if (name.StartsWith("//")) return;
                        Type varType = To[name].ArgumentType;
                        XName xName = (name.StartsWith("{") ? name : XName.Get(name, ns));
                        XAttribute child = message.Attribute(xName);
                        if (ValidateName && child == null)
                        {
                            throw new XmlFormatException(message, String.Format("Didn't find required attribute {0}", xName));
                        }
                        if (child != null)
                        {
                            if (varType == typeof(string))
                            {
                                To[name].Set(context, child.Value);
                            }
                            else if (varType.IsPrimitive)
                            {
                                To[name].Set(context, Convert.ChangeType(child.Value, varType));
                            }
                            else if (varType == typeof(DateTime))
                            {
                                To[name].Set(context, Convert.ToDateTime(child.Value));
                            }
                            else if (varType == typeof(Guid))
                            {
                                To[name].Set(context, new Guid(child.Value));
                            }
                            else
                            {
                                throw new NotSupportedException(varType.FullName);
                            }
                        }

                    };
                // A message with neither child elements nor attributes assigns nothing and raises
                // no error, even with ValidateName set.
                To.Keys.ToList().ForEach(parseAndAssignNode);
            }
        }
    }

    /// <summary>
    /// Same mapping as AssignFromXml, but each source is a dictionary entry looked up by exact key.
    /// </summary>
    [ContentProperty("To")]
    public sealed class AssignFromDictionary<T> : CodeActivity
    {
        private IDictionary<string, OutArgument> outputs;

        [Editor(typeof (Editors.DynamicArgumentDictionaryEditor), typeof (PropertyValueEditor))]
        [Browsable(true), Category("Output")]
        public IDictionary<string, OutArgument> To
        {
            get
            {
                if (outputs == null)
                {
                    outputs = new Dictionary<string, OutArgument>();
                }
                return outputs;
            }
        }

        [RequiredArgument, Category("Input"), DefaultValue(null)]
        public InArgument<Dictionary<string, T>> From { get; set; }

        [Category("Input")]
        public bool ValidateName { get; set; }

        protected override void Execute(CodeActivityContext context)
        {
            // A null dictionary is rejected. The message uses the Visual Basic expression text
            // when From is a VisualBasicValue, otherwise the literal "From".
            Dictionary<string, T> dictionary = context.GetValue(From);

            if(dictionary == null)
            {
                var expression = From.Expression as Microsoft.VisualBasic.Activities.VisualBasicValue<Dictionary<string, T>>;
                throw new ArgumentException(string.Format("The variable '{0}' nust be existed", expression != null ? expression.ExpressionText : "From"));
            }

            To.Keys.ToList().ForEach(name => {
                if (name.StartsWith("//")) return;
                // Lookup uses the dictionary's own key comparer, so by default "id" does not match
                // "Id".
                bool exist = dictionary.ContainsKey(name);
                if(ValidateName && !exist)
                {
                    throw new ArgumentException(String.Format("The output variable '{0}' doesn't exist", name));
                }
                if(exist)
                {
                    Type varType = To[name].ArgumentType;
                    if (varType == typeof (string))
                    {
                        // String targets go through Convert.ToString, so a non-string T is
                        // formatted rather than cast.
                        To[name].Set(context, Convert.ToString(dictionary[name]));
                    }
                    else if (varType.IsPrimitive)
                    {
                        To[name].Set(context, Convert.ChangeType(dictionary[name], varType));                                 
                    }
                    else if (varType == typeof (DateTime))
                    {
                        To[name].Set(context, Convert.ToDateTime(dictionary[name]));
                    }
                    else if (varType == typeof(Guid))
                    {
                        // Guid and XElement targets first turn the value into text with ToString.
                        // For XElement that text must be well-formed XML, or Parse throws.
                        To[name].Set(context, new Guid(dictionary[name].ToString()));                                 
                    }
                    else if (varType == typeof (XElement))
                    {
                        To[name].Set(context, XElement.Parse(dictionary[name].ToString()));
                    }
                    else
                    {
                        // Unsupported targets throw with the dictionary's value type T in the
                        // message, not the output argument's type.
                        throw new NotSupportedException(typeof (T).FullName);
                    }
                }
            });
        }
    }   
}
