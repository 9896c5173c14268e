#define TRACE

using System;
using System.ServiceModel.Channels;
using System.Xml;
using System.Xml.Linq;

namespace WelvaLix.Activities.Azure.Messaging
{
	/// <summary>
	/// Represents a SOAP header for a <see cref="System.ServiceModel.Channels.Message"/>.
	/// </summary>
	public class XMessageHeader : MessageHeader
	{
		private XElement element;

		/// <summary>XML data</summary>
		public XElement Element { get => element; set => element = value; }

		/// <summary>
		/// Adds the content of the SOAP header to the XML stream.
		/// </summary>
		/// <param name="writer">The XML stream.</param>
		/// <param name="messageVersion">The version of the message being written.</param>
		protected override void OnWriteHeaderContents(XmlDictionaryWriter writer, MessageVersion messageVersion)
		{
			// A header with child elements writes those children; a leaf header writes only its
			// text value, so the element's own tag is never repeated inside the header.
			if (Element.HasElements)
				foreach (var e in Element.Elements())
					e.WriteTo(writer);
			else
				writer.WriteString(Element.Value);
		}

		/// <summary>
		/// Adds the full SOAP envelope plus the XML namespace declarations for any out-of-band namespaces to the XML
		/// stream.
		/// </summary>
		/// <param name="writer">The XML stream.</param>
		/// <param name="messageVersion">The version of the message being written.</param>
		protected override void OnWriteStartHeader(XmlDictionaryWriter writer, MessageVersion messageVersion)
		{
			// The base call opens the header element first; the xmlns and other attributes below
			// must follow it and precede any content, or the writer rejects them.
			base.OnWriteStartHeader(writer, messageVersion);

			foreach (var attribute in Element.Attributes())
			{
				// namespace spec
				if (attribute.IsNamespaceDeclaration)
				{
					// A default-namespace declaration has the local name "xmlns" and maps to the
					// empty prefix; any other declaration keeps its own prefix.
					writer.WriteXmlnsAttribute(attribute.Name.LocalName == "xmlns" ? "" : attribute.Name.LocalName, attribute.Value);
					continue;
				}

				// reserved key word
				if (attribute.Name.Equals(XName.Get("mustUnderstand", ""))) continue;
				if (attribute.Name.Equals(XName.Get("actor", ""))) continue;
				if (attribute.Name.Equals(XName.Get("relay", ""))) continue;

				// other attributes
				writer.WriteAttributeString(attribute.Name.LocalName, attribute.Name.NamespaceName, attribute.Value);
			}
		}

		/// <summary>
		/// Gets the name of the message header.
		/// </summary>
		public override string Name => Element.Name.LocalName;

		/// <summary>
		/// Gets the namespace of the message header.
		/// </summary>
		/// <returns>The namespace of the message header.</returns>
		public override string Namespace => Element.Name.Namespace.NamespaceName;

		/// <summary>
		/// Gets the role assumed by the top-level node that is expected to act on the SOAP header.
		/// </summary>
		/// <returns>The role assumed by the recipient.</returns>
		public override string Actor
		{
			get
			{
				var actor = Element.Attribute("actor");
				return actor == null ? string.Empty : actor.Value;
			}
		}

		/// <summary>
		/// Gets a value that indicates whether the node to act on the header must do so or fail.
		/// </summary>
		/// <returns>true if the node must understand the contents of the header; otherwise, false.</returns>
		public override bool MustUnderstand
		{
			get
			{
				var mustUnderstand = Element.Attribute("mustUnderstand");
				// The attribute is read as an XML boolean: "1" or "true", "0" or "false".
				return mustUnderstand != null && XmlConvert.ToBoolean(mustUnderstand.Value);
			}
		}

		/// <summary>Produce a new instance of <see cref="XMessageHeader"/></summary>
		/// <param name="element">The <see cref="Element"/></param>
		public static XMessageHeader CreateHeader(XElement element)
		{
			return new XMessageHeader() { Element = element };
		}

		/// <summary>Add a single SOAP header to the message</summary>
		/// <param name="headers">The message header collection to which the new MessageHeader would be added</param>
		/// <param name="element">The <see cref="Element"/></param>
		/// <returns>Index to the header collection</returns>
		public static int AddHeader(MessageHeaders headers, XElement element)
		{
			headers.Add(CreateHeader(element));

			// Add appends, so the new header is the last one.
			return headers.Count - 1;
		}
	}
}
