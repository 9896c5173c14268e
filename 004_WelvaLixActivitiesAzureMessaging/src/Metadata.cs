using System.Activities.Presentation.Metadata;

namespace WelvaLix.Activities.Azure.Messaging.Design
{
    /// <summary>
    /// Registers the designers for the activity.
    /// </summary>
    public class Metadata : IRegisterMetadata
    {
        #region IRegisterMetadata Members

        /// <summary>
        /// Registers all of the designers for the activities in an assembly.
        /// </summary>
        public void Register()
        {
            // Each activity's RegisterMetadata adds its attributes to this one builder, so all
            // designers end up in a single table.
            AttributeTableBuilder builder = new AttributeTableBuilder();

            //send
            SendScopeDesign.RegisterMetadata(builder);
            
            // The attributes take effect in the designer only once the table is added to the
            // MetadataStore.
            MetadataStore.AddAttributeTable(builder.CreateTable());
        }

        #endregion
    }
}
