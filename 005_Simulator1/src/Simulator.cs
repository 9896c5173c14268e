/*
 * Builds WCF WsdlImporter objects from WSDL that comes from an XmlReader, a local file or a
 * metadata-exchange endpoint, and renders a WCF Message as indented XML while handing the caller a
 * usable copy back. Main creates Form1, tries to open a ServiceHost for Subscriber with the form
 * added as a host extension, and records the outcome in ExistSimulatorHost. It then runs the
 * form's message loop. When the loop ends, the host is aborted if faulted or closed if opened.
 */
using System;
using System.Windows.Forms;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.IO;
using System.Xml;
using System.ServiceModel;
using System.Collections.Generic;
using ServiceDescription = System.Web.Services.Description.ServiceDescription;

namespace Simulator1
{
    public class WsdlHelper
    {
        public static WsdlImporter GetWsdlMetadata(XmlReader reader)
        {
            // The whole WSDL document is parsed here, and its target namespace becomes the
            // identifier of the single metadata section.
            ServiceDescription description = ServiceDescription.Read(reader);
            MetadataSection section = new MetadataSection()
            {
                Dialect = MetadataSection.ServiceDescriptionDialect,
                Identifier = description.TargetNamespace,
                Metadata = description
            };
            MetadataSet metadata = new MetadataSet(new List<MetadataSection> { section });
            if (metadata == null)
                throw new Exception("Cannot read metadaset");
            // The importer gets just this one section, so documents the WSDL refers to are not
            // fetched.
            WsdlImporter importer = new WsdlImporter(metadata);
            return importer;
        }

        public static WsdlImporter GetWsdlMetadata(string url)
        {
            MetadataSet metadata = null;
            MetadataExchangeClientMode mode = MetadataExchangeClientMode.MetadataExchange;
            // This is a cap of about 3 MB on a received metadata message, applied below to
            // whichever exchange binding is chosen.
            int maxReceivedMessageSize = 3000000;

            // Uri accepts only absolute addresses, so a bare relative path such as "a.wsdl" throws
            // here.
            Uri address = new Uri(url);
            // A file URI is read straight from disk, through its local path.
            if (address.Scheme == Uri.UriSchemeFile)
            {
                if (File.Exists(address.LocalPath))
                {
                    ServiceDescription description = ServiceDescription.Read(address.LocalPath);
                    MetadataSection section = new MetadataSection()
                                                  {
                                                      Dialect = MetadataSection.ServiceDescriptionDialect,
                                                      Identifier = description.TargetNamespace,
                                                      Metadata = description
                                                  };
                    metadata = new MetadataSet(new List<MetadataSection> { section });
                }
                else
                    throw new Exception("File doesn't exist");
            }
            else
            {
                System.ServiceModel.Channels.Binding exchangeBinding = null;
                if (string.Compare(address.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) == 0)
                    exchangeBinding = MetadataExchangeBindings.CreateMexHttpBinding();
                else if (string.Compare(address.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) == 0)
                    exchangeBinding = MetadataExchangeBindings.CreateMexHttpsBinding();
                else if (string.Compare(address.Scheme, Uri.UriSchemeNetTcp, StringComparison.OrdinalIgnoreCase) == 0)
                    exchangeBinding = MetadataExchangeBindings.CreateMexTcpBinding();
                else if (string.Compare(address.Scheme, Uri.UriSchemeNetPipe, StringComparison.OrdinalIgnoreCase) == 0)
                    exchangeBinding = MetadataExchangeBindings.CreateMexNamedPipeBinding();
                else
                    throw new Exception(string.Format("Not supported schema '{0}' for metadata exchange", address.Scheme));

                // The HTTP and HTTPS mex bindings are WSHttpBinding, and for them the mode becomes
                // HttpGet, so the address is fetched with a plain GET. TCP and named-pipe bindings
                // are CustomBinding; they keep MetadataExchange mode and carry the size cap on
                // their transport element.
                if (exchangeBinding is WSHttpBinding)
                {
                    (exchangeBinding as WSHttpBinding).MaxReceivedMessageSize = maxReceivedMessageSize;
                    mode = MetadataExchangeClientMode.HttpGet;
                }
                else if (exchangeBinding is CustomBinding)
                    (exchangeBinding as CustomBinding).Elements.Find<TransportBindingElement>().MaxReceivedMessageSize = maxReceivedMessageSize;

                if (exchangeBinding != null)
                {
                    MetadataExchangeClient client = new MetadataExchangeClient(exchangeBinding);
                    // Imports and includes are followed, so the returned set may hold several
                    // sections.
                    client.ResolveMetadataReferences = true;
                    metadata = client.GetMetadata(address, mode);
                }
                else
                    throw new Exception("Not supported binding for metadata exchange");
            }
            if (metadata != null)
            {
                WsdlImporter importer = new WsdlImporter(metadata);
                return importer;
            }
            else
                throw new Exception("Cannot read metadaset");
        }
    }

    public class MessageHelper
    {
        /// <summary>
        /// Returns the message as indented XML, or an empty string for a null message. Reading
        /// consumes the message, so the caller gets a fresh copy of it back.
        /// </summary>
        public static string ShowMessage(ref System.ServiceModel.Channels.Message message)
        {
            // For a null message the result stays empty and the reference is left null.
            string text = string.Empty;
            if (message != null)
            {
                //создаем буфер
                using (MessageBuffer buffer = message.CreateBufferedCopy(Int32.MaxValue))
                {
                    // The dictionary writer wraps an indenting XmlTextWriter, which writes into
                    // the StringWriter read below.
                    using (StringWriter stringWriter = new StringWriter())
                    using (XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter) { Formatting = Formatting.Indented })
                    using (XmlDictionaryWriter textWriter = XmlDictionaryWriter.CreateDictionaryWriter(xmlWriter))
                    {
                        textWriter.WriteStartDocument();
                        // Only a copy from the buffer is written, so the buffer can still produce
                        // the replacement message afterwards.
                        buffer.CreateMessage().WriteMessage(textWriter);
                        textWriter.WriteEndDocument();
                        // The flush pushes pending output into the StringWriter before its text is
                        // taken.
                        textWriter.Flush();
                        //Необходимо перегенерить сообщение, потому что мы вызвали CreateBufferedCopy и отключили поток
                        message = buffer.CreateMessage();

                        text = stringWriter.ToString();
                    }
                }
            }
            return text;
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            ServiceHost host = null;
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Form1 form = new Form1();
                try
                {
                    // A failure while creating or opening the host is caught below and shown on
                    // the form, and the program keeps running in send-only mode.
                    host = new ServiceHost(typeof(Subscriber));
                    // Adding the form as a host extension requires it to implement
                    // IExtension<ServiceHostBase>. Code with access to the host can then reach the
                    // form through its Extensions.
                    host.Extensions.Add(form);
                    host.Open();
                    form.ExistSimulatorHost = true;
                }
                catch (Exception er)
                {
                    form.ShowText(er.Message);
                    form.ExistSimulatorHost = false;
                }
                form.Text = form.ExistSimulatorHost ? "Simulator Request/Response, Pub/Sub" : "Simulator for sending Request/Response and Pub messages";
                // This blocks until the form closes, so the host stays open for the form's whole
                // lifetime.
                Application.Run(form);
            }
            finally
            {
                // A faulted host cannot be closed gracefully, so it is aborted. Close is called
                // only from Opened, and any other state, such as a host whose Open failed early,
                // is left alone.
                if (host != null && host.State == CommunicationState.Faulted) 
                    host.Abort();
                else if (host != null && host.State == CommunicationState.Opened) 
                    host.Close();
            }
        }
    }
}
