/*
 * Lets a user try a service. A WSDL is read from a local file when the text names one, and is
 * otherwise treated as an address; its endpoints are imported into a list. Choosing an endpoint
 * lists its operations, and choosing an operation writes a request template. The Send buttons
 * parse the request box back into a message and send it over a channel factory built from the
 * chosen endpoint. The combo boxes' indices are positions in the imported list and in the
 * contract's operations. ShowText logs from any thread, and the form can serve as a service host's
 * extension.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Message = System.ServiceModel.Channels.Message;

namespace Simulator1
{
	/// <summary>
	/// The simulator's window: loads a service's WSDL, sends request/response or one-way (Pub)
	/// messages to an imported endpoint and shows the replies, and shows what the Subscriber receives.
	/// </summary>
	public class Form1 : Form, IExtension<ServiceHostBase>
	{
		private readonly TextBox wsdlAddress = new TextBox { Dock = DockStyle.Fill };
		private readonly ComboBox endpoints = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
		private readonly ComboBox operations = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
		private readonly TextBox request = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false };
		private readonly TextBox output = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, ReadOnly = true };
		/// <summary>
		/// Kept in step with the endpoints box: item i of the box shows imported[i], which
		/// SelectedEndpoint relies on.
		/// </summary>
		private List<ServiceEndpoint> imported = new List<ServiceEndpoint>();

		public Form1()
		{
			Size = new Size(900, 700);
			var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 6 };
			layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
			layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
			// Rows 0 to 2 are the fixed-height WSDL, Endpoint and Operation lines, and row 4 holds
			// the buttons. The request (row 3) and output (row 5) boxes split the remaining height
			// equally.
			for (var i = 0; i < 3; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
			layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
			layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
			layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

			layout.Controls.Add(new Label { Text = "WSDL", Dock = DockStyle.Fill }, 0, 0);
			layout.Controls.Add(wsdlAddress, 1, 0);
			layout.Controls.Add(Button("Load WSDL", (s, e) => LoadWsdl()), 2, 0);
			layout.Controls.Add(new Label { Text = "Endpoint", Dock = DockStyle.Fill }, 0, 1);
			layout.Controls.Add(endpoints, 1, 1);
			layout.Controls.Add(new Label { Text = "Operation", Dock = DockStyle.Fill }, 0, 2);
			layout.Controls.Add(operations, 1, 2);
			layout.Controls.Add(new Label { Text = "Request", Dock = DockStyle.Fill }, 0, 3);
			layout.Controls.Add(request, 1, 3);
			layout.SetColumnSpan(request, 2);
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
			buttons.Controls.Add(Button("Send Request", (s, e) => Send(true)));
			buttons.Controls.Add(Button("Send Pub", (s, e) => Send(false)));
			buttons.Controls.Add(Button("Clear", (s, e) => output.Clear()));
			layout.Controls.Add(buttons, 1, 4);
			layout.Controls.Add(new Label { Text = "Output", Dock = DockStyle.Fill }, 0, 5);
			layout.Controls.Add(output, 1, 5);
			layout.SetColumnSpan(output, 2);
			Controls.Add(layout);

			// The two handlers chain: choosing an endpoint refills the operations and selects the
			// first one, which in turn writes its request template.
			endpoints.SelectedIndexChanged += (s, e) => ShowOperations();
			operations.SelectedIndexChanged += (s, e) => ShowRequestTemplate();
		}

		/// <summary>True when the Subscriber's host is open.</summary>
		public bool ExistSimulatorHost { get; set; }

		/// <summary>Shows a line of text in the window; callable from any thread.</summary>
		public void ShowText(string text)
		{
			// A call from another thread is queued on the window's thread with BeginInvoke and
			// returns at once, so the calling thread never waits on the UI.
			if (InvokeRequired && IsHandleCreated)
			{
				BeginInvoke(new Action<string>(ShowText), text);
				return;
			}
			// Each line is stamped with the local time as [HH:mm:ss] and ends with CRLF.
			output.AppendText(string.Format("[{0:HH:mm:ss}] {1}\r\n", DateTime.Now, text));
		}

		private static Button Button(string text, EventHandler click)
		{
			var button = new Button { Text = text, AutoSize = true };
			button.Click += click;
			return button;
		}

		private ServiceEndpoint SelectedEndpoint { get { return endpoints.SelectedIndex < 0 ? null : imported[endpoints.SelectedIndex]; } }

		private OperationDescription SelectedOperation
		{
			// The operations box lists the contract's operations in order, so the same index picks
			// the operation.
			get { return SelectedEndpoint == null || operations.SelectedIndex < 0 ? null : SelectedEndpoint.Contract.Operations[operations.SelectedIndex]; }
		}

		private static MessageVersion VersionOf(ServiceEndpoint endpoint)
		{
			// The version follows the binding's encoding element, so templates and parsed requests
			// match the endpoint. A binding without an encoding element gives
			// MessageVersion.Default.
			var encoding = endpoint.Binding.CreateBindingElements().Find<MessageEncodingBindingElement>();
			return encoding == null ? MessageVersion.Default : encoding.MessageVersion;
		}

		private void LoadWsdl()
		{
			try
			{
				var address = wsdlAddress.Text.Trim();
				var importer = File.Exists(address)
					? WsdlHelper.GetWsdlMetadata(XmlReader.Create(address))
					: WsdlHelper.GetWsdlMetadata(address);
				// The list is replaced before the box is refilled, so every index the box can
				// select finds an endpoint of the new list.
				imported = importer.ImportAllEndpoints().ToList();
				endpoints.Items.Clear();
				imported.ForEach(e => endpoints.Items.Add(string.Format("{0} ({1})", e.Name, e.Address)));
				ShowText(string.Format("Loaded {0} endpoint(s) from {1}", imported.Count, address));
				// Selecting the first endpoint fires the handler that fills the operations.
				if (imported.Count > 0) endpoints.SelectedIndex = 0;
			}
			catch (Exception exception)
			{
				ShowText("Error: " + exception.Message);
			}
		}

		private void ShowOperations()
		{
			operations.Items.Clear();
			if (SelectedEndpoint == null) return;
			foreach (var operation in SelectedEndpoint.Contract.Operations)
				operations.Items.Add(operation.Name + (operation.IsOneWay ? " (one-way)" : ""));
			if (operations.Items.Count > 0) operations.SelectedIndex = 0;
		}

		private void ShowRequestTemplate()
		{
			var operation = SelectedOperation;
			if (operation == null) return;
			var contract = SelectedEndpoint.Contract;
			var body = new XElement(XName.Get(operation.Name, contract.Namespace));
			// Where the WSDL gives no action, WCF's default one is taken: namespace/contract/operation.
			var action = operation.Messages[0].Action;
			// Trailing slashes are trimmed so that none is doubled: namespace urn:shop/, contract
			// IOrders and operation Get give urn:shop/IOrders/Get. An action of '*' is replaced
			// the same way.
			if (string.IsNullOrEmpty(action) || action == "*")
				action = contract.Namespace.TrimEnd('/') + "/" + contract.Name + "/" + operation.Name;
			var message = Message.CreateMessage(VersionOf(SelectedEndpoint), action, body.CreateReader());
			request.Text = MessageHelper.ShowMessage(ref message);
		}

		private void Send(bool requestResponse)
		{
			var endpoint = SelectedEndpoint;
			if (endpoint == null)
			{
				ShowText("Error: load a WSDL and pick an endpoint first");
				return;
			}
			try
			{
				// The request box must hold a whole envelope in the endpoint's message version.
				// int.MaxValue is the most header bytes the reader may buffer, so no header size
				// is refused.
				var message = Message.CreateMessage(XmlReader.Create(new StringReader(request.Text)), int.MaxValue, VersionOf(endpoint));
				if (requestResponse)
				{
					// A new factory is built for each send. Abort in finally ends it at once, also
					// after a failure, where a graceful Close could itself throw.
					var factory = new ChannelFactory<IGenericContract>(endpoint.Binding, endpoint.Address);
					try
					{
						var reply = factory.CreateChannel().ProcessMessage(message);
						ShowText("Reply:\r\n" + MessageHelper.ShowMessage(ref reply));
					}
					finally { factory.Abort(); }
				}
				else
				{
					var factory = new ChannelFactory<IGenericOneWayContract>(endpoint.Binding, endpoint.Address);
					try { factory.CreateChannel().ProcessMessage(message); }
					finally { factory.Abort(); }
					// The one-way call returns no reply, so this only records that the call
					// finished without an exception.
					ShowText("Sent one-way message to " + endpoint.Address);
				}
			}
			catch (Exception exception)
			{
				ShowText("Error: " + exception.Message);
			}
		}

		/// <summary>
		/// Nothing is done on attach or detach; the form keeps no reference to the host.
		/// </summary>
		void IExtension<ServiceHostBase>.Attach(ServiceHostBase owner) { }

		void IExtension<ServiceHostBase>.Detach(ServiceHostBase owner) { }
	}
}
