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
	/// Interaction logic for TransformDesigner.xaml
	/// </summary>

	public partial class TransformDesigner
	{
		/// <summary>
		/// Designer code-behind for the Transform activity; the click handler below edits the
		/// mediator XML through a dialog.
		/// </summary>
		public TransformDesigner()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Editor form event handler to edit mediator xml
		/// </summary>
		/// <param name="sender">The sender object</param>
		/// <param name="e">The event args object</param>
		void buttonMediator_Click(object sender, RoutedEventArgs e)
		{
			// Any failure, including malformed XML from the dialog, ends up in one message box,
			// and the expression is then left unchanged.
			try
			{
				//Find source stack panel
				ContentControl source = e.Source as ContentControl;
				// The search for "stackPanel" starts from the clicked control's parent with a
				// depth argument of 5; a null result makes the next lookup return nothing and
				// raises the internal error.
				StackPanel parent = VisualTreeUtils.GetNamedChild<StackPanel>(source.Parent, "stackPanel", 5);
  
				//Find the ExpressionTextBox
				ExpressionTextBox etbMediator = VisualTreeUtils.GetNamedChild<ExpressionTextBox>(parent, "controlRoot", 0);
				if (etbMediator == null)
					throw new Exception(@"Internal error, ExpressionTextBox 'expMediator' doesn't exist in the content");

				// With no expression yet, the dialog opens on an empty string instead of failing
				// on a null expression.
				string expression = etbMediator.Expression == null ? string.Empty :
					(string)etbMediator.Expression.Properties["ExpressionText"].ComputedValue;

				//Launch the editor form
				XmlForm xmlForm = new XmlForm(expression);
				// The dialog is modal, so the rest of the handler runs only after it closes.
				xmlForm.ShowDialog();

				//Save value if the form is OK
				if (xmlForm.DialogResult == System.Windows.Forms.DialogResult.OK)
				{
					//Remove expression if text was cleared
					if (String.IsNullOrEmpty(xmlForm.XmlText) && (etbMediator.Expression != null))
						etbMediator.SetValue(ExpressionTextBox.ExpressionProperty, null);

					//Otherwise set expression
					else if (!String.IsNullOrEmpty(xmlForm.XmlText))
					{
						// Parsing and reserializing with SaveOptions.None stores the XML
						// reformatted with indentation; invalid XML throws here before anything is
						// written.
						string xmlText = XDocument.Parse(xmlForm.XmlText, LoadOptions.None).ToString(SaveOptions.None);

						//We have to be a bit tricky when ExpressionTextBox.Expression is null.
						//As a workaround we access ExpressionTextBox.Text - wich is slightly dirty but effective.
						if (etbMediator.Expression == null)
						{
							// With no expression model yet there is no ExpressionText property to
							// set, so the non-public Text property is written by reflection; this
							// depends on that member existing.
							etbMediator.GetType().GetProperty("Text",
								System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(
								etbMediator, xmlText, null);
						}
						else
							etbMediator.Expression.Properties["ExpressionText"].SetValue(xmlText);
					}

					//Commit value
					((RoutedCommand)DesignerView.CommitCommand).Execute(2, etbMediator);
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
