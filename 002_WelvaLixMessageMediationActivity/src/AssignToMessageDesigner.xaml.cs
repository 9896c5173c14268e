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
	/// Interaction logic for AssignToMessageDesigner.xaml
	/// </summary>

	public partial class AssignToMessageDesigner
	{
		/// <summary>
		/// Designer code-behind for AssignToMessage; the click handler edits the value XML through
		/// a dialog.
		/// </summary>
		public AssignToMessageDesigner()
		{
			// Loads the markup defined in the XAML file.
			InitializeComponent();
		}

		/// <summary>
		/// Editor form event handler to edit assign to text
		/// </summary>
		/// <param name="sender">The sender object</param>
		/// <param name="e">The event args object</param>
		void buttonValue_Click(object sender, RoutedEventArgs e)
		{
			// All exceptions, including XML parse errors, are shown in a message box and nothing
			// is committed.
			try
			{
				//Find source stack panel
				ContentControl source = e.Source as ContentControl;
				// The search for "stackPanel" starts from the clicked control's parent with a
				// depth argument of 5.
				StackPanel parent = VisualTreeUtils.GetNamedChild<StackPanel>(source.Parent, "stackPanel", 5);

				//Find the ExpressionTextBox control
				ExpressionTextBox etbValue = VisualTreeUtils.GetNamedChild<ExpressionTextBox>(parent, "controlRoot", 0);
				// Without the text box there is nothing to read or write, so the handler stops
				// with an error message.
				if (etbValue == null)
					throw new Exception(@"Internal error, ExpressionTextBox 'expValue' doesn't exist in the content");

				string expression = etbValue.Expression == null ? string.Empty :
					(string)etbValue.Expression.Properties["ExpressionText"].ComputedValue;

				//Lauch the editor form
				XmlForm xmlForm = new XmlForm(expression);
				// The dialog blocks until closed; only an OK result changes the value.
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
						// Invalid XML throws here; valid XML is stored reformatted with
						// indentation rather than as typed.
						string xmlText = XDocument.Parse(xmlForm.XmlText, LoadOptions.None).ToString(SaveOptions.None);

						//We have to be a bit tricky when ExpressionTextBox.Expression is null.
						//As a workaround we access ExpressionTextBox.Text - wich is slightly dirty but effective.
						if (etbValue.Expression == null)
						{
							// Reflection sets the non-public Text property because there is no
							// expression model to write to while the expression is null.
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
