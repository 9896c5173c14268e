#define TRACE

using Microsoft.ServiceBus.Messaging;
using System;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Diagnostics;
using WelvaLix.MessageMediationActivityLibrary;

namespace WelvaLix.Activities.Azure.Messaging
{
	/// <summary>Authorize serviceHost whether to let an incoming message pass through</summary>
	/// <remarks>
	/// The match is evaluated by a SQL filter against the BrokeredMessageProperty carried in the message properties.
	/// </remarks>
	public class BrokeredMessageFilter : MessageFilter
	{
		private string expression;

		/// <summary>SQL filter expression</summary>
		public string Expression { get => expression; set => expression = value; }

		/// <summary>ctor</summary>
		public BrokeredMessageFilter(string expression)
		{
			Expression = expression;
		}

		/// <summary>Custom match for BrokeredMessageProperty in the Message object</summary>
		/// <param name="message">The incoming message</param>
		public override bool Match(Message message)
		{
			// Messages that do not come through the Service Bus binding carry no
			// BrokeredMessageProperty, and they are rejected.
			if (message.Properties.ContainsKey(BrokeredMessageProperty.Name))
			{
				var bmp = message.Properties[BrokeredMessageProperty.Name] as BrokeredMessageProperty;
				// The SqlFilter is parsed again on every message; a malformed expression throws
				// here, at match time.
				var filter = new SqlFilter(Expression);

				var match = filter.Preprocess().Match(bmp.Message);
				// The full property bag is written to the trace for every message that gets
				// evaluated.
				Trace.TraceInformation("BrokeredMessageFilter[expression='{0}', match={1}] propertybag:\r\n{2}", Expression, match.ToString().ToUpper(), bmp.ToXml().ToString());

				return match;
			}

			Trace.TraceInformation("BrokeredMessageFilter: Message doesn't have object BrokeredMessageProperty");
			return false;
		}

		/// <summary>Not supported</summary>
		public override bool Match(MessageBuffer buffer) { throw new NotImplementedException(); }
	}
}
