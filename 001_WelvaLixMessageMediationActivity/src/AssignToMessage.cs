/*
 * Workflow activity that turns a SOAP envelope held as an XElement into a WCF Message and writes
 * it to the To argument. A null Value raises ArgumentNullException, and an envelope for which
 * XElementHelper.GetMessageVersion returns null raises XmlFormatException; both messages name the
 * activity's DisplayName.
 */
using System;
using System.Activities;
using System.Activities.Presentation.PropertyEditing;
using System.ComponentModel;
using System.Xml.Linq;
using System.ServiceModel.Channels;

namespace WelvaLix.MessageMediationActivityLibrary {

  public sealed class AssignToMessage : CodeActivity {

    [Category("Arguments")]
    [EditorReuse(false)]
    [RequiredArgument]
    [EditorBrowsable]
    public InArgument<XElement> Value { get; set; }

    [RequiredArgument]
    [Category("Arguments")]
    public OutArgument<Message> To { get; set; }

    protected override void Execute(CodeActivityContext context) {
      var envelope = Value.Get(context);
      if (envelope == null)
        throw new ArgumentNullException(string.Format("{0}.Value", DisplayName));

      var version = XElementHelper.GetMessageVersion(envelope);
      if (version == null) 
        throw new XmlFormatException(envelope, string.Format("The {0}.Value is not a soap message", DisplayName) );

      // int.MaxValue is the header size limit passed to CreateMessage, so headers of any size are
      // read into the message.
      var message = Message.CreateMessage(envelope.CreateReader(), int.MaxValue, version);
      To.Set(context, message);
    }
  }

}
