/*
 * Opens an XPath dialog for a string argument of an activity and writes the results back to the
 * activity's model. It reads the parent item's SourceUri and Namespaces properties and the
 * argument's Visual Basic expression text, and passes them to XPathForm. On OK it stores the
 * form's SourceUri, Namespaces and XPath back. The XPath is stored as a new InArgument wrapping a
 * Visual Basic string literal. Any exception is shown in a message box instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Activities;
using System.Activities.Presentation.Converters;
using System.Activities.Presentation.PropertyEditing;
using System.Activities.Presentation.Model;
using Microsoft.VisualBasic.Activities;
using WelvaLix.MessageMediationActivityLibrary.Design.Dialogs.Forms;

namespace WelvaLix.MessageMediationActivityLibrary.Design.Editors
{
    public class MessageXPathEditor : XmlValueExpressionEditor
    {
        public override void ShowDialog(PropertyValue propertyValue, IInputElement commandSource)
        {
            try
            {
                if (propertyValue != null)
                {
                    ModelPropertyEntryToOwnerActivityConverter converter = new ModelPropertyEntryToOwnerActivityConverter();
                    ModelItem activityItem = (ModelItem)converter.Convert(propertyValue.ParentProperty, typeof(ModelItem), false, null);
                    // SourceUri and Namespaces are read from and written to this item, not to the
                    // argument itself.
                    ModelItem parentItem = (ModelItem)converter.Convert(propertyValue.ParentProperty, typeof(ModelItem), true, null);
                    ModelProperty sourceUriProperty = parentItem.Properties.FirstOrDefault(p => p.Name == "SourceUri");
                    ModelProperty namespacesProperty = parentItem.Properties.FirstOrDefault(p => p.Name == "Namespaces");
                    // A value of another type gives null namespaces, which the form receives as
                    // is.
                    Dictionary<string, string> namespaces = namespacesProperty.ComputedValue as Dictionary<string, string>;
                    // A missing SourceUri property becomes an empty string.
                    string sourceUri = sourceUriProperty == null ? string.Empty : sourceUriProperty.ComputedValue as string;
                    // A null argument gives an empty XPath; otherwise the argument is cast to
                    // InArgument<string> holding a VisualBasicValue<string>.
                    string xpath = propertyValue.Value == null ? string.Empty : ((propertyValue.Value as InArgument<string>).Expression as VisualBasicValue<string>).ExpressionText;
                    // The expression is stored as a Visual Basic string literal, so its outer
                    // quotes are removed and its doubled quotes undone before editing; for
                    // "\"/a/b\"" the form gets /a/b.
                    if (xpath.Trim().StartsWith("\""))
                    {
                        // Trim('"') strips every leading and trailing quote, not just one pair.
                        xpath = xpath.Trim('"').Replace("\"\"", "\"");
                    }

                    XPathForm form = new XPathForm(xpath, namespaces, sourceUri);
                    form.ShowDialog();
                    // Any other result leaves the model untouched.
                    if (form.DialogResult == System.Windows.Forms.DialogResult.OK)
                    {
                        // Both properties are set by name through the indexer, and they are
                        // written even when the XPath is cleared.
                        parentItem.Properties["SourceUri"].SetValue(form.SourceUri);
                        parentItem.Properties["Namespaces"].SetValue(form.Namespaces);
                        if (string.IsNullOrEmpty(form.XPath))
                        {
                            // An empty XPath clears the argument rather than storing an empty
                            // literal.
                            propertyValue.Value = null;
                        }
                        else
                        {
                            // The XPath becomes a Visual Basic string literal, with its double
                            // quotes doubled.
                            VisualBasicValue<string> expression = new VisualBasicValue<string>("\"" + form.XPath.Replace("\"", "\"\"") + "\"");
                            propertyValue.Value = new InArgument<string>(expression);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the conversions, the casts or the dialog surface here as their
                // message only.
                MessageBox.Show(ex.Message);
            }
        }
    }
}
