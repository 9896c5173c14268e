/*
 * Workflow activity that applies an XSLT stylesheet, given as the Mediator XElement, to the Input
 * XElement and stores the result in Output. Execute first fills an XsltArgumentList from
 * Parameters and then compiles the stylesheet. It then serializes Input to a UTF-8 memory stream,
 * runs the transform into a second stream and loads that stream as an XElement. Loading failures
 * and transformation failures are each wrapped in an exception naming the activity's DisplayName.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Markup;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;

namespace WelvaLix.MessageMediationActivityLibrary {

  [ContentProperty("Parameters")]
  public sealed class Transform : CodeActivity {
    private IDictionary<string, Argument> parameters;
    private IDictionary<string, InArgument> functions;


    [RequiredArgument]
    [Category("Output")]
    public OutArgument<XElement> Output { get; set; }

    [RequiredArgument]
    [Category("Input")]
    public InArgument<XElement> Input { get; set; }

    [Category("Input")]
    [DefaultValue(false)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public bool EnableScript { get; set; }

    [Category("Input")]
    [DefaultValue(false)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public bool EnableDebug { get; set; }


    [RequiredArgument]
    [Category("Input")]
    [EditorBrowsable(EditorBrowsableState.Always)]
    [System.Activities.Presentation.PropertyEditing.EditorReuse(false)]
    public InArgument<XElement> Mediator { get; set; }

    [Category("Input")]
    [Editor(typeof(Editors.DynamicArgumentDictionaryEditor), typeof(System.Activities.Presentation.PropertyEditing.PropertyValueEditor))]
    [Browsable(true)]
    public IDictionary<string, Argument> Parameters {
      get {
        if (this.parameters == null)
          this.parameters = new Dictionary<String, Argument>();

        return this.parameters;
      }
    }

    [Category("Input")]
    [Editor(typeof(Editors.DynamicArgumentDictionaryEditor), typeof(System.Activities.Presentation.PropertyEditing.PropertyValueEditor))]
    [Browsable(true)]
    public IDictionary<string, InArgument> Functions {
      get {
        if (this.functions == null)
          this.functions = new Dictionary<String, InArgument>();

        return this.functions;
      }
    }



    protected override void Execute(CodeActivityContext context) {
      var transform = new XslCompiledTransform(EnableDebug);
      var arguments = new XsltArgumentList();

      if (this.Parameters != null && this.Parameters.Count > 0) {
        foreach (var item in this.Parameters) {
          // Entries with an empty key, no argument, or an argument with no bound expression are
          // skipped rather than passed to the stylesheet as null.
          if (!string.IsNullOrEmpty(item.Key) && item.Value != null && item.Value.Expression != null) {
            // The key may carry a namespace in Clark notation: "{urn:x}rate" becomes local name
            // rate in namespace urn:x, while a plain "rate" has an empty namespace.
            var name = XName.Get(item.Key);
            arguments.AddParam(name.LocalName, name.NamespaceName, item.Value.Get(context));
          }
        }
      }

      try {
        // The stylesheet is written out as text and read back with maximum reader quotas, which
        // lifts the reader's size and depth limits for large stylesheets.
        using (var stylesheet = new MemoryStream(Encoding.UTF8.GetBytes(Mediator.Get(context).ToString()))) {
          XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(stylesheet, XmlDictionaryReaderQuotas.Max);
          // EnableScript controls whether msxsl:script blocks compile, and XmlUrlResolver lets
          // xsl:import and xsl:include resolve their URIs.
          transform.Load(reader, new XsltSettings() { EnableScript = this.EnableScript }, new XmlUrlResolver());
        }
      }
      catch (Exception ex) {
        throw new System.Exception(string.Format("XslCompiledTransform loading in the activity '{0}' failed", DisplayName), ex);
      }

      try {
        using (MemoryStream source = new MemoryStream()) {
          // false leaves source open, so it can be rewound after this writer is disposed and
          // flushed.
          using (XmlDictionaryWriter writer = XmlDictionaryWriter.CreateTextWriter(source, Encoding.UTF8, false)) {
            writer.WriteStartDocument();
            Input.Get(context).WriteTo(writer);
            writer.WriteEndDocument();
          }
          source.Position = 0;
          using (MemoryStream result = new MemoryStream()) {
            using (XmlDictionaryWriter writer = XmlDictionaryWriter.CreateTextWriter(result, Encoding.UTF8, true)) {
              using (XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(source, XmlDictionaryReaderQuotas.Max)) {
                // Output is loaded with XElement.Load, so the transform must produce a single root
                // element; text-only or multi-root output fails and is reported through the
                // wrapping exception below.
                transform.Transform(reader, arguments, writer);
                result.Position = 0;
                Output.Set(context, XElement.Load(result));
              }
            }
          }
        }
      }
      catch (Exception ex) {
        // ex is kept as the inner exception, so the underlying XSLT or XML error stays available.
        throw new System.Exception(string.Format("Xslt transformation in the activity '{0}' failed.", DisplayName), ex);
      }

    }

  }

}
