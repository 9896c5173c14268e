/*
 * Lets the user edit the activity's XPath, its namespace map and its source URI in an XPathForm
 * dialog. The click handler finds the ExpressionTextBox from the clicked button and makes sure
 * Outputs has at least one entry. It then strips the quotes from the current literal and opens the
 * dialog with that XPath, the namespaces and the SourceUri. On OK it clears or re-quotes the
 * expression, writes Namespaces and SourceUri back to the model item, and commits. Any error is
 * shown in a message box.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System;
using System.Activities.Presentation;
using System.Activities.Presentation.Metadata;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel;
using System.Linq;

using System.Activities.Presentation.Model;
using System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Input;
using WelvaLix.MessageMediationActivityLibrary.Design.Dialogs.Forms;
using System.ServiceModel.Dispatcher;
using System.Activities;
using System.Activities.Presentation.View;

namespace WelvaLix.MessageMediationActivityLibrary.Design
{
    // Interaction logic for XPathMessageInspectorDesigner.xaml
    public partial class XPathMessageInspectorDesigner
    {
        public XPathMessageInspectorDesigner() {
            this.InitializeComponent();
        }

        private void buttonXPath_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var button = e.Source as ContentControl;

                var rootPanel = VisualTreeUtils.GetNamedChild<StackPanel>(button.Parent, "stackPanel", 5);

                var textXPath = VisualTreeUtils.GetNamedChild<ExpressionTextBox>(rootPanel, "controlRoot", 0);
                if (textXPath == null) throw new Exception("Internal error, ExpressionTextBox 'expXPath' doesn't exist in the content");

                // A missing SourceUri property only gives the dialog an empty source. Namespaces
                // and Outputs are dereferenced directly, so if either is absent the handler throws
                // and the message box reports it.
                var modelSrc = this.ModelItem.Properties.FirstOrDefault(p => p.Name == "SourceUri");
                var namespaces = this.ModelItem.Properties.FirstOrDefault(p => p.Name == "Namespaces").ComputedValue as System.Collections.Generic.Dictionary<string, string>;

                var modelOutputs = this.ModelItem.Properties.FirstOrDefault(p => p.Name == "Outputs").ComputedValue as IDictionary<string, OutArgument>;

                // An empty Outputs gets a default "_result" out argument of type XPathResult. This
                // runs before the dialog opens, so the entry stays even if the user cancels.
                if (modelOutputs.Count() == 0)
                {
                    var argf = Argument.Create(typeof(System.ServiceModel.Dispatcher.XPathResult), ArgumentDirection.Out) as OutArgument;
                    modelOutputs.Add("_result", argf as OutArgument);
                }

                // Default expression
                string xpath = string.Empty;
                string exp;

                if (textXPath.Expression != null)
                {
                    // The XPath must be stored as a literal that exposes a Value property. Any
                    // other expression kind stops editing here and the message box shows this
                    // text.
                    if (textXPath.Expression.Properties["Value"] == null)
                        throw new ArgumentException("Only literal text is supported in the XPath expression");
                    exp = (string)textXPath.Expression.Properties["Value"].ComputedValue;

                    if (!string.IsNullOrEmpty(exp))
                    {
                        // Stored literals carry surrounding double quotes, which are removed for
                        // the dialog: "/a/b" becomes /a/b. Trim strips every leading and trailing
                        // quote character, not just one pair.
                        xpath = exp.Trim(new char[] { '"' });
                    }
                }

                var xpathForm = new WelvaLix.MessageMediationActivityLibrary.Design.Dialogs.Forms.XPathForm(xpath, namespaces,
                       (modelSrc == null) ? string.Empty : (string)modelSrc.ComputedValue);

                if (xpathForm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Empty dialog text clears an existing expression. When there is none, the
                    // expression is left unset.
                    if (string.IsNullOrEmpty(xpathForm.XPath) && textXPath.Expression != null)
                    {
                        textXPath.SetValue(ExpressionTextBox.ExpressionProperty, null);
                    }
                    else if (!string.IsNullOrEmpty(xpathForm.XPath))
                    {
                        // Reverses the trim above by wrapping the dialog result in double quotes,
                        // so /a/b is stored as "/a/b".
                        exp = "\"" + xpathForm.XPath + "\"";
                        if (textXPath.Expression == null)
                            textXPath.GetType().GetProperty("Text",
                                BindingFlags.NonPublic | BindingFlags.Instance).SetValue(textXPath, exp, null);
                        else
                            textXPath.Expression.Properties["Value"].SetValue(exp);
                    }

                    // Namespaces and SourceUri are written back on every OK, including when the
                    // XPath was cleared or left empty.
                    ModelItem.Properties["Namespaces"].SetValue(xpathForm.Namespaces);
                    ModelItem.Properties["SourceUri"].SetValue(xpathForm.SourceUri);

                    ((RoutedCommand)DesignerView.CommitCommand).Execute(2, textXPath);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);

            }
        }
    }
}
