/*
 * Gives a workflow designer property an editor whose inline part reuses the designer's own
 * expression editor template from the System.Activities.Presentation resources, and whose dialog
 * button shows the Visual Basic expression text of an InArgument<XElement>.
 */
using System;
using System.Windows;
using Microsoft.VisualBasic.Activities;
using System.Activities.Presentation.View;
using System.Activities.Presentation;
using System.Activities.Presentation.PropertyEditing;
using System.Activities.Presentation.Model;
using System.Activities;
using System.Xml.Linq;

namespace WelvaLix.Activities.Azure.Messaging.Editors
{
    public class ExpressionValueEditor : DialogPropertyValueEditor
    {       
        public ExpressionValueEditor()
        {
            Type editorType = Type.GetType("System.Activities.Presentation.View.EditorResources, System.Activities.Presentation, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");

            // The URI has the form "assembly short name;component/path", which
            // Application.LoadComponent resolves inside that assembly; if the type lookup above
            // finds nothing, editorType is null and this line throws.
            Uri uri = new Uri(editorType.Assembly.GetName().Name + ";component/System/WorkflowModel/Design/View/EditorResources.xaml", UriKind.RelativeOrAbsolute);
            ResourceDictionary editorResources = (ResourceDictionary)Application.LoadComponent(uri);
            InlineEditorTemplate = editorResources["inlineExpressionEditorTemplate"] as DataTemplate;
        }

        public override void ShowDialog(PropertyValue propertyValue, IInputElement commandSource)
        {
            
            // The value must be an InArgument<XElement> whose expression is a
            // VisualBasicValue<XElement>; otherwise an as-cast yields null and this line throws
            // NullReferenceException.
            string text = (((propertyValue.Value as InArgument<XElement>).Expression as VisualBasicValue<XElement>).ExpressionText);


            MessageBox.Show(text);

            (propertyValue.Value as InArgument<XElement>).Expression = new VisualBasicValue<XElement>("<abc>Hello world</abc>");
        }
    }    
}
