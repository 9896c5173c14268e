/*
 * A designer value editor that shows the framework's inline expression template. When its dialog
 * is opened, it displays the current Visual Basic expression text of an InArgument<XElement> in a
 * message box. It then replaces that expression with a fixed XML literal.
 */
using System.Activities;
using System.Activities.Expressions;
using System.Activities.Presentation;
using System.Activities.Presentation.Model;
using System.Activities.Presentation.Metadata;
using System.Activities.Presentation.PropertyEditing;
using System.ComponentModel.Design;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Microsoft.VisualBasic.Activities;
using System;

namespace WelvaLix.MessageMediationActivityLibrary.Editors
{
    public class ExpressionValueEditor : DialogPropertyValueEditor
    {
        public ExpressionValueEditor()
        {
            // Loads the framework's general editor resources by a fixed component path; the
            // assembly of this exact version must be loadable.
            Type editorResourceType = Type.GetType("System.Activities.Presentation.View.EditorResources, System.Activities.Presentation, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            Uri uri = new Uri(editorResourceType.Assembly.GetName().Name + ";component/System/WorkflowModel/Design/View/EditorResources.xaml", UriKind.RelativeOrAbsolute);
            var resources = (ResourceDictionary)Application.LoadComponent(uri);

            this.InlineEditorTemplate = resources["inlineExpressionEditorTemplate"] as DataTemplate;
        }

        public override void ShowDialog(PropertyValue propertyValue, IInputElement commandSource)
        {
            // The property value must be an InArgument<XElement> whose expression is a
            // VisualBasicValue<XElement>; otherwise one of the "as" casts yields null and this
            // line throws.
            string text = (((propertyValue.Value as InArgument<XElement>).Expression) as VisualBasicValue<XElement>).ExpressionText;
            // The message box blocks until closed, and only then is the expression replaced.
            MessageBox.Show(text);
            (propertyValue.Value as InArgument<XElement>).Expression = new VisualBasicValue<XElement>("<abc>Hello world</abc>");
        }
    }

}
