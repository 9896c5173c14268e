/*
 * Lets the user edit the designer's XML expression in an XmlForm dialog and writes the result
 * back. The click handler walks the visual tree from the clicked button to find the
 * ExpressionTextBox and reads its current text. After the dialog it either clears the expression
 * or reformats the entered XML and stores it, then commits the edit. Any exception is shown in a
 * message box and does not propagate.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System;
using System.Activities.Presentation;
using System.Activities.Presentation.Metadata;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Xml;
using System.Xml.Linq;

using System.Activities.Presentation.Model;
using System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Input;
using WelvaLix.MessageMediationActivityLibrary.Design.Dialogs.Forms;
using System.Activities.Presentation.View;
using System.ServiceModel.Channels;


namespace WelvaLix.MessageMediationActivityLibrary.Design
{
    // Interaction logic for TransformMessageDesigner.xaml
    public partial class TransformMessageDesigner
    {
        public TransformMessageDesigner()
        {
            this.InitializeComponent();
        }

        private void buttonMediator_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the event source is not a ContentControl, button is null and button.Parent
                // throws; the catch below reports it.
                var button = e.Source as ContentControl;

                var rootPanel = VisualTreeUtils.GetNamedChild<StackPanel>(button.Parent, "stackPanel", 5);

                var textExpression = VisualTreeUtils.GetNamedChild<ExpressionTextBox>(rootPanel, "controlRoot", 0);
                if (textExpression == null) throw new Exception("Internal error, ExpressionTextBox 'expMediator' doesn't exist in the content");

                // With no expression yet, the dialog opens empty. Otherwise it gets the
                // expression's current ExpressionText.
                var exp = textExpression.Expression == null ? string.Empty
                    : (string)textExpression.Expression.Properties["ExpressionText"].ComputedValue;

                var form = new XmlForm(exp);
                form.ShowDialog();
                if (form.DialogResult == System.Windows.Forms.DialogResult.OK)
                {
                    // Empty dialog text clears an existing expression. When there is none, nothing
                    // is written, but the commit below still runs.
                    if (string.IsNullOrEmpty(form.XmlText) && textExpression.Expression != null)
                    {
                        textExpression.SetValue(ExpressionTextBox.ExpressionProperty, null);
                    }
                    else if (!string.IsNullOrEmpty(form.XmlText))
                    {
                        //  Pretty-print and validate
                        string valid_text;
                        // Whitespace is dropped on read, so ToString re-indents the XML. For
                        // example, <a><b/></a> comes back with <b /> on its own indented line.
                        // Malformed XML makes Load throw, which leaves the expression unchanged
                        // and shows the parse error.
                        var settings = new XmlReaderSettings { IgnoreWhitespace = true, DtdProcessing = DtdProcessing.Parse, XmlResolver = null, MaxCharactersFromEntities = 10000000 };
                        using (var reader = XmlReader.Create(new StringReader(form.XmlText), settings))
                            valid_text = XDocument.Load(reader, LoadOptions.None).ToString(SaveOptions.None);
                        // Without an expression object, the text goes to the box's non-public Text
                        // property through reflection. If that property cannot be found,
                        // GetProperty returns null and the SetValue call throws.
                        if (textExpression.Expression == null)
                            textExpression.GetType().GetProperty("Text",
                                BindingFlags.NonPublic | BindingFlags.Instance).SetValue(textExpression, valid_text, null);
                        else
                            textExpression.Expression.Properties["ExpressionText"].SetValue( valid_text );
                    }

                    ((RoutedCommand)DesignerView.CommitCommand).Execute(2, textExpression);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }
    }
}
