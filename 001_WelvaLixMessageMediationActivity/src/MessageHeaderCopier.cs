/*
 * Copies one header of a message for use in another message. The constructor keeps the header's
 * info and loads its XML into memory, and the overrides replay both when the new message is
 * written.
 */
using System.ServiceModel.Channels;
using System.Xml;
using System.Xml.Linq;

namespace WelvaLix.MessageMediationActivityLibrary
{
	/// <summary>A copy of one header of a message, to be added to another message.</summary>
	public class MessageHeaderCopier : MessageHeader
	{
		private readonly MessageHeaderInfo info;
		private readonly XElement element;

		public MessageHeaderCopier(Message message, int index)
		{
			info = message.Headers[index];
			using (var reader = message.Headers.GetReaderAtHeader(index))
				element = XElement.Load(reader);
		}

		public override string Name => info.Name;
		public override string Namespace => info.Namespace;
		public override bool MustUnderstand => info.MustUnderstand;
		public override string Actor => info.Actor;
		public override bool Relay => info.Relay;

		protected override void OnWriteHeaderContents(XmlDictionaryWriter writer, MessageVersion messageVersion)
		{
			// The base class writes the header's own element from Name and Namespace, so only the
			// element's children are written here.
			foreach (var node in element.Nodes())
				node.WriteTo(writer);
		}
	}
}
