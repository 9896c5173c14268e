/*
 * Extensions on WCF messages that read the body or the whole envelope as XML, check for faults,
 * read, remove and copy headers, and duplicate or re-version a message. A Message can be read only
 * once. For that reason, CreateMessageCopy and ChangeVersion buffer it and take fresh messages
 * from the buffer. The serialization helpers write the message through an XML writer into memory,
 * then load or return the result.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace WelvaLix.MessageMediationActivityLibrary
{
	public static class MessageExtension
	{
        /// <summary>
        /// Expects an XML body
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private static XmlReader GetBodySubtree(this Message message)
        {
            var reader = message.GetReaderAtBodyContents();
            // Mono can hand the body reader back before its first node.
            reader.MoveToContent();
            // ReadSubtree limits reading to the body's root element, so XElement.Load in ToXmlBody
            // stops at that element's end.
            return reader.ReadSubtree();
        }

        public static XElement ToXmlBody(this Message message)
        {
            return XElement.Load(message.GetBodySubtree());
        }

        /// <summary>
        /// Converts a message to an XML element
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static XElement ToXml(this Message message)
        {
            using (var stream = new MemoryStream())
            {
                // Writing the whole message, headers included, consumes it, so the same message
                // cannot be read again afterwards.
                using (var writer = XmlDictionaryWriter.CreateTextWriter(stream, Encoding.UTF8, false))
                {
                    writer.WriteStartDocument();
                    message.WriteMessage(writer);
                    writer.WriteEndDocument();
                    writer.Flush();
                    // The writer leaves the position at the end, so it must be rewound before the
                    // stream is loaded.
                    stream.Position = 0;

                    return XElement.Load(stream);
                }
            }
        }

		public static Message MustNotBeFault(this Message message)
		{
			if (message.IsFault)
			{
                // The fault is read from the message with no size limit and thrown as a
                // FaultException, so this check can be chained before a reply is used.
                throw new FaultException(MessageFault.CreateFault(message, Int32.MaxValue));
			}

			return message;
		}

		public static T Header<T>(this Message message, XName name)
		{
			// Returns default(T) when the header is missing. A present header that cannot be
			// deserialized as T throws from GetHeader.
			Int32 index = message.Headers.FindHeader(name.LocalName, name.Namespace.NamespaceName);
			if (index >= 0) return message.Headers.GetHeader<T>(index);

			return default(T);
		}

		/// <summary>
		/// Removes the specified header.
		/// </summary>
		/// <param name="message"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		public static Message RemoveHeader(this Message message, XName name)
		{
			var headerPosition = message.Headers.FindHeader(name.LocalName, name.Namespace.NamespaceName);
			if (headerPosition >= 0)
			{
				// Only the first header matching that name and namespace is removed.
				message.Headers.RemoveAt(headerPosition);
			}

			return message;
		}

		/// <summary>
		/// Copies the header from.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="from">The message to copy the header from.</param>
		/// <param name="name">The name of the header to copy.</param>
		/// <returns></returns>
		public static Message CopyHeaderFrom(this Message message, Message from, XName name)
		{
			var headerPosition = from.Headers.FindHeader(name.LocalName, name.Namespace.NamespaceName);
			if (headerPosition >= 0)
			{
				// Nothing is copied when the source lacks the header, and the target message is
				// returned either way for chaining.
				message.Headers.CopyHeaderFrom(from, headerPosition);
			}

			return message;
		}

		public static Message CreateMessageCopy(ref Message message)
		{
			using (var buffer = message.CreateBufferedCopy(Int32.MaxValue))
			{
				// The ref parameter receives one buffered copy, so the caller still holds a
				// readable message, and a second copy is returned.
				message = buffer.CreateMessage();

				return buffer.CreateMessage();
			}
		}

		// To use: var message2 = message.ChangeVersion(versionToUse)
		// OR message = message.ChangeVersion(versionToUse)
		public static Message ChangeVersion(this Message message, MessageVersion newVersion)
		{
			if (message == null)
				throw new ArgumentNullException("message");

			var buffer = message.CreateBufferedCopy(Int32.MaxValue);
			// Headers are read from this local buffered copy, while the second copy below supplies
			// the body.
			message = buffer.CreateMessage();

			using (var copy = buffer.CreateMessage())
			{
				// Make new message with new MessageVersion... but copy the body
				var newMessage = Message.CreateMessage(newVersion,
												message.Headers.Action,
												copy.ToXmlBody().CreateReader());

				// Copy the addressing headers, then the remaining non-addressing headers

				newMessage.Headers.To = message.Headers.To;
				// From the addressing headers, only To, MessageId and From are set explicitly, and
				// Action goes through CreateMessage. The loop below skips all other addressing
				// headers.
				newMessage.Headers.MessageId = message.Headers.MessageId;
				newMessage.Headers.From = message.Headers.From;

				for (Int32 i = 0; i < message.Headers.Count; ++i)
				{
					// Headers in either addressing namespace are left out. Every other header is
					// copied from its position in the source message.
					if (!message.Headers[i].Namespace.StartsWith("http://www.w3.org/2005/08/addressing")
						&& !message.Headers[i].Namespace.StartsWith("http://schemas.microsoft.com/ws/2005/05/addressing"))
					{
						newMessage.Headers.Add(new MessageHeaderCopier(message, i));
					}
				}

				buffer.Close();
				return newMessage;
			}
		}

        public static byte[] GetMessageBytes(this Message message)
        {
            return GetMessageBytes(message, Encoding.UTF8);
        }

        public static byte[] GetMessageBytes(this Message message, Encoding encoding)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(stream, new XmlWriterSettings
                {
                    Encoding = encoding
                }))
                {
                    // The writer is disposed before the bytes are taken, so all output reaches the
                    // stream. With UTF8 from the overload above, the bytes start with its byte
                    // order mark.
                    message.WriteMessage(writer);
                    writer.Flush();
                }

                // rewind the stream
                stream.Position = 0;

                return stream.ToArray();
            }
        }
	}
}
