/*
 * Supplies a workflow-designer property editor for an XElement input argument, with an inline
 * expression box in the property grid and a dialog for editing the XML. The constructor loads the
 * designer's own editor resource dictionary and reuses its inline expression template. ShowDialog
 * reads the current Visual Basic expression text, hands it to an XmlForm dialog, and on OK writes
 * back either null or a new argument built from the edited text. Any exception during that round
 * trip is reported in a message box instead of reaching the property grid.
 */
using Microsoft.VisualBasic.Activities;
using WelvaLix.MessageMediationActivityLibrary.Design.Dialogs.Forms;
using System;
using System.Activities;
using System.IO;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Activities.Presentation;
using System.Activities.Presentation.PropertyEditing;
using System.Activities.Presentation.Model;
using System.Activities.Presentation.View;
using System.Activities.Presentation.Converters;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Xml.Linq;

namespace WelvaLix.MessageMediationActivityLibrary.Design.Editors
{
    public class XmlValueExpressionEditor : DialogPropertyValueEditor
    {
        /// <summary>
        /// XAML for a data template laying out an expression text box in a star-width column beside
        /// an edit-mode switch button in an auto-width column, with converters declared as grid
        /// resources.
        /// </summary>
        const string _xamlTemplate2 =
        @" 
           <DataTemplate
                xmlns:pe='clr-namespace:System.Activities.Design.PropertyEditing;assembly=System.Activities.Design.Base'
                xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
                xmlns:swdv='clr-namespace:System.Activities.Design.View;assembly=System.Activities.Design'
                xmlns:swdm='clr-namespace:System.Activities.Design.ModelTree;assembly=System.Activities.Design' 
                xmlns:sad='clr-namespace:System.Activities.Design;assembly=System.Activities.Design'
                xmlns:s='clr-namespace:System.Xml.Linq;assembly=System.Xml.Linq'
                xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>
                <Grid Name='RootGrid' x:Uid='RootGrid'>
                    <Grid.Resources>
                        <swdv:ArgumentToExpressionConverter x:Key='ArgumentToExpressionConverter' />
                        <swdv:ArgumentToExpressionModelItemConverter x:Key='ArgumentToExpressionModelItemConverter' />
                        <swdm:ObjectToModelValueConverter x:Key='ObjectToModelValueConverter' />
                        <swdv:ModelPropertyEntryToOwnerActivityConverter  x:Key='ModelPropertyEntryToOwnerActivityConverter' />
                        <swdv:TypeToArgumentTypeConverter x:Key='TypeToArgumentTypeConverter' />
                        <swdv:ModelPropertyPathExpanderConverter x:Key='ModelPropertyToPathConverter' />
                    </Grid.Resources>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*' />
                        <ColumnDefinition Width='Auto' />
                    </Grid.ColumnDefinitions>
                    <swdv:ExpressionTextBox Grid.Column='0' VerticalScrollBarVisibility='Auto' MinLines='1' MaxLines='4'  
                        ExpressionType='{Binding Path=ParentProperty.PropertyType, Converter={StaticResource TypeToArgumentTypeConverter}}'
                        OwnerActivity=''Binding Path=ParentProperty, Converter={StaticResource ModelPropertyToPathConverter}}'
                        PathToArgument='{Binding Path=ParentProperty, Converter={StaticResource ArgumentToExpressionConverter}}'>
                        
                                                
                    </swdv:ExpressionTextBox>
                    <pe:EditModeSwitchButton Grid.Column='1' />
                </Grid>
            </DataTemplate>";


        /// <summary>
        /// A smaller variant of the same two-column layout: an expression text box and an edit-mode
        /// switch button, with no bindings or converters.
        /// </summary>
        const string _xamlTemplate =
        @" 
           <DataTemplate x:Key='inlineExpressionEditorTemplate2'
                xmlns:pe='clr-namespace:System.Activities.Design.PropertyEditing;assembly=System.Activities.Design.Base'
                xmlns:swdv='clr-namespace:System.Activities.Design.View;assembly=System.Activities.Design'
                xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' 
                xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' >
                <Grid >
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*' />
                        <ColumnDefinition Width='Auto' />
                    </Grid.ColumnDefinitions>
                    <swdv:ExpressionTextBox Grid.Column='0' />
                    <pe:EditModeSwitchButton Grid.Column='1' />
                </Grid>
            </DataTemplate>";

        public XmlValueExpressionEditor()
            : base()
        {
            // The type is resolved only to reach its assembly, whose simple name becomes the first
            // segment of the component URI built next.
            Type basicExpressionEditorType = Type.GetType("System.Activities.Presentation.View.EditorResources, System.Activities.Presentation, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            // This is the "AssemblyName;component/path" form that Application.LoadComponent
            // accepts for XAML compiled into another assembly.
            Uri resourcePath = new Uri(basicExpressionEditorType.Assembly.GetName().Name + ";component/System/Activities/Presentation/View/EditorResources.xaml", UriKind.RelativeOrAbsolute);
            ResourceDictionary resources = (ResourceDictionary)Application.LoadComponent(resourcePath);

            // The "as" cast leaves the inline template null if that key holds something other than
            // a DataTemplate.
            this.InlineEditorTemplate = resources["inlineExpressionEditorTemplate"] as DataTemplate;
        }




        public override void ShowDialog(System.Activities.Presentation.PropertyEditing.PropertyValue propertyValue, System.Windows.IInputElement commandSource)
        {
            try
            {
                if (propertyValue != null)
                {
                    // A null value gives the dialog empty text; otherwise the value is expected to
                    // be an InArgument<XElement> wrapping a VisualBasicValue<XElement>, and any
                    // other shape makes a cast yield null so the member access throws into the
                    // catch below.
                    string xmlText = propertyValue.Value == null ? string.Empty : ((propertyValue.Value as InArgument<System.Xml.Linq.XElement>).Expression as VisualBasicValue<System.Xml.Linq.XElement>).ExpressionText;

                    var xmlForm = new XmlForm(xmlText);
                    // Modal call: execution resumes only after the dialog closes, so DialogResult
                    // is final when read below.
                    xmlForm.ShowDialog();

                    // Cancel or any other result leaves the property exactly as it was.
                    if (xmlForm.DialogResult == System.Windows.Forms.DialogResult.OK)
                    {
                        if (string.IsNullOrEmpty(xmlForm.XmlText))
                        {
                            // Empty text clears the property rather than storing an empty
                            // expression.
                            propertyValue.Value = null;
                            return;
                        }
                        else
                        {
                            // The edited text is stored verbatim as the expression text; it is not
                            // checked here.
                            var vb = new VisualBasicValue<System.Xml.Linq.XElement>(xmlForm.XmlText);
                            propertyValue.Value = new InArgument<System.Xml.Linq.XElement>(vb);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, and whatever the property held before the
                // failing step is kept.
                MessageBox.Show(ex.Message);
            }
        }
    }
}
