using System;
using System.Windows.Forms;

namespace WelvaLix.MessageMediationActivityLibrary.Design.Dialogs.Forms
{
	/// <summary>Edits the stylesheet of a CreateMessage, with its source address and the version of the message.</summary>
	public class CreateMessageForm : XmlForm
	{
		private readonly TextBox textBoxSourceUri = new TextBox { Width = 400 };
		private readonly ComboBox comboBoxVersion = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };

		public CreateMessageForm(string xmlText, string sourceUri) : base(xmlText)
		{
			Text = "Create Message";
			textBoxSourceUri.Text = sourceUri ?? string.Empty;
			foreach (var option in Enum.GetValues(typeof(MessageVersionOption))) comboBoxVersion.Items.Add(option);
			comboBoxVersion.SelectedItem = MessageVersionOption.Default;
			panelFields.Controls.Add(new Label { Text = "Source", AutoSize = true });
			panelFields.Controls.Add(textBoxSourceUri);
			panelFields.Controls.Add(new Label { Text = "Message version", AutoSize = true });
			panelFields.Controls.Add(comboBoxVersion);
		}

		/// <summary>The address of the stylesheet's source</summary>
		public string SourceUri { get { return textBoxSourceUri.Text; } }

		/// <summary>The version of the message to create</summary>
		public MessageVersionOption MessageVersion { get { return (MessageVersionOption)comboBoxVersion.SelectedItem; } }
	}
}
