namespace WelvaLix.MessageMediationActivityLibrary.Design
{
    using System;
    using System.Activities.Presentation;
    using System.Activities.Presentation.Metadata;
    using System.ComponentModel;
    using WelvaLix.MessageMediationActivityLibrary.Design.Editors;
    using System.Activities.Presentation.PropertyEditing;

    /// <summary>
    /// Builds one attribute table for all activities in the library and adds it to the
    /// MetadataStore in a single step.
    /// </summary>
    public class Metadata : IRegisterMetadata
    {
        public void Register() 
        {
            AttributeTableBuilder build = new AttributeTableBuilder();

            build.AddCustomAttributes(
                typeof(CreateMessage),
                new DesignerAttribute(typeof(CreateMessageDesigner)));

            // The expandable converter lets Endpoint's sub-properties be edited inline in the
            // property grid instead of as one value.
#if OTHER_VERSIONS
            build.AddCustomAttributes(
                typeof(SendMessage),
                "Endpoint",
                new TypeConverterAttribute(typeof(ExpandableObjectConverter)));

            build.AddCustomAttributes(
                typeof(SendMessage),
                "Mediator",
                new EditorAttribute (typeof(WelvaLix.MessageMediationActivityLibrary.Design.Editors.MessageMediationEditor), typeof(PropertyValueEditor)));

            build.AddCustomAttributes(
                typeof(SendMessage),
                "XPath",
                new EditorAttribute(typeof(WelvaLix.MessageMediationActivityLibrary.Design.Editors.MessageXPathEditor), typeof(PropertyValueEditor)));

            build.AddCustomAttributes(
                typeof(FireMessage),
                "Endpoint",
                new TypeConverterAttribute(typeof(ExpandableObjectConverter)));

            build.AddCustomAttributes(
                typeof(FireMessage),
                "Mediator",
                new EditorAttribute(typeof(WelvaLix.MessageMediationActivityLibrary.Design.Editors.MessageMediationEditor), typeof(PropertyValueEditor)));

            build.AddCustomAttributes(
                typeof(TransformMessage),
                new DesignerAttribute(typeof(TransformMessageDesigner)));

            build.AddCustomAttributes(
                typeof(XPathMessageInspector),
                new DesignerAttribute(typeof(XPathMessageInspectorDesigner)));


#endif
            build.AddCustomAttributes(
                typeof(BindingScope),
                new DesignerAttribute(typeof(BindingScopeDesigner)));


#if OTHER_VERSIONS
            build.AddCustomAttributes(
                typeof(QueueMessage),
                new DesignerAttribute(typeof(QueueMessageDesigner)));

#endif
            build.AddCustomAttributes(
                typeof(BindingScope2),
                new DesignerAttribute(typeof(BindingScope2Designer)));
            build.AddCustomAttributes(
                typeof(AssignToMessage),
                new DesignerAttribute(typeof(AssignToMessageDesigner)));
            build.AddCustomAttributes(
                typeof(AssignToXml),
                new DesignerAttribute(typeof(AssignToXmlDesigner)));
            build.AddCustomAttributes(
                typeof(Transform),
                new DesignerAttribute(typeof(TransformDesigner)));
            // FeatureAttribute and UpdatableGenericArgumentsFeature are reached by name, so
            // Type.GetType needs the full assembly-qualified name; if either cannot be resolved it
            // returns null and Activator.CreateInstance throws.
            Type featureAttType = Type.GetType("System.Activities.Presentation.FeatureAttribute, System.Activities.Presentation, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");

            Type updatableGenericArgsFeatureType = Type.GetType("System.Activities.Presentation.UpdatableGenericArgumentsFeature, System.Activities.Presentation, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");

            // The updatable generic arguments feature lets the designer change the type argument
            // of an already placed Assign2 or AssignToDictionary.
            build.AddCustomAttributes(
                typeof(WelvaLix.MessageMediationActivityLibrary.Assign2<>),
                new Attribute[] 
                { 
                        Activator.CreateInstance(featureAttType, updatableGenericArgsFeatureType) as Attribute, 
                }); 

            build.AddCustomAttributes(
                typeof(WelvaLix.MessageMediationActivityLibrary.AssignToDictionary<>),
                new Attribute[] 
                { 
                        Activator.CreateInstance(featureAttType, updatableGenericArgsFeatureType) as Attribute, 
                }); 

            // Each designer adds its own entries to the same builder, and this must happen before
            // CreateTable or they are not part of the table.
            EnterpriseVariableScopeDesigner.RegisterMetadata(build);

            OperationContextScopeDesigner.RegisterMetadata(build);

#if OTHER_VERSIONS
            CommentOutDesigner.RegisterMetadata(build);

            CommentScopeDesigner.RegisterMetadata(build);
#endif

            MetadataStore.AddAttributeTable(build.CreateTable());
        }
    }
}
