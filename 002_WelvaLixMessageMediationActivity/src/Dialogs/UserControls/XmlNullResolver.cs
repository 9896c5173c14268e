namespace WelvaLix.MessageMediationActivityLibrary.Design.Dialogs.UserControls
{
    using System;

    /// <summary>
    /// Resolves every reference to nothing, so DTDs and external entities are never fetched.
    /// </summary>
    internal class XmlNullResolver : System.Xml.XmlResolver
    {
        /// <summary>
        /// Returns a singleton with no credentials.
        /// </summary>
        public static readonly XmlNullResolver Singleton = new XmlNullResolver();

        /// <summary>
        /// The private constructor makes Singleton the only instance.
        /// </summary>
        private XmlNullResolver()
        {
        }

        /// <summary>
        /// Gets an entity.
        /// </summary>
        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            // A null entity makes the reader skip or fail the reference rather than load it.
            return null;
        }

        /// <summary>
        /// Ignores any credentials.
        /// </summary>
        public override System.Net.ICredentials Credentials
        {
            set { }
        }
    }
}
