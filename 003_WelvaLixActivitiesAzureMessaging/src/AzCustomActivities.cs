using System.Activities;
using System.Activities.Presentation;
using System.Collections.Generic;
using System.ServiceModel.Channels;
using System.Windows;
using Microsoft.ServiceBus.Messaging;

namespace WelvaLix.Activities.Azure.Messaging
{
	/// <summary>Design time only</summary>
	public class SubscribeToTopic : IActivityTemplateFactory
	{
		/// <summary>Instanstiate a Subscribe activity for workflow designer</summary>
		public Activity Create(DependencyObject target)
		{
			return new Subscribe() { DisplayName = "Subscribe" };
		}
	}
	/// <summary>Design time only</summary>
	public class AssignBMPtoMessage : IActivityTemplateFactory
	{
		/// <summary>Instanstiate an AssignBMP activity for Message for workflow designer</summary>
		public Activity Create(DependencyObject target)
		{
			var activity = new AssignBMP<Message>() { DisplayName = "AssignBMPtoMessage" };
			activity.Parameters.Add(new KeyValuePair<string, InArgument>("myKey", InArgument<string>.FromValue("12345")));
			return activity;
		}
	}
	/// <summary>Design time only</summary>
	public class AssignToBMP : IActivityTemplateFactory
	{
		/// <summary>Instanstiate an AssignBMP activity for BrokeredMessageProperty for workflow designer</summary>
		public Activity Create(DependencyObject target)
		{
			return new AssignBMP<BrokeredMessageProperty>() { DisplayName = "AssignToBMP" };
		}
	}
}
