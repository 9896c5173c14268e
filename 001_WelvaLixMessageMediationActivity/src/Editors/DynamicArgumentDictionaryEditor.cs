/*
 * Property value editors for the workflow designer that reuse the framework's own templates and
 * dialog for dictionaries of arguments. Each constructor finds a framework type by its
 * assembly-qualified name, builds a component URI to a XAML resource dictionary in that type's
 * assembly, and loads it. It then takes one named DataTemplate as the inline editor. ShowDialog
 * reaches the owning activity, the model item that holds the property and the designer's
 * EditingContext, using reflection on non-public members. It then opens DynamicArgumentDialog on
 * the property's model dictionary.
 */
using System;
using System.Activities.Presentation;
using System.Activities.Presentation.Converters;
using System.Activities.Presentation.Model;
using System.Activities.Presentation.PropertyEditing;
using System.ComponentModel.Design;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace WelvaLix.MessageMediationActivityLibrary.Editors
{
    public class DynamicArgumentDictionaryEditor : DialogPropertyValueEditor
    {
        public DynamicArgumentDictionaryEditor()
        {
            // The presentation assembly of exactly this version must be loadable; otherwise
            // GetType returns null and the next line fails.
            Type editorResourceType = Type.GetType("System.Activities.Core.Presentation.Themes.EditorCategoryTemplateDictionary, System.Activities.Core.Presentation, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            // The path comes from the type name with dots turned into slashes, giving
            // "System.Activities.Core.Presentation;component/System/Activities/Core/Presentation/Themes/EditorCategoryTemplateDictionary.xaml".
            Uri uri = new Uri(editorResourceType.Assembly.GetName().Name + ";component/" + editorResourceType.FullName.Replace(".", "/") + ".xaml", UriKind.RelativeOrAbsolute);
            var resources = (ResourceDictionary)Application.LoadComponent(uri);

            // The "as" cast leaves the inline template null if the key is missing or the entry is
            // not a DataTemplate.
            this.InlineEditorTemplate = resources["ArgumentCollection_InlineTemplate"] as DataTemplate;
        }

        public override void ShowDialog(PropertyValue propertyValue, IInputElement commandSource)
        {
            ModelPropertyEntryToOwnerActivityConverter modelPropertyEntryToOwnerActivityConverter = new ModelPropertyEntryToOwnerActivityConverter();
            // The same converter is called twice, first with the parameter false and then true.
            // The results serve as the activity that owns the dialog and as the item whose
            // property holds the dictionary.
            ModelItem ownerActivity = (ModelItem)modelPropertyEntryToOwnerActivityConverter.Convert(propertyValue.ParentProperty, typeof(ModelItem), false, null);
            ModelItem entryModelItem = (ModelItem)modelPropertyEntryToOwnerActivityConverter.Convert(propertyValue.ParentProperty, typeof(ModelItem), true, null);
            Type treeItemType = Type.GetType("System.Activities.Presentation.Model.IModelTreeItem, System.Activities.Presentation, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            // IModelTreeItem is reached by name, and its ModelTreeManager property is read from
            // the owner activity. If the property is not found, FirstOrDefault yields null and the
            // call fails.
            object modelTreeManager = treeItemType.GetProperties().FirstOrDefault(e => e.Name == "ModelTreeManager")
                .GetValue(ownerActivity, null);
            // Context is a non-public instance property of ModelTreeManager, and it supplies the
            // EditingContext the dialog needs.
            EditingContext context = (EditingContext)typeof(System.Activities.Presentation.Model.ModelTreeManager).GetProperties(BindingFlags.NonPublic | BindingFlags.Instance).FirstOrDefault(e => e.Name == "Context").GetValue(modelTreeManager, null);

            // Takes the model's dictionary view of the edited property, which is what the dialog
            // reads and changes.
            ModelItemDictionary dictionary = entryModelItem.Properties[propertyValue.ParentProperty.PropertyName].Dictionary;

            // The dialog title is the property's display name.
            var options = new System.Activities.Presentation.DynamicArgumentDesignerOptions { Title = propertyValue.ParentProperty.DisplayName };
            System.Activities.Presentation.DynamicArgumentDialog.ShowDialog(ownerActivity, dictionary, context, ownerActivity.View, options);
        }
    }

    /// <summary>
    /// Supplies only an inline template taken from the general editor resources; it has no dialog
    /// of its own.
    /// </summary>
    public class DynamicArgumentDictionaryEditor2 : DialogPropertyValueEditor
    {
        public DynamicArgumentDictionaryEditor2()
        {
            Type editorResourceType = Type.GetType("System.Activities.Presentation.View.EditorResources, System.Activities.Presentation, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            // The XAML path is fixed here rather than derived from the type name.
            Uri uri = new Uri(editorResourceType.Assembly.GetName().Name + ";component/System/WorkflowModel/Design/View/EditorResources.xaml", UriKind.RelativeOrAbsolute);
            var resources = (ResourceDictionary)Application.LoadComponent(uri);

            this.InlineEditorTemplate = resources["DynamicArgumentDictionaryInlineTemplate"] as DataTemplate;
        }
    }
}
