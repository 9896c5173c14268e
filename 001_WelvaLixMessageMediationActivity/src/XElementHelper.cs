/*
 * Extension methods over LINQ to XML elements that read, check and edit XML messages. Guard
 * methods such as MustBe, RequiredElement and the attribute checks throw XmlFormatException on
 * failure and otherwise hand back what they were given, so checks can be chained in one
 * expression. Readers turn Key/Value child pairs into dictionaries, fall back to defaults for
 * missing values, and run XPath queries with namespace prefixes registered in a fresh
 * XmlNamespaceManager on each call. Writers change attributes and elements in place, while other
 * methods validate against XSD schemas, detect a WCF MessageVersion from envelope and addressing
 * namespaces, and build Message objects; the class holds no fields, so no state is shared between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Collections;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace WelvaLix.MessageMediationActivityLibrary
{
    public static class XElementHelper
    {
        /// <summary>
        /// Builds an XSLT 1.0 stylesheet whose only content is an xsl:import of href, so the result
        /// acts as a wrapper around the referenced stylesheet. The href is placed into the markup
        /// text as is, so a double quote or a bare ampersand in it makes XElement.Parse throw.
        /// </summary>
        public static XElement ImportXslStylesheet(string href)
        {
            return XElement.Parse(string.Format("<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:import href=\"{0}\"/></xsl:stylesheet>", href));
        }

        /// <summary>
        /// Each element's Value joins all of its descendant text, and the array keeps sequence
        /// order; an empty sequence gives an empty array.
        /// </summary>
        public static string[] ToStringArray(this IEnumerable<System.Xml.Linq.XElement> elements)
        {
            return elements.Select(e => e.Value).ToArray();
        }

        /// <summary>
        /// Fills a dictionary whose closed generic type is known only at run time. The instance
        /// comes from the type's parameterless constructor, its second generic argument is the
        /// value type, and Add is bound dynamically with a string key taken from each item's Key
        /// child. Example: for Dictionary&lt;string,int&gt; and an item with Key "a" and Value "5",
        /// the entry "a" -&gt; 5 is added. An empty sequence returns the empty dictionary.
        /// </summary>
        public static object ToDictionary(this IEnumerable<XElement> elements, Type type)
        {
            dynamic value = null;
            Type[] genericArguments = type.GetGenericArguments();
            // A type with fewer than two generic arguments makes this index throw
            // IndexOutOfRangeException.
            Type valueType = genericArguments[1];
            dynamic dictionary = Activator.CreateInstance(type);

            XElement firstElement = elements.FirstOrDefault();
            if (firstElement != null)
            {
                // The Key and Value names take the first element's namespace, so every element
                // must share it; for an element in another namespace Element returns null and
                // reading Value throws NullReferenceException.
                XName keyName = XName.Get("Key", firstElement.Name.NamespaceName);
                XName valueName = XName.Get("Value", firstElement.Name.NamespaceName);
                string key;
                foreach (XElement e in elements)
                {
                    key = e.Element(keyName).Value;
                    // Guid does not implement IConvertible, so Convert.ChangeType cannot turn a
                    // string into a Guid; the Guid constructor parses the text first, and
                    // ChangeType then only returns that Guid because the types already match.
                    if (typeof(Guid) == valueType)
                    {
                        value = System.Convert.ChangeType(new Guid(e.Element(valueName).Value), valueType);
                    }
                    else
                    {
                        value = System.Convert.ChangeType(e.Element(valueName).Value, valueType);
                    }
                    // A repeated key makes Add throw ArgumentException.
                    dictionary.Add(key, value);
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Items default to Property children in root's own namespace. Example: &lt;r
        /// xmlns="u"&gt;&lt;Property&gt;&lt;Key&gt;a&lt;/Key&gt;&lt;Value&gt;1&lt;/Value&gt;&lt;/Property&gt;&lt;/r&gt;
        /// gives {"a": 1} for TVal of int.
        /// </summary>
        public static Dictionary<string, TVal> ToDictionary<TVal>(this System.Xml.Linq.XElement root) where TVal : new()
        {
            return ToDictionary<TVal>(root, XName.Get("Property", root.Name.NamespaceName));
        }

        public static Dictionary<string, TVal> ToDictionary<TVal>(this System.Xml.Linq.XElement root, XName xname) where TVal : new()
        {
            return ToDictionary<TVal>(root.Elements(xname));
        }

        /// <summary>
        /// Key and Value are looked up in each element's own namespace, so items may differ in
        /// namespace. Enumerable.ToDictionary throws ArgumentException on a duplicate key, and an
        /// item without a Key or Value child throws NullReferenceException. Convert.ChangeType uses
        /// the current culture, so text such as "1.5" converts to double differently under
        /// different cultures.
        /// </summary>
        public static Dictionary<string, TVal> ToDictionary<TVal>(this IEnumerable<System.Xml.Linq.XElement> elements) where TVal : new()
        {
            // Guid goes through its constructor first for the same reason as in the
            // reflection-based overload.
            if (typeof(Guid) == typeof(TVal))
            {
                return elements
                    .ToDictionary(
                    element => element.Element(XName.Get("Key", element.Name.NamespaceName)).Value,
                    element => (TVal)System.Convert.ChangeType(new Guid(element.Element(XName.Get("Value", element.Name.NamespaceName)).Value), typeof(TVal)));
            }
            return elements
                .ToDictionary(
                element => element.Element(XName.Get("Key", element.Name.NamespaceName)).Value,
                element => (TVal)System.Convert.ChangeType(element.Element(XName.Get("Value", element.Name.NamespaceName)).Value, typeof(TVal)));
        }

        /// <summary>
        /// Unlike the generic overload, the Property name takes root.GetDefaultNamespace(), the
        /// unprefixed namespace in scope, not the namespace of root's own name. For a prefixed root
        /// such as &lt;p:r xmlns:p="u"&gt; with no default namespace, Property items are searched
        /// for in no namespace.
        /// </summary>
        public static Dictionary<string, string> ToDictionary(this System.Xml.Linq.XElement root)
        {
            return ToDictionary(root, XName.Get("Property", root.GetDefaultNamespace().NamespaceName));
        }

        /// <summary>
        /// Key and Value are looked up in xname's namespace, not in each item's namespace;
        /// duplicate keys throw ArgumentException.
        /// </summary>
        public static Dictionary<string, string> ToDictionary(this System.Xml.Linq.XElement root, XName xname)
        {
            return root.Elements(xname)
                .ToDictionary(
                element => element.Element(XName.Get("Key", xname.NamespaceName)).Value,
                element => element.Element(XName.Get("Value", xname.NamespaceName)).Value);
        }

        /// <summary>
        /// Keeps the text values as strings; namespaces come from each item, and duplicate keys
        /// throw ArgumentException.
        /// </summary>
        public static Dictionary<string, string> ToDictionary(this IEnumerable<System.Xml.Linq.XElement> elements)
        {
            return elements
                .ToDictionary(
                element => element.Element(XName.Get("Key", element.Name.NamespaceName)).Value,
                element => element.Element(XName.Get("Value", element.Name.NamespaceName)).Value);
        }

        /// <summary>
        /// A null parent throws instead of counting as missing. A child holding only text and no
        /// child elements still returns true.
        /// </summary>
        public static bool IsNullOrNoExistOrNoElements(this XElement parent, XName childName)
        {
            if (parent == null)
                throw new XmlFormatException();

            XElement child = parent.Element(childName);
            return child == null || !child.HasElements;
        }

        /// <summary>
        /// True for a missing child, a self-closed child, and a child whose text is empty or
        /// whitespace, so &lt;a/&gt;, &lt;a&gt;&lt;/a&gt; and &lt;a&gt; &lt;/a&gt; all count.
        /// </summary>
        public static bool IsNullOrNoExistOrEmptyOrWhiteSpace(this XElement parent, XName childName)
        {
            if (parent == null)
                throw new XmlFormatException();

            XElement child = parent.Element(childName);
            return child == null || child.IsEmpty || string.IsNullOrWhiteSpace(child.Value);
        }

        /// <summary>
        /// Applies the same emptiness test to the element itself and throws instead of returning
        /// false.
        /// </summary>
        public static XElement NotNullOrEmpty(this XElement element)
        {
            if (element == null)
                throw new XmlFormatException();

            if (element.IsEmpty || string.IsNullOrWhiteSpace(element.Value))
                throw new XmlFormatException(element, "The element is null or empty");
            return element;
        }

        /// <summary>
        /// XName equality compares namespace and local name, so the right local name in another
        /// namespace still throws.
        /// </summary>
        public static XElement MustBe(this XElement element, XName name)
        {
            if (element == null)
                throw new XmlFormatException();

            if (!element.Name.Equals(name))
                throw new XmlFormatException(element, string.Format("Didn't find required element {0}", name));
            return element;
        }

        public static XElement MustBe(this XElement element, XName name, string format, params object[] args)
        {
            if (element == null)
                throw new XmlFormatException();

            if (!element.Name.Equals(name))
                throw new XmlFormatException(element, string.Format(format, args));
            return element;
        }

        /// <summary>
        /// Element looks only at the first child with that name; the exception message is that
        /// child's text, not a fixed message.
        /// </summary>
        public static XElement MustNotExist(this XElement parent, XName childName)
        {
            if (parent == null)
                throw new XmlFormatException();

            XElement child = parent.Element(childName);
            if (child != null)
                throw new XmlFormatException(parent, child.Value);
            return parent;
        }

        public static XElement MustNotExist(this XElement parent, XName childName, string format, params object[] args)
        {
            if (parent == null)
                throw new XmlFormatException();

            XElement child = parent.Element(childName);
            if (child != null)
                throw new XmlFormatException(parent, string.Format(format, args));
            return parent;
        }

        /// <summary>
        /// Element returns only the first child with childName, so later children of that name are
        /// not checked.
        /// </summary>
        public static XElement MustNotExistOrNotEmpty(this XElement parent, XName childName)
        {
            if (parent == null)
                throw new XmlFormatException();

            XElement child = parent.Element(childName);
            // A child that holds only whitespace counts as empty, and such a child is allowed. Any
            // child with visible text throws, and the exception carries that text.
            if (child != null && !string.IsNullOrWhiteSpace(child.Value))
                throw new XmlFormatException(parent, child.Value);
            return parent;
        }

        /// <summary>
        /// The child is located by XPathSelectElementOrDefault, with ns's local name registered as
        /// a prefix for its namespace, and a found child that has child elements throws with a
        /// message naming the expression.
        /// </summary>
        public static XElement MustNotExistOrNotEmpty(this XElement parent, string expression, XName ns)
        {
            if (parent == null)
                throw new XmlFormatException();

            XElement child = parent.XPathSelectElementOrDefault(expression, ns);
            if ((child != null && (child.NodeType == XmlNodeType.Text && (!string.IsNullOrEmpty(child.Value)
                || !string.IsNullOrWhiteSpace(child.Value))))
                ||
                (child != null && child.HasElements))
                throw new XmlFormatException(parent, child.NodeType == XmlNodeType.Text ? child.Value : "MustNotExistOrNotEmpty '" + expression + "'");
            return parent;
        }

        /// <summary>
        /// Any XPath match throws. Example: ns = XName.Get("s", "urn:x") registers prefix s, so
        /// expression "s:Header" finds a Header child in urn:x.
        /// </summary>
        public static XElement MustNotExist(this XElement parent, string expression, XName ns)
        {
            if (parent == null)
                throw new XmlFormatException();

            XElement child = parent.XPathSelectElementOrDefault(expression, ns);
            if (child != null)
                throw new XmlFormatException(parent, child.NodeType == XmlNodeType.Text ? child.Value : "MustNotExist '" + expression + "'");
            return parent;
        }

        /// <summary>
        /// Each non-empty byte array is decoded as UTF-8 and parsed as one schema document, while
        /// empty arrays are skipped; if every array is empty no schemas remain and the element is
        /// returned without validation.
        /// </summary>
        public static XElement MustBeValid(this XElement element, params byte[][] schemas)
        {
            List<XElement> schemaCollection = new List<XElement>();
            foreach (byte[] schema in schemas)
            {
                if (schema.Length > 0)
                    schemaCollection.Add(XElement.Parse(Encoding.UTF8.GetString(schema, 0, schema.Length)));
            }
            return MustBeValid(element, false, schemaCollection.ToArray());
        }

        public static XElement MustBeValid(this XElement element, params XElement[] schemas)
        {
            return MustBeValid(element, false, schemas);
        }

        /// <summary>
        /// With null or no schemas the element comes back unvalidated. Otherwise all schemas are
        /// compiled into one set, and one of them must have the element's namespace as its target,
        /// both empty counting as a match, or ArgumentException is thrown. Validation runs on a
        /// copy and, with no handler passed, throws XmlSchemaValidationException at the first
        /// error. The result is the copy's root, so callers that want schema info must use the
        /// returned element, not the one they passed.
        /// </summary>
        public static XElement MustBeValid(this XElement element, bool addSchemaInfo, params XElement[] schemas)
        {
            if (element == null)
                throw new XmlFormatException();

            if ((schemas == null) || (schemas.Length == 0))
                return element;

            bool foundSchema = false;
            string targetNamespace = element.Name.NamespaceName;
            XmlSchemaSet schemaSet = new XmlSchemaSet();
            foreach (XElement schema in schemas)
            {
                // A null target namespace tells XmlSchemaSet to take it from the schema's own
                // targetNamespace attribute.
                schemaSet.Add(null, schema.CreateReader());
            }
            // Compile must run before Schemas() is read so the namespace check sees the compiled
            // set; schema errors throw here.
            schemaSet.Compile();

            foreach (XmlSchema schema in schemaSet.Schemas())
            {
                if (((string.IsNullOrEmpty(targetNamespace)) && (string.IsNullOrEmpty(schema.TargetNamespace)))
                    || (targetNamespace == schema.TargetNamespace))
                {
                    foundSchema = true;
                    break;
                }
            }

            if (!foundSchema)
            {
                throw new ArgumentException(string.Format("Missing schema for element '{0}'", element.Name));
            }
            else
            {
                // Loading through a reader builds a separate tree, so validation and added schema
                // info never touch the caller's element.
                XDocument doc = XDocument.Load(element.CreateReader());
                doc.Validate(schemaSet, null, addSchemaInfo);
                return doc.Root;
            }
        }

        /// <summary>
        /// Passes whenever GetMessageVersion recognises both the envelope and the Action namespace,
        /// wherever the Envelope sits inside the element.
        /// </summary>
        public static XElement MustBeMessage(this XElement element)
        {
            if (element == null)
                throw new XmlFormatException();

            if (element.GetMessageVersion() == null)
                throw new XmlFormatException(element, "The element is not a soap message");
            return element;
        }

        /// <summary>
        /// The value comparison is ordinal and case-sensitive, so "True" does not match "true".
        /// </summary>
        public static XElement AttributeValueMustBe(this XElement element, XName name, string value)
        {
            if (element == null)
                throw new XmlFormatException();

            XAttribute attribute = element.Attribute(name);

            if (attribute == null)
                throw new XmlFormatException(element, string.Format("Attribute '{0}' doesn't exist", name.ToString()));

            if (attribute.Value != value)
                throw new XmlFormatException(element, string.Format("Attribute '{0}' has different value '{1} != {2}'", name.ToString(), attribute.Value, value));

            return element;
        }

        /// <summary>
        /// int.TryParse accepts leading and trailing whitespace and a sign; text outside the int
        /// range, such as "3000000000", throws like any other invalid text.
        /// </summary>
        public static int AttributeValueMustBeInt(this XElement element, XName name)
        {
            int value = 0;

            if (element == null)
                throw new XmlFormatException();

            XAttribute attribute = element.Attribute(name);

            if (attribute == null)
                throw new XmlFormatException(element, string.Format("Attribute '{0}' doesn't exist", name.ToString()));

            if (!int.TryParse(attribute.Value, out value))
                throw new XmlFormatException(element, string.Format("Value '{0}' of attribute '{1}' is not valid for int", attribute.Value, name.ToString()));

            return value;
        }

        /// <summary>
        /// Value joins all descendant text, so an element with children is parsed on their combined
        /// text; empty text throws.
        /// </summary>
        public static int ValueMustBeInt(this XElement element)
        {
            int value = 0;

            if (element == null)
                throw new XmlFormatException();

            if (!int.TryParse(element.Value, out value))
                throw new XmlFormatException(element, "Not valid int value");

            return value;
        }

        public static int ValueMustBeInt(this XElement element, string format, params object[] args)
        {
            int value = 0;

            if (element == null)
                throw new XmlFormatException();

            if (!int.TryParse(element.Value, out value))
                throw new XmlFormatException(element, string.Format(format, args));

            return value;
        }

        /// <summary>
        /// A null parent throws ArgumentNullException here, not XmlFormatException; a self-closed
        /// or whitespace-only child yields defaultValue.
        /// </summary>
        public static string ValueOrDefault(this XElement parent, XName childName, string defaultValue)
        {
            if (parent == null)
                throw new ArgumentNullException("parent element");

            XElement child = parent.Element(childName);
            if (child != null && !child.IsEmpty && !string.IsNullOrWhiteSpace(child.Value))
                return child.Value;
            else
                return defaultValue;
        }

        /// <summary>
        /// Only a missing attribute yields the default; a present but empty attribute returns an
        /// empty string.
        /// </summary>
        public static string AttributeValueOrDefault(this XElement element, XName name, string value)
        {
            if (element == null)
                throw new ArgumentNullException("parent element");

            XAttribute attr = element.Attribute(name);
            if (attr == null)
                return value;
            else
                return attr.Value;
        }

        /// <summary>
        /// A missing attribute is written onto the element with the default, so the input tree
        /// changes; a null default makes the XAttribute constructor throw.
        /// </summary>
        public static string AttributeValueOrSetDefault(this XElement element, XName name, string value)
        {
            if (element == null)
                throw new ArgumentNullException("parent element");

            XAttribute attr = element.Attribute(name);
            if (attr == null)
            {
                element.Add(new XAttribute(name, value));
                return value;
            }
            else
                return attr.Value;
        }

        /// <summary>
        /// Unlike AttributeValueOrSetDefault, an existing attribute with an empty value is also
        /// overwritten with the default.
        /// </summary>
        public static string AttributeMustValueOrSetDefault(this XElement element, XName name, string value)
        {
            if (element == null)
                throw new ArgumentNullException("parent element");

            XAttribute attr = element.Attribute(name);
            if (attr == null)
            {
                element.Add(new XAttribute(name, value));
                return value;
            }
            else
            {
                if (string.IsNullOrEmpty(attr.Value))
                    attr.SetValue(value);
                return attr.Value;
            }
        }

        /// <summary>
        /// SetAttributeValue adds or replaces the attribute, and a null value removes it; the given
        /// value is returned either way.
        /// </summary>
        public static string AttributeSetValue(this XElement element, XName name, string value)
        {
            if (element == null)
                throw new ArgumentNullException("parent element");

            element.SetAttributeValue(name, value);
            return value;
        }

        /// <summary>
        /// Example: existing "a" and value "b" give "a | b"; a missing or empty attribute is simply
        /// set to value. With a null value and no attribute, nothing is written and reading the
        /// attribute back throws NullReferenceException.
        /// </summary>
        public static string AttributeAppendValue(this XElement element, XName name, string value, string delimiter = " | ")
        {
            if (element == null)
                throw new ArgumentNullException("parent element");

            XAttribute attr = element.Attribute(name);
            if (attr == null || string.IsNullOrEmpty(attr.Value))
            {
                element.SetAttributeValue(name, value);
            }
            else
            {
                element.SetAttributeValue(name, attr.Value + delimiter + value);
            }
            return element.Attribute(name).Value;
        }

        /// <summary>
        /// Uses the same emptiness test as IsNullOrNoExistOrEmptyOrWhiteSpace, so a missing,
        /// self-closed or whitespace-only child returns the default.
        /// </summary>
        public static string ElementValueOrDefault(this XElement element, XName name, string value)
        {
            if (element == null)
                throw new ArgumentNullException("parent element");

            if (element.IsNullOrNoExistOrEmptyOrWhiteSpace(name))
                return value;
            else
                return element.Element(name).Value;
        }

        /// <summary>
        /// Calls the library XPathSelectElement, which takes no namespace resolver, so the
        /// expression cannot use prefixes; a matched but empty child returns its empty text, not
        /// the default.
        /// </summary>
        public static string ElementValueOrDefault(this XElement element, string expression, string value = "")
        {
            if (element == null)
                throw new ArgumentNullException("parent element");

            XElement child = element.XPathSelectElement(expression);
            if (child != null)
                return child.Value;
            else
                return value;
        }

        /// <summary>
        /// Returns the XAttribute itself, so callers can read or change its value.
        /// </summary>
        public static XAttribute RequiredAttribute(this XElement element, XName name)
        {
            if (element == null)
                throw new ArgumentNullException("parent element");

            XAttribute attr = element.Attribute(name);
            if (attr == null)
                throw new XmlFormatException(element, string.Format("Attribute '{0}' doesn't exist", name));
            else
                return attr;
        }

        public static XAttribute RequiredAttribute(this XElement element, XName name, string format, params object[] args)
        {
            if (element == null)
                throw new ArgumentNullException("parent element");

            XAttribute attr = element.Attribute(name);
            if (attr == null)
                throw new XmlFormatException(element, string.Format(format, args));
            else
                return attr;
        }

        /// <summary>
        /// Element returns only the first child with that name.
        /// </summary>
        public static XElement RequiredElement(this XElement parent, XName childName)
        {
            if (parent == null)
                throw new ArgumentNullException("parent element");

            XElement child = parent.Element(childName);
            if (child == null)
                throw new XmlFormatException(parent, string.Format("Didn't find required child element {0}", childName));
            else
                return child;
        }

        public static XElement RequiredElement(this XElement parent, XName childName, string format, params object[] args)
        {
            if (parent == null)
                throw new ArgumentNullException("parent element");

            XElement child = parent.Element(childName);
            if (child == null)
                throw new XmlFormatException(parent, string.Format(format, args));
            else
                return child;
        }

        /// <summary>
        /// parent.Elements never returns null; the result is a lazy query, so Count() walks it here
        /// and the caller walks it again, seeing any changes made in between.
        /// </summary>
        public static IEnumerable<XElement> RequiredElements(this XElement parent, XName childName)
        {
            if (parent == null)
                throw new ArgumentNullException("parent element");

            IEnumerable<XElement> children = parent.Elements(childName);
            if (children == null || children.Count() == 0)
                throw new XmlFormatException(parent, string.Format("Didn't find required child elements {0}", childName));
            else
                return children;
        }

        public static IEnumerable<XElement> RequiredElements(this XElement parent, XName childName, string format, params object[] args)
        {
            if (parent == null)
                throw new ArgumentNullException("parent element");

            IEnumerable<XElement> children = parent.Elements(childName);
            if (children == null || children.Count() == 0)
                throw new XmlFormatException(parent, string.Format(format, args));
            else
                return children;
        }

        /// <summary>
        /// A missing child is created empty; an existing child loses all its nodes, text and
        /// elements alike, but keeps its attributes. The parent is returned, not the child.
        /// </summary>
        public static XElement EmptyElement(this XElement parent, XName childName)
        {
            if (parent == null)
                throw new ArgumentNullException("parent element");

            XElement child = parent.Element(childName);
            if (child == null)
            {
                parent.Add(new XElement(childName));
                return parent;
            }
            else
            {
                child.RemoveNodes();
                return parent;
            }
        }

        /// <summary>
        /// Only the first child with that name is removed; a missing child is not an error.
        /// </summary>
        public static XElement RemoveElement(this XElement parent, XName childName)
        {
            if (parent == null)
                throw new ArgumentNullException("parent element");
            
            XElement child = parent.Element(childName);
            if (child == null)
                return parent;
            else
            {
                child.Remove();
                return parent;
            }
        }

        public static XElement RemoveAttribute(this XElement element, XName attributeName)
        {
            if (element == null)
                throw new ArgumentNullException("element");

            XAttribute attribute = element.Attribute(attributeName);
            if (attribute != null)
                attribute.Remove();
            return element;
        }

        /// <summary>
        /// Registers ns.LocalName as a prefix bound to ns.NamespaceName; for example XName.Get("s",
        /// "urn:a") makes "s:" usable in the expression. No match returns null.
        /// </summary>
        public static XElement XPathSelectElementOrDefault(this XNode node, string expression, XName ns, bool bThrow = true)
        {
            XmlNamespaceManager nsManager = new XmlNamespaceManager(new NameTable());
            if (ns != null)
                nsManager.AddNamespace(ns.LocalName, ns.NamespaceName);
            return node.XPathSelectElement(expression, nsManager);
        }

        /// <summary>
        /// No match throws only when bThrow is set; node is then cast to XElement for the
        /// exception, so that path expects an element.
        /// </summary>
        public static XElement XPathSelectElement(this XNode node, string expression, XName ns, bool bThrow = true)
        {
            XmlNamespaceManager nsManager = new XmlNamespaceManager(new NameTable());
            if (ns != null)
                nsManager.AddNamespace(ns.LocalName, ns.NamespaceName);
            XElement child = node.XPathSelectElement(expression, nsManager);
            if (child == null)
            {
                if (bThrow)
                    throw new XmlFormatException((XElement)node, string.Format("Didn't find required child element for xpath = {0}", expression));
            }
            return child;
        }

        /// <summary>
        /// ns is turned into a dictionary by ToDictionary and handed to the dictionary overload,
        /// which registers each key as a prefix bound to its value.
        /// </summary>
        public static XElement XPathSelectElement(this XNode node, string expression, string ns, bool bThrow = true)
        {
            return XPathSelectElement(node, expression, ns.ToDictionary(), bThrow);
        }

        /// <summary>
        /// Every pair registers its key as a prefix for its value, so one expression can use
        /// several namespaces.
        /// </summary>
        public static XElement XPathSelectElement(this XNode node, string expression, Dictionary<string, string> ns, bool bThrow = true)
        {
            XmlNamespaceManager nsManager = new XmlNamespaceManager(new NameTable());
            if (ns != null)
            {
                foreach (KeyValuePair<string, string> kvp in ns)
                    nsManager.AddNamespace(kvp.Key, kvp.Value);
            }
            XElement child = node.XPathSelectElement(expression, nsManager);
            if (child == null)
            {
                if (bThrow)
                    throw new XmlFormatException((XElement)node, string.Format("Didn't find required child element for xpath = {0}", expression));
            }
            return child;
        }

        /// <summary>
        /// Same prefix rule as XPathSelectElementOrDefault; an empty result throws only when bThrow
        /// is set.
        /// </summary>
        public static IEnumerable<XElement> XPathSelectElements(this XNode node, string expression, XName ns, bool bThrow = true)
        {
            XmlNamespaceManager nsManager = new XmlNamespaceManager(new NameTable());
            if (ns != null)
                nsManager.AddNamespace(ns.LocalName, ns.NamespaceName);
            IEnumerable<XElement> children = node.XPathSelectElements(expression, nsManager);
            // XPathSelectElements returns an empty sequence when nothing matches, not null.
            if (!children.Any())
            {
                if (bThrow)
                    throw new XmlFormatException((XElement)node, string.Format("Didn't find required child elements for xpath = {0}", expression));
            }
            return children;
        }

        public static IEnumerable<XElement> XPathSelectElements(this XNode node, string expression, string ns, bool bThrow = true)
        {
            return XPathSelectElements(node, expression, ns.ToDictionary(), bThrow);
        }

        public static IEnumerable<XElement> XPathSelectElements(this XNode node, string expression, Dictionary<string, string> ns, bool bThrow = true)
        {
            XmlNamespaceManager nsManager = new XmlNamespaceManager(new NameTable());
            if (ns != null)
            {
                foreach (KeyValuePair<string, string> kvp in ns)
                    nsManager.AddNamespace(kvp.Key, kvp.Value);
            }
            IEnumerable<XElement> children = node.XPathSelectElements(expression, nsManager);
            if (!children.Any())
            {
                if (bThrow)
                    throw new XmlFormatException((XElement)node, string.Format("Didn't find required child elements for xpath = {0}", expression));
            }
            return children;
        }

        /// <summary>
        /// Takes the first element named Envelope in document order, the message itself included,
        /// and the first descendant named Action under it, matching on local name in any namespace.
        /// The envelope namespace maps to SOAP 1.1, SOAP 1.2 or None, and the Action namespace to
        /// WS-Addressing 1.0, August 2004 or None. Example: a SOAP 1.2 envelope with a 2005/08
        /// Action gives Soap12WSAddressing10. A missing Envelope or Action, an empty namespace, or
        /// any unlisted namespace returns null.
        /// </summary>
        public static MessageVersion GetMessageVersion(this XElement message)
        {
            XElement envelope = message.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "Envelope");
            if (envelope != null)
            {
                string soapNS = envelope.Name.NamespaceName;
                XElement action = envelope.Descendants().FirstOrDefault(e => e.Name.LocalName == "Action");
                if (action != null)
                {
                    string addrNS = action.Name.NamespaceName;
                    if (!string.IsNullOrEmpty(soapNS) && !string.IsNullOrEmpty(addrNS))
                    {
                        EnvelopeVersion envelopeVersion = null;
                        if (soapNS == "http://schemas.xmlsoap.org/soap/envelope/")
                            envelopeVersion = EnvelopeVersion.Soap11;
                        else if (soapNS == "http://www.w3.org/2003/05/soap-envelope")
                            envelopeVersion = EnvelopeVersion.Soap12;
                        else if (soapNS == "http://schemas.microsoft.com/ws/2005/05/envelope/none")
                            envelopeVersion = EnvelopeVersion.None;

                        if (envelopeVersion != null)
                        {
                            AddressingVersion addressingVersion = null;
                            if (addrNS == "http://www.w3.org/2005/08/addressing")
                                addressingVersion = AddressingVersion.WSAddressing10;
                            else if (addrNS == "http://schemas.xmlsoap.org/ws/2004/08/addressing")
                                addressingVersion = AddressingVersion.WSAddressingAugust2004;
                            else if (addrNS == "http://schemas.microsoft.com/ws/2005/05/addressing/none")
                                addressingVersion = AddressingVersion.None;

                            if (addressingVersion != null)
                                return MessageVersion.CreateVersion(envelopeVersion, addressingVersion);
                        }
                    }
                }
            }
            return null;
        }

        public static Message ToMessage(this XElement envelope)
        {
            // The envelope is read through an XmlReader, and int.MaxValue lifts the size limit on
            // buffered headers; the version comes from GetMessageVersion.
            return Message.CreateMessage(envelope.CreateReader(), int.MaxValue, envelope.GetMessageVersion());
        }

        /// <summary>
        /// SetAttributeValue with a null value removes the attribute instead of setting it.
        /// </summary>
        public static XElement SetAttribute(this XElement element, XName name, Object value)
        {
            element.SetAttributeValue(name, value);

            return element;
        }

        /// <summary>
        /// The string is split on '|' into name and value pairs by ToDictionary; each name becomes
        /// an XName with no namespace.
        /// </summary>
        public static XElement SetAttribute(this XElement element, string listOfAttributes)
        {
            Dictionary<string, string> attributeDic = listOfAttributes.ToDictionary('|');

            foreach (KeyValuePair<string, string> kvp in attributeDic)
            {
                element.SetAttributeValue(kvp.Key, kvp.Value);
            }
            return element;
        }

        /// <summary>
        /// Only each attribute's name and value are copied; the source attributes stay where they
        /// are.
        /// </summary>
        public static XElement SetAttribute(this XElement element, IEnumerable<XAttribute> attributes)
        {
            foreach (XAttribute attr in attributes)
                element.SetAttributeValue(attr.Name, attr.Value);
            return element;
        }

        /// <summary>
        /// RequiredElement throws XmlFormatException when the child is missing, so nothing is
        /// changed in that case.
        /// </summary>
        public static XElement SetAttributeOnChild(this XElement parent, XName childName, string listOfAttributes)
        {
            XElement expectedChildElement = parent.RequiredElement(childName);
            expectedChildElement.SetAttribute(listOfAttributes);
            return parent;
        }

        public static XElement SetAttributeOnChild(this XElement parent, XName childName, XName attributeName, Object attributeValue)
        {
            XElement child = parent.RequiredElement(childName);
            child.SetAttributeValue(attributeName, attributeValue);
            return parent;
        }

        public static XElement SetAttributeOnChild(this XElement parent, string expression, XName attributeName, Object attributeValue)
        {
            // The library XPathSelectElement returns null when nothing matches, and the next line
            // then throws NullReferenceException.
            XElement child = parent.XPathSelectElement(expression);
            child.SetAttributeValue(attributeName, attributeValue);
            return parent;
        }

        public static XElement SetAttributeOnChild(this XElement parent, XName childName, IEnumerable<XAttribute> attributes)
        {
            XElement expectedChildElement = parent.RequiredElement(childName);
            expectedChildElement.SetAttribute(attributes);
            return parent;
        }

        /// <summary>
        /// Add copies a node that already has a parent instead of moving it, so content taken from
        /// another tree stays there too.
        /// </summary>
        public static XElement AddElement(this XElement root, Object content)
        {
            root.Add(content);
            return root;
        }

        /// <summary>
        /// Builds a new tree with every element moved into ns under the same local name; the
        /// original is not changed. Attributes named xmlns, the default namespace declarations, are
        /// dropped, but prefixed declarations such as xmlns:p have local name p and are kept.
        /// Example: &lt;a xmlns="u"&gt;&lt;b/&gt;&lt;/a&gt; with ns v becomes a and b in v. Text
        /// and other non-element nodes are copied because they already have a parent.
        /// </summary>
        public static XElement CloneElement(this XElement element, XNamespace ns)
        {
            return new XElement(XName.Get(element.Name.LocalName, ns.NamespaceName),
                                element.Attributes().Where(a => a.Name.LocalName != "xmlns"),
                                element.Nodes().Select(n => n is XElement ? CloneElement((XElement)n, ns) : n));
        }

        /// <summary>
        /// The clone copies only the attributes and child elements, so text and comments directly
        /// under the element are left out; the original tree is untouched. The XPath match, found
        /// without throwing, has its text replaced only when it is a non-empty leaf whose text
        /// IsBase64 accepts.
        /// </summary>
        public static XElement CloneElementAndReplaceBase64Value(this XElement element, string xpathexpression, XName ns, string text = "... Base64String ...")
        {
            XElement clone = new XElement(element.Name,
                                                        element.Attributes(),
                                                        element.Elements());
            XElement replaceElement = clone.XPathSelectElement(xpathexpression, ns, false);
            if (replaceElement != null && !replaceElement.HasElements && !replaceElement.IsEmpty)
            {
                if (replaceElement.Value != null)
                {
                    if (replaceElement.Value.IsBase64())
                    {
                        replaceElement.Value = text;
                    }
                }
            }
            return clone;
        }

        public static XElement AddElementWithDefaultNamespace(this XElement root, XElement element)
        {
            // The element is cloned into root's namespace first, so it joins root's namespace
            // instead of keeping its own.
            root.Add(element.CloneElement(root.Name.NamespaceName));
            return root;
        }

        public static XElement AddFirstElement(this XElement root, Object content)
        {
            // AddFirst places content before the existing child nodes.
            root.AddFirst(content);
            return root;
        }

        public static XElement ReplaceWithElement(this XElement element, params Object[] replacement)
        {
            // The returned element is the one removed from the tree, not the replacement.
            element.ReplaceWith(replacement);
            return element;
        }

        /// <summary>
        /// element.ToString() with no argument binds to XElement's own instance method, because
        /// instance methods win over extensions, so this runs only when bflagShow is passed
        /// explicitly. When false, the result keeps the name and attributes but its content is a
        /// single comment in place of the children.
        /// </summary>
        public static string ToString(this XElement element, bool bflagShow = true)
        {
            if (bflagShow)
                return element.ToString();

            XElement safeElement = new XElement(element.Name);
            safeElement.Add(new XComment("... disable by flagShow ..."));
            foreach (XAttribute attribute in element.Attributes())
            {
                // Namespace declaration attributes are copied along with ordinary ones.
                safeElement.AttributeSetValue(attribute.Name, attribute.Value);
            }
            
            return safeElement.ToString();
        }

        public static string ToBase64String(this XElement element, bool bPadding = false)
        {
            if (element == null)
                throw new XmlFormatException();

            // Serialises without indentation and drops duplicate namespace declarations, so the
            // same tree always yields the same text before encoding.
            string flatten = element.ToString(SaveOptions.DisableFormatting | SaveOptions.OmitDuplicateNamespaces);
            byte[] bytes = Encoding.UTF8.GetBytes(flatten);
            // When bPadding is true, trailing '=' signs are trimmed; for example 4 bytes encode to
            // 8 characters ending in "==", which become 6.
            if (bPadding)
                return Convert.ToBase64String(bytes).TrimEnd('=');
            else
                return Convert.ToBase64String(bytes);
        }
    }
}
