using System;
using System.Activities.Presentation.Metadata;
using System.ComponentModel;
using System.Activities.Presentation;
using System.Activities.Presentation.Model;
using System.Activities.Presentation.View;
using System.Activities.Presentation.Toolbox;
using System.Activities;

namespace WelvaLix.Activities.Azure.Messaging.Design
{
    /// <summary>
    /// Interaction logic for SendScopeDesign.xaml
    /// </summary>
    public partial class SendScopeDesign
    {
        public SendScopeDesign()
        {
            // Loads the XAML view that this class inherits from ActivityDesigner.
            InitializeComponent();
        }

        /// <summary>
        /// Registers the attributes for the activity.
        /// </summary>
        /// <param name="builder">The builder to store the attributes in.</param>
        internal static void RegisterMetadata(AttributeTableBuilder builder)
        {
            Type activityType = typeof(SendScope);
            Type designerType = typeof(SendScopeDesign);

            // The workflow editor shows SendScope with the SendScopeDesign view instead of the
            // default designer.
            builder.AddCustomAttributes(activityType, new DesignerAttribute(designerType));
            // GetProperty returns null if SendScope has no public property named "Body", so a
            // rename must be mirrored in this string.
            builder.AddCustomAttributes(activityType, activityType.GetProperty("Body"), BrowsableAttribute.No);
        }
    }
}
