/*
 * Builds a WCF message by running an XSLT stylesheet, supplied as an XElement, over a fixed
 * one-element input document, so the output depends only on the stylesheet and its parameters.
 * Execute turns the Parameters entries into XSLT parameters, loads the stylesheet, transforms, and
 * reads the result as a complete envelope in the chosen message version. It then attaches the
 * optional headers, building them from XML through CreateHeader where needed, and sets the Message
 * output. Errors in loading, and errors in transforming or building the message, are each rethrown
 * wrapped with the activity's display name.
 */
using System.Activities;
using System.ComponentModel;
using System.Collections.Generic;
using System.ServiceModel.Channels;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.Linq;
using WelvaLix.MessageMediationActivityLibrary.Editors;
using System.Activities.Presentation.PropertyEditing;
using System.IO;
using System.Text;
using System.Xml.XPath;
using System;
using WelvaLix.Activities.Azure.Messaging;

namespace WelvaLix.MessageMediationActivityLibrary
{
    /// <summary>
    /// It loads the given Xml Transformation (Xslt) and creates an output message according to
    /// the given output message version. The optional message headers and arguments
    /// can be added.
    /// </summary>
    [System.Windows.Markup.ContentProperty("Parameters")]
    public sealed class CreateMessage : CodeActivity
    {
        /// <summary>
        /// Created lazily by the Parameters getter, so entries added through the property land
        /// here.
        /// </summary>
        private IDictionary<string, InArgument> parameters;
        
        /// <summary>
        /// Specifies the Xml Transformation (Xslt) as an Xml element.
        /// </summary>
        [Category("Input")]
        [RequiredArgument]
        [EditorBrowsable]
        [EditorReuse(false)]
        public InArgument<XElement> Mediator { get; set; }

        /// <summary>
        /// Specifies an optional collection of the message headers.
        /// It can be:
        ///   - collection of System.ServiceModel.Channels.MessageHeader objects
        ///   - Xml Element
        ///   - System.ServiceModel.Channels.MessageHeader object
        /// </summary>
        [Category("Input")]
        [DefaultValue(null)]
        public InArgument<object> Headers { get; set; }

        /// <summary>
        /// Specifies an optional dictionary of the parameters to use in the Xml Transformation (Xslt).
        /// </summary>
        [Category("Input")]
        [Browsable(true)]
        [Editor(typeof(DynamicArgumentDictionaryEditor), typeof(PropertyValueEditor))]
        public IDictionary<string, InArgument> Parameters
        {
            get
            {
                // Lazy creation means Parameters never returns null.
                if (parameters == null)
                    parameters = new Dictionary<string, InArgument>();
                return parameters;
            }
        }

        /// <summary>
        /// Specifies the version of the output message.
        /// </summary>
        [DefaultValue(MessageVersionOption.Default)]
        [Category("Input")]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public MessageVersionOption MessageVersion { get; set; }

        /// <summary>
        /// Specifies the output message.
        /// </summary>
        [Category("Output")]
        [RequiredArgument]
        public OutArgument<Message> Message { get; set; }

        /// <summary>
        /// Specifies the file path of the activity.
        /// </summary>
        [Browsable(false)]
        public string SourceUri { get; set; }

        protected override void Execute(CodeActivityContext context)
        {
            XslCompiledTransform xslt = new XslCompiledTransform(false);
            XsltArgumentList xsltArguments = new XsltArgumentList();

            if (Parameters != null && Parameters.Count > 0)
            {
                XName name;
                foreach (var pair in Parameters)
                {
                    // Entries with an empty key, a null argument or no expression are skipped
                    // without error.
                    if (!string.IsNullOrEmpty(pair.Key) && pair.Value != null && pair.Value.Expression != null)
                    {
                        // A key in "{namespace}local" form is split, so "{urn:a}id" gives local
                        // name "id" in namespace "urn:a"; a plain "id" gets the empty namespace.
                        name = XName.Get(pair.Key);

                        // XElement arguments are passed as navigators so the stylesheet can select
                        // nodes inside them; any other value goes in as text, and a null value
                        // becomes an empty string through Convert.ToString.
                        xsltArguments.AddParam(name.LocalName, name.NamespaceName,
                            pair.Value.ArgumentType == typeof(XElement)
                                ? (object)((XNode)pair.Value.Get(context)).CreateNavigator()
                                : Convert.ToString(pair.Value.Get(context)));
                    }
                }
            }

            try
            {
                // The stylesheet is serialized and re-read with maximum quotas, so a large
                // stylesheet is not rejected by reader size limits.
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(Mediator.Get(context).ToString())))
                {
                    var reader = XmlDictionaryReader.CreateTextReader(stream, XmlDictionaryReaderQuotas.Max);
                    xslt.Load(reader);
                }
            }
            catch (Exception exception)
            {
                // The load error's message is copied into the new text and the original kept as
                // the inner exception.
                throw new Exception(string.Format("XslCompiledTransform loading in the activity '{0}' failed, error={1}",
                    DisplayName, exception.Message), exception);
            }

            try
            {
                using (var writeStream = new MemoryStream())
                using (var writer = XmlDictionaryWriter.CreateTextWriter(writeStream, Encoding.UTF8, true))
                using (var reader = XmlDictionaryReader.CreateTextReader(Encoding.UTF8.GetBytes("<Root/>"), XmlDictionaryReaderQuotas.Max))
                {
                    xslt.Transform(reader, xsltArguments, writer);
                    writeStream.Position = 0;

                    var messageReader = XmlDictionaryReader.CreateTextReader(writeStream.ToArray(), XmlDictionaryReaderQuotas.Max);
                    // The transform output is read as a whole envelope, not just a body, with no
                    // limit on header size.
                    var message = System.ServiceModel.Channels.Message.CreateMessage(messageReader, int.MaxValue, LibHelper.MessageVersion(MessageVersion));

                    object messageHeaders = Headers.Get(context);
                    if (messageHeaders != null)
                    {
                        // Only a List<MessageHeader> or a subclass matches; arrays and other
                        // collections fall through to the "Wrong MessageHeader type" exception.
                        if (messageHeaders is List<MessageHeader>)
                        {
                            foreach (MessageHeader header in (List<MessageHeader>)messageHeaders)
                            {
                                message.Headers.Add(header);
                            }
                        }
                        else if (messageHeaders is MessageHeader)
                        {
                            message.Headers.Add((MessageHeader)messageHeaders);
                        }
                        else if (messageHeaders is XElement)
                        {
                            // An element whose local name is "Header" in any case and namespace is
                            // treated as a container, and each child becomes one header; any other
                            // element becomes a single header itself.
                            if (string.Compare(((XElement)messageHeaders).Name.LocalName, "Header", true) == 0)
                            {
                                foreach (XElement headerElement in ((XElement)messageHeaders).Elements())
                                {
                                    message.Headers.Add(CreateHeader(headerElement));
                                }
                            }
                            else
                            {
                                message.Headers.Add(CreateHeader((XElement)messageHeaders));
                            }
                        }
                        else
                        {
                            // Thrown inside the try block, so it reaches the caller wrapped by the
                            // catch below.
                            throw new Exception("Wrong MessageHeader type");
                        }
                    }

                    Message.Set(context, message);
                }
            }
            catch (Exception exception)
            {
                // Unlike the load error, the inner message is not copied into this text; it is
                // only available through InnerException.
                throw new Exception(
                    string.Format("Xslt transformation or creating an output message version '{0}' in the activity '{1}' failed",
                    MessageVersion, DisplayName), exception);
            }
        }

        /// <summary>
        /// The header takes the element's local name and namespace, and its value is the element's
        /// concatenated text, so any child markup is flattened into a string.
        /// </summary>
        private MessageHeader CreateHeader(XElement element)
        {
            XAttribute mustUnderstand = element.Attribute("mustUnderstand");
            XAttribute actor = element.Attribute("actor");

            // mustUnderstand must be integer text: "0" gives false and any non-zero number such as
            // "1" or "2" gives true, while "true" throws a FormatException that the caller's catch
            // wraps.
            bool mustUnderstandValue = mustUnderstand != null && Convert.ToBoolean(Convert.ToInt32(mustUnderstand.Value));
            // A missing actor attribute becomes the empty string.
            string actorValue = actor == null ? string.Empty : actor.Value;

            return MessageHeader.CreateHeader(element.Name.LocalName,
               element.Name.Namespace.NamespaceName, element.Value, mustUnderstandValue, actorValue);
        }
    }
}
