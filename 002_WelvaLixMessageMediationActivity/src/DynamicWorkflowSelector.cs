/*
 * Supplies the activity that the workflow designer inserts from a toolbox template. When the
 * designer context holds an item whose type is named TemplateFactoryItem, that item's Editor form,
 * built with its ConnectionString, provides the XAML. Otherwise the user picks a .xaml file. In
 * both cases the XAML is loaded as a DynamicActivity, and its Implementation delegate builds the
 * returned activity. Cancellation or any error yields null, and an error also shows a message box.
 */
#pragma warning disable 1591

namespace WelvaLix.MessageMediationActivityLibrary.Design
{
    using Activities = global::System.Activities;
    using ComponentModel = global::System.ComponentModel;

    using System;
    using System.Activities.XamlIntegration;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Forms;

    public class DynamicWorkflowSelector : Activities.Presentation.IActivityTemplateFactory
    {
        public Activities.Activity Create(DependencyObject target)
        {
            Activities.DynamicActivity dynamicActivity = null;
            try
            {
                // The item is matched by type name and read through reflection, so no compile-time
                // reference to its type is needed; a target that is not a WorkflowViewElement
                // throws here and ends in the catch.
                var templateFactoryItem = (target as Activities.Presentation.WorkflowViewElement).Context.Items.FirstOrDefault(i => i.ItemType.Name == "TemplateFactoryItem");
                if (templateFactoryItem == null)
                {
                    var openFileDialog = new OpenFileDialog()
                    {
                        Title = "Select a xaml workflow",
                        InitialDirectory = AppDomain.CurrentDomain.BaseDirectory,
                        Multiselect = false,
                        AddExtension = true,
                        SupportMultiDottedExtensions = true,
                        Filter = "Xaml files(*.xaml)|*.xaml"
                    };

                    if (openFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        using (var stream = File.OpenRead(openFileDialog.FileName))
                        {
                            // XAML whose root does not load as a DynamicActivity throws
                            // InvalidCastException, which is caught below.
                            dynamicActivity = (Activities.DynamicActivity)ActivityXamlServices.Load(stream);
                        }
                    }
                }
                else
                {
                    // Reflection expects public ConnectionString and Editor properties; a missing
                    // property throws NullReferenceException.
                    string connectionString = templateFactoryItem.ItemType.GetProperty("ConnectionString").GetValue(templateFactoryItem, null) as string;
                    var editorType = templateFactoryItem.ItemType.GetProperty("Editor").GetValue(templateFactoryItem, null) as Type;

                    if (editorType == null)
                        throw new NullReferenceException("Internal error: editorType is null");

                    // The editor type needs a constructor taking one string and must derive from
                    // Form, or editor is null and the next line throws.
                    var editor = Activator.CreateInstance(editorType, new object[] { connectionString }) as Form;

                    if (editor.ShowDialog() == DialogResult.OK)
                    {
                        // The editor hands back its XAML text through its Tag property.
                        dynamicActivity = (Activities.DynamicActivity)ActivityXamlServices.Load(new StringReader(editor.Tag as string));
                    }
                }

                if (dynamicActivity != null && dynamicActivity.Implementation == null)
                    throw new NullReferenceException("Imported Activity is empty");
            }
            catch (Exception ex)
            {
                // The inner exception is preferred because XAML load failures often wrap the real
                // cause.
                System.Windows.Forms.MessageBox.Show(ex.InnerException == null ? ex.Message : ex.InnerException.Message, "Import xaml worklflow", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // A null activity or implementation, from cancel or failure, returns null, so nothing
            // is added.
            return dynamicActivity == null || dynamicActivity.Implementation == null ? null : dynamicActivity.Implementation();
        }
    }
}
#pragma warning restore 1591
