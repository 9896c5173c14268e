#pragma warning disable 1591

namespace WelvaLix.MessageMediationActivityLibrary.Design
{
    using Activities = global::System.Activities;
    using ComponentModel = global::System.ComponentModel;

    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Markup;

    using System.Activities.Presentation;
    using System.Activities.Presentation.Metadata;
    using System.Activities.Presentation.Model;
    using System.Activities.Presentation.View;

    using System.Activities.Statements;

    public partial class EnterpriseVariableScopeDesigner : ActivityDesigner
    {
        private const string ExpandViewStateKey = "IsExpanded";

        public EnterpriseVariableScopeDesigner()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Stores an expanded view state only when none exists yet, so a state the user collapsed
        /// later is kept.
        /// </summary>
        protected override void OnModelItemChanged(object newItem)
        {
            var viewStateService = Context.Services.GetService<ViewStateService>();
            if (viewStateService != null)
            {
                bool? expanded = (bool?)viewStateService.RetrieveViewState((ModelItem)newItem, ExpandViewStateKey);

                // Default to being Expanded the first time the designer is loaded. 
                // Setting this view-state overwrites the default of being collapsed for Container Design Fx
                if (expanded == null)
                {
                    // This runs before the base call so the base designer already sees the stored
                    // view state.
                    viewStateService.StoreViewState((ModelItem)newItem, ExpandViewStateKey, true);
                }
            }

            base.OnModelItemChanged(newItem);
        }

        /// <summary>
        /// Has to be called from the library's metadata registration; until then the default
        /// designer and property grid entries remain.
        /// </summary>
        public static void RegisterMetadata(AttributeTableBuilder builder)
        {
            // Specify the Custom Designer for the Composite Activity(EnterpriseVariableScope)
            Type enterpriseVariableType = typeof(EnterpriseVariableScope);
            builder.AddCustomAttributes(enterpriseVariableType,
                                      new DesignerAttribute(typeof(EnterpriseVariableScopeDesigner)));

            // Hide the "Activities" property in the Property Grid
            builder.AddCustomAttributes(
                        enterpriseVariableType,
                        enterpriseVariableType.GetProperty("Activities"),
                        BrowsableAttribute.No);

            // Hide the "Variables" property in the Property Grid 
            builder.AddCustomAttributes(
                        enterpriseVariableType,
                        enterpriseVariableType.GetProperty("Variables"),
                        BrowsableAttribute.No);
        }
    }
}
#pragma warning restore 1591
