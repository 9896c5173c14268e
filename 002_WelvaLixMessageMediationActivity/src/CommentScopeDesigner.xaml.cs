#pragma warning disable 1591

namespace WelvaLix.MessageMediationActivityLibrary.Design {
    using System;
    using System.Activities;
    using System.Activities.Presentation;
    using System.Activities.Presentation.Converters;
    using System.Activities.Presentation.Core;
    using System.Activities.Presentation.Metadata;
    using System.Activities.Presentation.Model;
    using System.Activities.Presentation.Toolbox;
    using System.Activities.Presentation.View;
    using System.Activities.Statements;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    
    
    /// <summary>
    /// CommentScopeDesigner
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    public class CommentScopeDesigner : System.Activities.Presentation.ActivityDesigner, System.Windows.Markup.IComponentConnector  {
        
        private bool _contentLoaded;

        private const string ExpandViewStateKey = "IsExpanded";

        public CommentScopeDesigner()
        {
            InitializeComponent();
        }

        protected override void OnModelItemChanged(object newItem)
        {
            ViewStateService viewStateService = Context.Services.GetService<ViewStateService>();
            if (null != viewStateService)
            {
                bool? viewState = (bool?)viewStateService.RetrieveViewState((ModelItem)newItem, ExpandViewStateKey);
                if (!viewState.HasValue)
                {
                    viewStateService.StoreViewState((ModelItem)newItem, ExpandViewStateKey, true);
                }
            }
            base.OnModelItemChanged(newItem);
        }

        public static void RegisterMetadata(AttributeTableBuilder builder)
        {
            Type activityType = typeof(CommentScope);

            builder.AddCustomAttributes(activityType, new Attribute[]
            {
                new DesignerAttribute(typeof(CommentScopeDesigner))
            });

            builder.AddCustomAttributes(activityType,
                activityType.GetProperty("Activities"),
                BrowsableAttribute.No);
            builder.AddCustomAttributes(activityType,
                activityType.GetProperty("Variables"),
                BrowsableAttribute.No);

        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/MessageMediationActivityLibrary.Design;component/commentscopedesigner.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\CommentScopeDesigner.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            this._contentLoaded = true;
        }
    }
}
