/*
 * Configuration element that lets ClientCredentialsBindingElement be declared in a custom binding
 * in configuration, carrying its user name and password as string attributes. CreateBindingElement
 * builds a new element and copies the values into it through ApplyConfiguration. InitializeFrom
 * copies the other way, from an existing element, and CopyFrom copies between two configuration
 * elements. Both values are stored in the base configuration indexer under the lowercase keys
 * registered in Properties.
 */
using System;
using System.Configuration;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;

namespace WelvaLix.MessageMediationActivityLibrary {
  public class ClientCredentialsBindingExtensionElement : BindingElementExtensionElement {
    public override Type BindingElementType {
      get { return typeof(ClientCredentialsBindingElement); }
    }

    protected override BindingElement CreateBindingElement() {
      var element = new ClientCredentialsBindingElement();
      this.ApplyConfiguration(element);
      return element;
    }

    public override void ApplyConfiguration(BindingElement bindingElement) {
      base.ApplyConfiguration(bindingElement);

      var element = (ClientCredentialsBindingElement)bindingElement;
      element.UserName = this.UserName;
      element.Password = this.Password;
    }

    public override void CopyFrom(ServiceModelExtensionElement from) {
      base.CopyFrom(from);
      var configElement = (ClientCredentialsBindingExtensionElement)from;
      this.UserName = configElement.UserName;
      this.Password = configElement.Password;
    }

    protected override void InitializeFrom(BindingElement bindingElement) {
      base.InitializeFrom(bindingElement);

      var element = (ClientCredentialsBindingElement) bindingElement;
      this.UserName = element.UserName;
      this.Password = element.Password;
    }

    /// <summary>
    /// Registers both attributes as optional strings with no default; the binding element treats
    /// both null or empty as a request for default Windows credentials.
    /// </summary>
    protected override ConfigurationPropertyCollection Properties {
      get {
        ConfigurationPropertyCollection configProperties = base.Properties;
        configProperties.Add(new ConfigurationProperty("username", typeof(string), null, null, null, ConfigurationPropertyOptions.None));
        configProperties.Add(new ConfigurationProperty("password", typeof(string), null, null, null, ConfigurationPropertyOptions.None));
        return configProperties;
      }
    }

    [ConfigurationProperty("UserName")]
    public string UserName {
      // Reads the "username" key registered in Properties; the value is stored as given and is
      // only passed through Cryptor.Decrypt later, by the binding element.
      get { return (string)base["username"]; }
      set { base["username"] = value; }
    }

    [ConfigurationProperty("password")]
    public string Password {
      get { return (string)base["password"]; }
      set { base["password"] = value; }
    }
  }
}
