using System;
using System.Activities.Presentation;
using System.Activities.Presentation.Metadata;
using System.Activities.Presentation.Model;
using System.Activities.Presentation.View;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using WelvaLix.MessageMediationActivityLibrary.Design.Dialogs.Forms;

namespace WelvaLix.MessageMediationActivityLibrary.Design
{
	/// <summary>
	/// Interaction logic for AssignToXmlDesigner.xaml
	/// </summary>

	public partial class AssignToXmlDesigner
	{
		/// <summary>
		/// Designer code-behind for AssignToXml; the click handler edits the value XML through a
		/// dialog.
		/// </summary>
		public AssignToXmlDesigner()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Editor form event handler to edit assign to text
		/// </summary>
		/// <param name="sender">The sender object</param>
		/// <param name="e">The event args object</param>
		void buttonValue_Click(object sender, RoutedEventArgs e)
		{
			// Malformed XML or a missing control makes the handler show a message box and leave
			// the value as it was.
			try
			{
				//Find source stack panel
				ContentControl source = e.Source as ContentControl;
				// The search for "stackPanel" starts from the clicked control's parent with a
				// depth argument of 5.
				StackPanel parent = VisualTreeUtils.GetNamedChild<StackPanel>(source.Parent, "stackPanel", 5);

				//Find the ExpressionTextBox control
				ExpressionTextBox etbValue = VisualTreeUtils.GetNamedChild<ExpressionTextBox>(parent, "controlRoot", 0);
				if (etbValue == null)
					throw new Exception(@"Internal error, ExpressionTextBox 'expValue' doesn't exist in the content");

				// A missing expression opens the dialog with empty text, so null is never passed
				// to the form.
				string expression = etbValue.Expression == null ? string.Empty :
					(string)etbValue.Expression.Properties["ExpressionText"].ComputedValue;

				//Lauch the editor form
				XmlForm xmlForm = new XmlForm(expression);
				// Modal, so the result is read only once the dialog has closed.
				xmlForm.ShowDialog();

				//Save value if the form is OK
				if (xmlForm.DialogResult == System.Windows.Forms.DialogResult.OK)
				{
					//Remove expression if text was cleared
					if (String.IsNullOrEmpty(xmlForm.XmlText) && (etbValue.Expression != null))
						etbValue.SetValue(ExpressionTextBox.ExpressionProperty, null);

						//Otherwise set expression
					else if (!String.IsNullOrEmpty(xmlForm.XmlText))
					{
						// Parsing validates the text and throws on bad XML; serializing again
						// stores it in indented form.
						string xmlText = XDocument.Parse(xmlForm.XmlText, LoadOptions.None).ToString(SaveOptions.None);

						//We have to be a bit tricky when ExpressionTextBox.Expression is null.
						//As a workaround we access ExpressionTextBox.Text - wich is slightly dirty but effective.
						if (etbValue.Expression == null)
						{
							// A null expression has no ExpressionText to set, so the private Text
							// property is written by reflection instead.
							etbValue.GetType().GetProperty("Text",
								System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(
								etbValue, xmlText, null);
						}
						else
							etbValue.Expression.Properties["ExpressionText"].SetValue(xmlText);
					}

					//Commit value
					((RoutedCommand)DesignerView.CommitCommand).Execute(2, etbValue);
				}
			}
			catch (Exception e1)
			{
				//Show errors
				MessageBox.Show(e1.Message);
			}
		}
	}
}
