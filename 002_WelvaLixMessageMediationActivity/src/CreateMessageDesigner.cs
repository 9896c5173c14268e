/*
 * Activity designer whose button opens a Windows Forms CreateMessageForm for editing message XML,
 * SourceUri and MessageVersion. The click handler finds the ExpressionTextBox in the visual tree
 * and seeds the form from it and from the model. On OK it writes the results back to the ModelItem
 * and the text box, then runs the designer's commit command. Every failure, including malformed
 * XML, ends in a message box.
 */
#pragma warning disable 1591

namespace WelvaLix.MessageMediationActivityLibrary.Design
{
    using Activities = global::System.Activities;
    using ComponentModel = global::System.ComponentModel;
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using System.Xml.Linq;

    /// <summary>
    /// Interaction logic for CreateMessageDesigner.xaml
    /// </summary>
    public partial class CreateMessageDesigner : Activities.Presentation.ActivityDesigner
    {
        public CreateMessageDesigner()
        {
            this.InitializeComponent();
        }

        protected override void OnContentTemplateChanged(DataTemplate oldContentTemplate, DataTemplate newContentTemplate)
        {
            base.OnContentTemplateChanged(oldContentTemplate, newContentTemplate);
        }

        private void buttonMediator_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the click source is not a ContentControl, container is null and the next line
                // throws; the catch below turns that into a message box.
                var container = e.Source as ContentControl;
                var stackPanel = VisualTreeUtils.GetNamedChild<StackPanel>(container.Parent, "stackPanel", 5);
                var expMsg = VisualTreeUtils.GetNamedChild<Activities.Presentation.View.ExpressionTextBox>(stackPanel, "controlRoot", 0);
                if (expMsg == null)
                    throw new Exception("Internal error, ExpressionTextBox 'expMediator' doesn't exist in the content");

                var mediatorAddress = ModelItem.Properties.FirstOrDefault(p => p.Name == "SourceUri");
                var xmlDocText = expMsg.Expression == null ? string.Empty : (string)expMsg.Expression.Properties["ExpressionText"].ComputedValue;
                var form = new Dialogs.Forms.CreateMessageForm(xmlDocText, mediatorAddress == null ? string.Empty : (string)mediatorAddress.ComputedValue);
                var result = form.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    // Empty form text clears Mediator only when an expression exists; empty text
                    // with no expression leaves the message untouched, but version and URI are
                    // still written.
                    if (string.IsNullOrEmpty(form.XmlText) && expMsg.Expression != null)
                    {
                        ModelItem.Properties["Mediator"].SetValue(null);
                    }
                    else if (!string.IsNullOrEmpty(form.XmlText))
                    {
                        // Parsing and re-serializing reformats the XML with indentation; invalid
                        // XML throws here and nothing below runs, so MessageVersion and SourceUri
                        // stay unchanged.
                        var xmlText = XDocument.Parse(form.XmlText, LoadOptions.None).ToString(SaveOptions.None);
                        // With no expression yet, there is no ExpressionText property to set, so
                        // the text box's non-public Text property is set through reflection
                        // instead.
                        if (expMsg.Expression == null)
                            expMsg.GetType().GetProperty("Text", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance).SetValue(expMsg, xmlText, null);
                        else
                            expMsg.Expression.Properties["ExpressionText"].SetValue(xmlText);
                    }

                    ModelItem.Properties["MessageVersion"].SetValue(form.MessageVersion);
                    // These two writes happen on every OK, whatever branch the XML took above.
                    ModelItem.Properties["SourceUri"].SetValue(form.SourceUri);

                    ((System.Windows.Input.RoutedCommand)Activities.Presentation.View.DesignerView.CommitCommand).Execute(2, expMsg);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown; the model keeps any property changes
                // already made before the failure.
                MessageBox.Show(ex.Message);
            }
        }
    }
}
#pragma warning restore 1591
