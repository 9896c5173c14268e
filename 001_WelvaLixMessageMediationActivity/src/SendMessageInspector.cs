/*
 * Injects caller-supplied properties and headers into an outgoing WCF message when a workflow send
 * is about to happen. The callback reads two loosely typed, settable members and switches on their
 * runtime types. Properties go into the operation context's outgoing property bag, and headers go
 * into its outgoing header collection. Properties are applied before headers, and each member is
 * skipped when it is null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Activities;
using System.ServiceModel.Channels;
using System.Xml.Linq;
using Microsoft.ServiceBus.Messaging;

namespace WelvaLix.Activities.Azure.Messaging
{
	[DataContract]
	public class SendMessageInspector : ISendMessageCallback
	{

		public object MessageHeaders { get; set; }

		public object MessageProperties { get; set; }

		#region ISendMessageCallback Members
		void ISendMessageCallback.OnSendMessage(OperationContext operationContext)
		{
			// Property values of any type other than the three handled here are ignored silently,
			// whereas an unhandled header type throws below.
			if (MessageProperties != null)
			{
				if (MessageProperties is BrokeredMessageProperty)
				{
					var messageProperty = MessageProperties as BrokeredMessageProperty;
					// Removing the entry first lets the supplied value replace one already set
					// under the same name instead of clashing with it.
					if (operationContext.OutgoingMessageProperties.ContainsKey(BrokeredMessageProperty.Name))
						operationContext.OutgoingMessageProperties.Remove(BrokeredMessageProperty.Name);
					operationContext.OutgoingMessageProperties.Add(BrokeredMessageProperty.Name, messageProperty);
				}
				else if (MessageProperties is MessageProperties)
				{
					var propertyCollection = MessageProperties as MessageProperties;
					operationContext.OutgoingMessageProperties.CopyProperties(propertyCollection);
				}
				else if (MessageProperties is Dictionary<string, object>)
				{
					var propertyCollection = MessageProperties as Dictionary<string, object>;
					foreach (var property in propertyCollection)
					{
						if (operationContext.OutgoingMessageProperties.ContainsKey(property.Key))
							operationContext.OutgoingMessageProperties.Remove(property.Key);
						operationContext.OutgoingMessageProperties.Add(property.Key, property.Value);
					}
				}
			}

			if (MessageHeaders != null)
			{
				if (MessageHeaders is List<MessageHeader>)
				{
					foreach (MessageHeader header in (List<MessageHeader>)MessageHeaders)
					{
						operationContext.OutgoingMessageHeaders.Add(header);
					}
				}
				else if (MessageHeaders is MessageHeader)
				{
					operationContext.OutgoingMessageHeaders.Add((MessageHeader)MessageHeaders);
				}
				else if (MessageHeaders is XElement)
				{
					// A root element named Header, in any letter case, acts as a wrapper, so each
					// of its children becomes a separate header. For example, a Header element
					// with two children yields two headers. Any other element becomes a single
					// header.
					if (string.Compare(((XElement)MessageHeaders).Name.LocalName, "Header", true) == 0)
					{
						foreach (var element in ((XElement)MessageHeaders).Elements())
						{
							operationContext.OutgoingMessageHeaders.Add(CreateHeader(element));
						}
					}
					else
						operationContext.OutgoingMessageHeaders.Add(CreateHeader((XElement)MessageHeaders));
				}
				else
					throw new Exception("Wrong MessageHeader type");
			}
		}

		private MessageHeader CreateHeader(XElement element)
		{
			return XMessageHeader.CreateHeader(element);
		}
		#endregion
	}
}
