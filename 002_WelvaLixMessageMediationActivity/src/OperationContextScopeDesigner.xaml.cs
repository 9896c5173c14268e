/*
 * Supplies the designer view for the OperationContextScope activity and registers it.
 * RegisterMetadata attaches this designer to the activity type and hides the activity's Body
 * property from the property grid. Metadata.Register calls it with its shared builder before
 * CreateTable, so these entries become part of the single table added to the MetadataStore.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Activities.Presentation;
using System.Activities.Presentation.Metadata;
using System.Reflection;
using System.ComponentModel;
using System.ServiceModel;

using System.Activities.Presentation.Model;
using System.Windows.Forms;
using System.Windows.Controls;
using WelvaLix.MessageMediationActivityLibrary.Design.Dialogs.Forms;

namespace WelvaLix.MessageMediationActivityLibrary.Design
{
    // Interaction logic for OperationContextScopeDesigner.xaml
    public partial class OperationContextScopeDesigner
    {
        public OperationContextScopeDesigner()
        {
            this.InitializeComponent();
        }

        internal static void RegisterMetadata(AttributeTableBuilder builder)
        {
            var activityType = typeof(OperationContextScope);
            var designerType = typeof(OperationContextScopeDesigner);

            builder.AddCustomAttributes(activityType, new DesignerAttribute(designerType));

            // Body is looked up by name through reflection, so renaming that property on
            // OperationContextScope changes what this call receives.
            builder.AddCustomAttributes(
                activityType,
                activityType.GetProperty("Body"),
                new BrowsableAttribute(false));
    
        }
    }
}
