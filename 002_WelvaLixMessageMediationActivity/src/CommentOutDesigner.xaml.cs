/*
 * Supplies the designer view for the CommentOut activity. RegisterMetadata attaches that view to
 * the activity and hides the activity's Body property from the property grid.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Activities.Presentation;
using System.Activities.Presentation.Metadata;
using System.Reflection;
using System.ComponentModel;

namespace WelvaLix.MessageMediationActivityLibrary.Design
{
    // Interaction logic for CommentOutDesigner.xaml
    public partial class CommentOutDesigner
    {
        public CommentOutDesigner() {
            this.InitializeComponent();
        }

        /// <summary>
        /// Adds entries to the caller's builder. They take effect only if the caller has not yet
        /// called CreateTable when this runs, and passes the table to MetadataStore afterwards.
        /// </summary>
        internal static void RegisterMetadata(AttributeTableBuilder builder)
        {
            var activityType = typeof(CommentOut);
            var designerType = typeof(CommentOutDesigner);

            builder.AddCustomAttributes(activityType, new DesignerAttribute(designerType));

            builder.AddCustomAttributes(
                activityType,
                activityType.GetProperty("Body"),
                new BrowsableAttribute(false));
    
        }
    }
}
