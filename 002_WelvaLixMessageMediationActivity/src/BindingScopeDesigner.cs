/*
 * An activity designer whose constructor only calls InitializeComponent, so its layout and
 * behavior come from that call and the ActivityDesigner base class.
 */
#pragma warning disable 1591

namespace WelvaLix.MessageMediationActivityLibrary.Design
{
    using Activities = global::System.Activities;
    using ComponentModel = global::System.ComponentModel;
    
    /// <summary>
    /// Interaction logic for BindingScopeDesigner.xaml
    /// </summary>
    public partial class BindingScopeDesigner : Activities.Presentation.ActivityDesigner
    {
        public BindingScopeDesigner()
        {
            this.InitializeComponent();
        }
    }
}
#pragma warning restore 1591
