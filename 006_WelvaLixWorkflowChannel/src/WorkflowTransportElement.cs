/*
 * Exposes the workflow transport in WCF configuration through three attributes and copies them
 * onto a WorkflowTransportBindingElement when WCF builds the binding. Only repositorySettingName
 * is required; trackingProfileName and containerNameForAssemblies are optional. Each instance also
 * registers an AssemblyResolve handler for the current application domain. That handler loads
 * missing assemblies as binary blobs from the repository storage.
 */
using System;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Configuration;
using System.ServiceModel.Channels;
using System.Configuration;
using System.Diagnostics;

namespace WelvaLix.WorkflowChannel
{
    public class WorkflowTransportElement : BindingElementExtensionElement
    {
        public WorkflowTransportElement()
            : base()
        {
			// A handler is added on every construction; it reads this instance's property values
			// when a resolve happens, not when it is registered.
			AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.AssemblyResolve += (sender, args) => {
                var assemblyName = args.Name.Split(new[] { ',' })[0].Trim();
                try {
                    Trace.TraceInformation("ResolveInternalAssembly: Resolving = '{0}'", args.Name);
                    string containerName = ContainerNameForAssemblies;
                    if (string.IsNullOrEmpty(containerName)) {
                        // The container falls back from the configured attribute to the
                        // assembly-container setting, and to 'assemblies' only when the role
                        // lookup fails.
                        containerName = RuntimeRepository.GetConfigString(RuntimeRepository.VirtualBridgesStorageContainerNameForAssemblies, "assemblies");
                    }
                    if (!string.IsNullOrEmpty(containerName)) {
                        // Passing false downloads the blob as a byte array, with no pointer
                        // following.
                        var resource = RuntimeRepository.GetResource(RepositorySettingName, containerName, assemblyName, false);
                        //  使用动态变量获取的值，参考： http://msdn.microsoft.com/zh-cn/library/system.reflection.assembly.load(v=vs.110).aspx
                        if (resource.Body != null) {
                            // Body is dynamic, so this binds at run time to Assembly.Load(byte[]).
                            // Body is null when the setting name is not recognised as storage and
                            // GetResource returns an empty Resource.
                            return Assembly.Load(resource.Body);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures, including a missing blob, are only traced; returning null lets the
                    // runtime treat the assembly as not found.
                    Trace.TraceInformation("ResolveInternalAssembly name = '{0}' failed. Error = {1}", assemblyName, ex.Message);
                }
                return null;
            };
        }
        public override Type BindingElementType { get { return typeof(WorkflowTransportBindingElement); } }

        /// <summary>
        /// The new element starts empty and gets its configured values from ApplyConfiguration.
        /// </summary>
        protected override BindingElement CreateBindingElement()
        {
            var element = new WorkflowTransportBindingElement();
            ApplyConfiguration(element);
            return element;
        }

        public override void ApplyConfiguration(BindingElement bindingElement)
        {
            base.ApplyConfiguration(bindingElement);
            // The cast throws InvalidCastException for any other binding element type.
            var element = (WorkflowTransportBindingElement)bindingElement;
            element.RepositorySettingName     = RepositorySettingName;
            element.TrackingProfileName       = TrackingProfileName;
            element.ContainerNameForAssemblies = ContainerNameForAssemblies;
        }

        public override void CopyFrom(ServiceModelExtensionElement from)
        {
            base.CopyFrom(from);
            var element = (WorkflowTransportElement)from;
            RepositorySettingName       = element.RepositorySettingName;
            TrackingProfileName         = element.TrackingProfileName;
            ContainerNameForAssemblies  = element.ContainerNameForAssemblies;
        }

        /// <summary>
        /// The reverse of ApplyConfiguration: reads the three values back from an existing binding
        /// element.
        /// </summary>
        protected override void InitializeFrom(BindingElement bindingElement)
        {
            base.InitializeFrom(bindingElement);
            var element = (WorkflowTransportBindingElement)bindingElement;
            RepositorySettingName       = element.RepositorySettingName;
            TrackingProfileName         = element.TrackingProfileName;
            ContainerNameForAssemblies  = element.ContainerNameForAssemblies;
        }

        protected override System.Configuration.ConfigurationPropertyCollection Properties
        {
            get
            {
                // Declares the three attributes; only repositorySettingName is required, so
                // configuration without it is rejected when loaded.
                var propertyCollection = base.Properties;

                propertyCollection.Add(new ConfigurationProperty("repositorySettingName",       typeof(string), null, null, null, ConfigurationPropertyOptions.IsRequired));
                propertyCollection.Add(new ConfigurationProperty("trackingProfileName",         typeof(string), null, null, null, ConfigurationPropertyOptions.None));
                propertyCollection.Add(new ConfigurationProperty("containerNameForAssemblies",  typeof(string), null, null, null, ConfigurationPropertyOptions.None));
                
                return propertyCollection;
            }
        }

        [ConfigurationProperty("repositorySettingName")]
        public string RepositorySettingName
        {
            get { return ((string)base["repositorySettingName"]); }
            set { base["repositorySettingName"] = value; }
        }

        [ConfigurationProperty("containerNameForAssemblies")]
        public string ContainerNameForAssemblies
        {
            get { return ((string)base["containerNameForAssemblies"]); }
            set { base["containerNameForAssemblies"] = value; }
        }

        [ConfigurationProperty("trackingProfileName")]
        public string TrackingProfileName
        {
            get { return ((string)base["trackingProfileName"]); }
            set { base["trackingProfileName"] = value; }
        }
    }
}
