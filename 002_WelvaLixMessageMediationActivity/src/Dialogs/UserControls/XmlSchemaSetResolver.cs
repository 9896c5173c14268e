/*
 * Resolves schema references from an in-memory XmlSchemaSet instead of fetching them.
 */
namespace WelvaLix.MessageMediationActivityLibrary.Design.Dialogs.UserControls
{
    using System;
    using System.Linq;
    using System.Xml.Schema;

    internal class XmlSchemaSetResolver : System.Xml.XmlResolver
    {
        public XmlSchemaSet XmlSchemaSet { get; set; }

        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            // The requested URI is used as a target namespace, and the first matching schema wins;
            // XmlSchemaSet must be assigned first or this throws.
            var schema = XmlSchemaSet.Schemas(absoluteUri.AbsoluteUri).OfType<XmlSchema>().FirstOrDefault();
            if (schema != null)
            {
                var stream = new System.IO.MemoryStream();
                schema.Write(stream);
                // Rewinding lets the caller read the schema from the start.
                stream.Position = 0;

                return stream;
            }

            return null;
        }

        public override System.Net.ICredentials Credentials
        {
            set { }
        }
    }
}
