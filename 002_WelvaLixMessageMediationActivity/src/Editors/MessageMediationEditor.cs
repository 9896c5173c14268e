/*
 * Property-grid dialog editor for an XElement input argument. It opens CreateMessageForm with the
 * argument's Visual Basic expression text and the owning activity's SourceUri. On OK it writes
 * SourceUri back, then replaces or clears the argument. Unlike the designer button, it neither
 * reformats the XML nor stores MessageVersion.
 */
namespace WelvaLix.MessageMediationActivityLibrary.Design.Editors
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Forms;
    using System.Xml.Linq;

    using Microsoft.VisualBasic.Activities;

    using Activities = System.Activities;
    using Patterns = System.Activities.Presentation.PropertyEditing;
    using Presentation = System.Activities.Presentation;

    public class MessageMediationEditor : XmlValueExpressionEditor
    {
        public override void ShowDialog(Patterns.PropertyValue propertyValue, IInputElement commandSource)
        {
            try
            {
                if (propertyValue != null)
                {
                    var convert = new Presentation.Converters.ModelPropertyEntryToOwnerActivityConverter();
                    var activity = (Presentation.Model.ModelItem)convert.Convert(propertyValue.ParentProperty, typeof(Presentation.Model.ModelItem), false, null);
                    // The converter called with true gives the model item whose SourceUri seeds
                    // the dialog and receives the result.
                    var owner = (Presentation.Model.ModelItem)convert.Convert(propertyValue.ParentProperty, typeof(Presentation.Model.ModelItem), true, null);
                    var mediator = owner.Properties.FirstOrDefault(p => p.Name == "SourceUri");
                    var mediatorAddress = mediator == null ? string.Empty : mediator.ComputedValue as string;

                    // The current value must be an InArgument<XElement> holding a
                    // VisualBasicValue; any other expression makes the cast yield null, which
                    // throws and is reported by the catch.
                    var inValue = propertyValue.Value == null ? string.Empty : ((propertyValue.Value as Activities.InArgument<XElement>).Expression as VisualBasicValue<XElement>).ExpressionText;
                    var form = new Dialogs.Forms.CreateMessageForm(inValue, mediatorAddress);
                    DialogResult result = form.ShowDialog();
                    if (result == System.Windows.Forms.DialogResult.OK)
                    {
                        // SourceUri is saved before the message, so it is kept even when the
                        // message is cleared.
                        owner.Properties["SourceUri"].SetValue(form.SourceUri);
                        
                        if (string.IsNullOrEmpty(form.XmlText))
                            propertyValue.Value = null;
                        else
                        {
                            // The text is stored as a Visual Basic expression, so the XML becomes
                            // an XML literal evaluated at run time.
                            var expression = new VisualBasicValue<XElement>(form.XmlText);
                            propertyValue.Value = new Activities.InArgument<XElement>(expression);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }
    }
}
