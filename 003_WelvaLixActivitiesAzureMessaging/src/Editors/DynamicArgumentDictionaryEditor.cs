/*
 * Supplies property-grid editors for an argument dictionary such as AssignBMP.Parameters. The
 * constructor loads an inline template out of the workflow designer's own resource XAML, and
 * ShowDialog opens the designer's dynamic-argument dialog on the edited property. The designer's
 * types and members involved are not public, so both steps reach them through assembly-qualified
 * type names and reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Activities.Presentation.PropertyEditing;

namespace WelvaLix.Activities.Azure.Messaging.Editors
{
    using System;
    using System.Activities;
    using System.Activities.Presentation;
    using System.Activities.Presentation.Converters;
    using System.Activities.Presentation.Model;
    using System.Activities.Presentation.PropertyEditing;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Windows;

    /// <summary>
    /// Represents a <see cref="DialogPropertyValueEditor"/> that allows the user to edit a dictionary property in the Property Grid.
    /// </summary>
    public class DynamicArgumentDictionaryEditor : DialogPropertyValueEditor
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public DynamicArgumentDictionaryEditor()
        {
            // The type is resolved only to get its assembly name for the component URI; the XAML
            // path and the template key must match what that assembly contains.
            Type dictionaryType = Type.GetType("System.Activities.Core.Presentation.Themes.EditorCategoryTemplateDictionary, System.Activities.Core.Presentation, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            Uri uri = new Uri(dictionaryType.Assembly.GetName().Name + ";component/System/Activities/Core/Presentation/Themes/EditorCategoryTemplateDictionary.xaml", UriKind.RelativeOrAbsolute);
            var templates = (ResourceDictionary)Application.LoadComponent(uri);
            InlineEditorTemplate = templates["ArgumentCollection_InlineTemplate"] as DataTemplate;
        }

        /// <summary>
        /// Shows the dictionary editor in a dialog.
        /// </summary>
        /// <param name="propertyValue">The property value being edited.</param>
        /// <param name="commandSource"><see cref="IInputElement"/> that served as the source of the command.</param>
        public override void ShowDialog(PropertyValue propertyValue, IInputElement commandSource)
        {
            ModelPropertyEntryToOwnerActivityConverter converter = new ModelPropertyEntryToOwnerActivityConverter();

            // The converter is asked twice with a different flag: the first result supplies the
            // model tree and the view that hosts the dialog, the second the item whose property
            // holds the dictionary.
            ModelItem owner = (ModelItem)converter.Convert(propertyValue.ParentProperty, typeof(ModelItem), false, null);

            ModelItem activity = (ModelItem)converter.Convert(propertyValue.ParentProperty, typeof(ModelItem), true, null);
            var modelTreeItemType = Type.GetType("System.Activities.Presentation.Model.IModelTreeItem, System.Activities.Presentation, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            // ModelTreeManager is read through the interface's property definition with the owner
            // as target, and then its non-public Context property yields the EditingContext the
            // dialog needs.
            var modelTreeManager = (ModelTreeManager)modelTreeItemType.GetProperties().FirstOrDefault(e => e.Name == "ModelTreeManager").GetValue(owner, null);
            var context = (EditingContext)typeof(ModelTreeManager).GetProperties(BindingFlags.NonPublic | BindingFlags.Instance).FirstOrDefault(e => e.Name == "Context").GetValue(modelTreeManager, null);

            // The dialog works on this model dictionary, looked up by the edited property's name,
            // so its changes go through the designer model.
            ModelItemDictionary dictionary = activity.Properties[propertyValue.ParentProperty.PropertyName].Dictionary;

            var designerOptions = new DynamicArgumentDesignerOptions() 
            { 
                Title = propertyValue.ParentProperty.DisplayName 
            };
            DynamicArgumentDialog.ShowDialog(owner, 
                dictionary, 
                context, 
                owner.View, 
                designerOptions);
        }
    }

    public class DynamicArgumentDictionaryEditor2 : DialogPropertyValueEditor
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public DynamicArgumentDictionaryEditor2()
        {
            // Follows the same loading pattern as the first editor, but from the presentation
            // assembly's editor resources; this class sets only the inline template and overrides
            // no dialog.
            Type dictionaryType = Type.GetType("System.Activities.Presentation.View.EditorResources, System.Activities.Presentation, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            Uri uri = new Uri(dictionaryType.Assembly.GetName().Name + ";component/System/WorkflowModel/Design/View/EditorResources.xaml", UriKind.RelativeOrAbsolute);
            var templates = (ResourceDictionary)Application.LoadComponent(uri);
            InlineEditorTemplate = templates["DynamicArgumentDictionaryInlineTemplate"] as DataTemplate;
        }
    }
}
