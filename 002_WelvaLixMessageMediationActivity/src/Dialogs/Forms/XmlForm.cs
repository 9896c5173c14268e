/*
 * Shows XML text in a monospaced, non-wrapping text box for editing. The OK and Cancel buttons set
 * the dialog result, so a caller shows the form with ShowDialog and reads XmlText when the result
 * is OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelvaLix.MessageMediationActivityLibrary.Design.Dialogs.Forms
{
	/// <summary>Edits an XML text in a text box and gives it back on OK.</summary>
	public class XmlForm : Form
	{
		protected readonly TextBox textBoxXml = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, AcceptsReturn = true, AcceptsTab = true, Font = new Font(FontFamily.GenericMonospace, 9) };
		protected readonly FlowLayoutPanel panelFields = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };

		public XmlForm(string xmlText)
		{
			Text = "XML";
			Size = new Size(700, 500);
			StartPosition = FormStartPosition.CenterParent;
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			buttons.Controls.Add(cancel);
			buttons.Controls.Add(ok);
			// Docking takes controls in reverse order of adding, so the buttons and the field
			// panel claim their edges first and the text box fills the rest.
			Controls.Add(textBoxXml);
			Controls.Add(panelFields);
			Controls.Add(buttons);
			AcceptButton = ok;
			CancelButton = cancel;
			// A null text opens the box empty.
			textBoxXml.Text = xmlText ?? string.Empty;
		}

		/// <summary>The XML text as the dialog holds it</summary>
		public string XmlText { get { return textBoxXml.Text; } }
	}
}
