using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Simulator1
{
	/// <summary>Takes any message, whatever its action, and answers with any message.</summary>
	[ServiceContract(Name = "IGenericContract")]
	public interface IGenericContract
	{
		[OperationContract(Action = "*", ReplyAction = "*")]
		Message ProcessMessage(Message message);
	}

	/// <summary>Takes any message, whatever its action, one way.</summary>
	[ServiceContract(Name = "IGenericOneWayContract")]
	public interface IGenericOneWayContract
	{
		[OperationContract(Action = "*", IsOneWay = true)]
		void ProcessMessage(Message message);
	}

	/// <summary>The simulator's service: shows each message it receives on the form that its host carries.</summary>
	[ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class Subscriber : IGenericOneWayContract
	{
		public void ProcessMessage(Message message)
		{
			var form = OperationContext.Current.Host.Extensions.Find<Form1>();
			if (form != null)
				form.ShowText("Received:\r\n" + MessageHelper.ShowMessage(ref message));
		}
	}
}
