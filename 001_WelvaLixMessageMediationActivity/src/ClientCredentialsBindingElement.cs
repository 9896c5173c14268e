/*
 * Custom WCF binding element that fills the ClientCredentials found in the binding parameters from
 * its UserName and Password when a channel factory is built, then hands off to the rest of the
 * binding stack. One of three cases is chosen from the configured values. If both are empty, the
 * process's default Windows credentials are used. If UserName contains a backslash, Windows
 * credentials are set with an optional domain, and anything else sets message-level user-name
 * credentials. Property lookups pass straight through to the inner binding context.
 */
using System;
using System.Net;
using System.Net.Security;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;

namespace WelvaLix.MessageMediationActivityLibrary {
  public class ClientCredentialsBindingElement : BindingElement {
    public string UserName { get; set; }
    public string Password { get; set; }

    public ClientCredentialsBindingElement() { }

    /// <summary>
    /// Copy constructor used by Clone, which WCF calls when it builds bindings, so both strings
    /// must be carried over here.
    /// </summary>
    public ClientCredentialsBindingElement(ClientCredentialsBindingElement elementToBeCloned) {
      this.UserName = elementToBeCloned.UserName;
      this.Password = elementToBeCloned.Password;
    }

    public override BindingElement Clone() {
      return new ClientCredentialsBindingElement(this);
    }

    public override T GetProperty<T>(BindingContext context) {
      if (context == null)
        throw new ArgumentNullException("context");

      return context.GetInnerProperty<T>();
    }

    public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context) {
      var credentials = context.BindingParameters.Find<ClientCredentials>();


      if (string.IsNullOrEmpty(this.UserName) && string.IsNullOrEmpty(this.Password)) {
        credentials.Windows.ClientCredential = (NetworkCredential)CredentialCache.DefaultCredentials;
      }
      else if (this.UserName.IndexOf("\\") >= 0) {
        credentials.Windows.ClientCredential.Password = Cryptor.Decrypt(this.Password, true);
        var splitted = UserName.Split(new char[] { '\\' }, 2, StringSplitOptions.RemoveEmptyEntries);
        if (splitted.Length == 1) {
          credentials.Windows.ClientCredential.UserName = splitted[0].Trim();
        }
        else if (splitted.Length == 2) {
          credentials.Windows.ClientCredential.Domain = splitted[0];
          credentials.Windows.ClientCredential.UserName = splitted[1].Trim();
        }
      }
      else {
        credentials.UserName.UserName = this.UserName;
        credentials.UserName.Password = Cryptor.Decrypt(this.Password, true);
      }
      // This assigns the static ServicePointManager callback, so it applies to every HTTPS
      // connection in the process, not only this binding; a server certificate is accepted only
      // when there are no SSL policy errors.
      System.Net.ServicePointManager.ServerCertificateValidationCallback = (source, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
      return base.BuildChannelFactory<TChannel>(context);
    }
  }

}
