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
        /// Gives CommentOut this designer and hides its Body property, so the wrapped activity is
        /// shown only on the designer surface.
        /// </summary>
        internal static void RegisterMetadata(AttributeTableBuilder builder)
        {
            var sendMessageType = typeof(CommentOut);
            var designerType = typeof(CommentOutDesigner);

            builder.AddCustomAttributes(sendMessageType, new DesignerAttribute(designerType));

            builder.AddCustomAttributes(
                sendMessageType,
                sendMessageType.GetProperty("Body"),
                new BrowsableAttribute(false));
    
        }
    }
}
