/*
 * Wraps an XML tree editor with an XPath input box, a read-only box showing the path of the
 * selected tree node, and a grid of prefix-to-namespace pairs. Selecting a node in the tree copies
 * its path into the read-only box and raises RaiseEventOnSelectionChanged. Double-clicking that
 * box copies the path into the input box, and the resulting text change runs FindXmlNode.
 * FindXmlNode builds an XPathMessageContext from the grid rows. If a document is loaded it selects
 * the matching node; otherwise it only constructs an XPathMessageFilter from the expression. It
 * reports "OK" or the error message through RaiseEventOnStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.ServiceModel.Dispatcher;

namespace WelvaLix.MessageMediationActivityLibrary.Design.Dialogs.UserControls
{
    public partial class XpathUserControl : UserControl
    {
        /// <summary>
        /// Handler shape for both events; StatusEventArgs.Status carries either a node path or a
        /// status message.
        /// </summary>
        public delegate void StatusEventHandler(object sender, StatusEventArgs args);
        /// <summary>
        /// Raised from the tree's SelectionChanged handler, with the tree as sender and the
        /// selected node's path as Status.
        /// </summary>
        public event StatusEventHandler RaiseEventOnSelectionChanged;
        /// <summary>
        /// Raised by FindXmlNode after each attempt with a non-empty XPath, with "OK" or an
        /// exception message as Status.
        /// </summary>
        public event StatusEventHandler RaiseEventOnStatus;

        public XpathUserControl()
        {
            InitializeComponent();

            // Places the editor's resizer at half of the panel's client width.
            this.xmlNotepadPanelControl1.XmlNotepadForm.ResizerPosition = this.xmlNotepadPanelControl1.ClientSize.Width / 2;
            this.xmlNotepadPanelControl1.XmlNotepadForm.ExpandAll();
            // The path is written into the read-only box before the event is raised, so the
            // event's Status always equals the box text.
            this.xmlNotepadPanelControl1.XmlNotepadForm.XmlTreeView.SelectionChanged += delegate(object source, EventArgs args)
            {
                this.textBoxXPathGenerator.Text = this.xmlNotepadPanelControl1.XmlNotepadForm.XPathSelectedNode;

                if (this.RaiseEventOnSelectionChanged != null)
                    this.RaiseEventOnSelectionChanged(source, new StatusEventArgs() { Status = this.textBoxXPathGenerator.Text });
            };
        }

        /// <summary>
        /// Cleanup runs before the base call, so the document is cleared and the panel closed while
        /// the handle still exists.
        /// </summary>
        protected override void DestroyHandle()
        {
            this.Cleanup();
            base.DestroyHandle();
        }

        public void Cleanup()
        {
            this.ClearXmlDocument();
            this.xmlNotepadPanelControl1.Close();
        }

        public void ClearXmlDocument()
        {
            this.xmlNotepadPanelControl1.XmlNotepadForm.ClearXmlDocument();
        }

        /// <summary>
        /// Reading trims surrounding whitespace. Writing stores the value as given, and when the
        /// text changes, TextChanged runs FindXmlNode at once.
        /// </summary>
        public string XPath
        {
            get
            {
                return this.textBoxXPathInput.Text.Trim();
            }
            set
            {
                this.textBoxXPathInput.Text = value;
            }
        }

        /// <summary>
        /// The getter returns the editor's current document text, and the setter loads the given
        /// text into the editor.
        /// </summary>
        public string XmlDocument
        {
            get
            {
                return this.xmlNotepadPanelControl1.XmlNotepadForm.GetCurrentXmlDocument;
            }
            set
            {
                this.xmlNotepadPanelControl1.XmlNotepadForm.LoadXmlDocument(value);
            }
        }

        /// <summary>
        /// Rows with an empty prefix or URI are skipped, including the grid's blank new row. A
        /// prefix repeated in two rows makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public Dictionary<string, string> Namespaces
        {
            get
            {
                Dictionary<string, string> namespaces = new Dictionary<string, string>();
                foreach (DataGridViewRow dgvr in this.dataGridViewNamespaces.Rows)
                {
                    string prefix = (string)dgvr.Cells[0].Value;
                    string namespaceUri = (string)dgvr.Cells[1].Value;
                    if (string.IsNullOrEmpty(prefix) || string.IsNullOrEmpty(namespaceUri))
                        continue;
                    namespaces.Add(prefix, namespaceUri);
                }
                return namespaces;
            }
            set
            {
                // Replaces all rows; a null value leaves the grid empty.
                this.dataGridViewNamespaces.Rows.Clear();
                if (value != null)
                {
                    foreach (KeyValuePair<string, string> kvp in value)
                    {
                        this.dataGridViewNamespaces.Rows.Add(new object[] { kvp.Key, kvp.Value });
                    }
                }
            }
        }

        /// <summary>
        /// Uses the whole input text untrimmed, unlike the XPath getter.
        /// </summary>
        public void SelectXmlNode()
        {
            this.SelectXmlNode(this.textBoxXPathInput.Text);
        }

        public void SelectXmlNode(string xpath)
        {
            FindXmlNode(xpath);
        }

        /// <summary>
        /// Reparses the current text with XElement and takes the first element in document order
        /// with the selected node's local name and namespace. It removes that element's attribute
        /// whose local name is tns, applies XmlHelper.ClearNamespace, and reloads the result. When
        /// several elements share that name, the first match is the one changed.
        /// </summary>
        public void ClearNamespaceForSelectedNode()
        {
            XmlNode xmlnode = xmlNotepadPanelControl1.XmlNotepadForm.XmlTreeView.SelectedNode.Node;
            if (xmlnode != null && xmlnode.NodeType == XmlNodeType.Element)
            {
                if (MessageBox.Show(string.Format("Are you sure to clean-up namespace for this element?\r\n{0} [{1}]", xmlnode.Name, xmlnode.NamespaceURI), "Clean up namespace", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                {
                    XElement xml = XElement.Parse(xmlNotepadPanelControl1.XmlNotepadForm.GetCurrentXmlDocument);
                    XElement xmlelement = xml.DescendantsAndSelf(XName.Get(xmlnode.LocalName, xmlnode.NamespaceURI)).FirstOrDefault();
                    XAttribute xattribute = xmlelement.Attributes().FirstOrDefault(a => a.Name.LocalName == "tns");
                    if (xattribute != null) xattribute.Remove();

                    XmlHelper.ClearNamespace(xmlelement);
                    string newdocument = xml.ToString();
                    xmlNotepadPanelControl1.XmlNotepadForm.LoadXmlDocument(newdocument);
                }
            }
            else
            {
                // Reached both when the selected tree item has no XmlNode and when the node is not
                // an element, such as text or an attribute.
                MessageBox.Show("Selected node is not element");
            }
        }

        /// <summary>
        /// Removes every namespace row, so FindXmlNode resolves no prefixes until rows are entered
        /// again.
        /// </summary>
        private void clearAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            dataGridViewNamespaces.Rows.Clear();
        }

        /// <summary>
        /// Copying into the input box fires TextChanged, so the copied path is evaluated at once.
        /// </summary>
        private void textBoxXPathGenerator_DoubleClick(object sender, EventArgs e)
        {
            this.textBoxXPathInput.Text = this.textBoxXPathGenerator.Text;
        }

        /// <summary>
        /// Each keystroke re-evaluates the whole text, so a half-typed expression reports an error
        /// status until it compiles.
        /// </summary>
        private void textBoxXPathInput_TextChanged(object sender, EventArgs e)
        {
            this.SelectXmlNode();
        }

        /// <summary>
        /// The hand cursor over the generator box marks it as double-clickable; leaving restores
        /// the default cursor.
        /// </summary>
        private void textBoxXPathGenerator_MouseLeave(object sender, EventArgs e)
        {
            this.Cursor = System.Windows.Forms.Cursors.Default;
        }

        private void textBoxXPathGenerator_MouseHover(object sender, EventArgs e)
        {
            this.Cursor = System.Windows.Forms.Cursors.Hand;
        }

        private void textBoxXPathGenerator_MouseEnter(object sender, EventArgs e)
        {
            this.Cursor = System.Windows.Forms.Cursors.Hand;
        }

        /// <summary>
        /// With a selection, Enter evaluates only the selected text; for input /a/b with /a
        /// selected, only /a is run.
        /// </summary>
        private void textBoxXPathInput_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Enter)
            { 
                this.FindXmlNode((textBoxXPathInput.SelectionLength > 0) ? textBoxXPathInput.SelectedText : textBoxXPathInput.Text);
            }
        }

        private void textBoxXPathInput_DoubleClick(object sender, EventArgs e)
        {
            this.SelectXmlNode();
        }

        /// <summary>
        /// A null or empty xpath does nothing, and no status event is raised.
        /// </summary>
        private void FindXmlNode(string xpath)
        {
            if (!string.IsNullOrEmpty(xpath))
            {
                string status = string.Empty;
                try
                {
                    XPathMessageContext context = new XPathMessageContext();
                    foreach (DataGridViewRow dgvr in this.dataGridViewNamespaces.Rows)
                    {
                        string prefix = (string)dgvr.Cells[0].Value;
                        string namespaceUri = (string)dgvr.Cells[1].Value;
                        if (string.IsNullOrEmpty(prefix) || string.IsNullOrEmpty(namespaceUri))
                            continue;
                        context.AddNamespace(prefix, namespaceUri);
                    }

                    // Reads the editor's current text, so the check follows whatever document is
                    // loaded at this moment.
                    if (!string.IsNullOrEmpty(this.XmlDocument))
                    {
                        this.xmlNotepadPanelControl1.XmlNotepadForm.XPathSelectNode(xpath, context);
                    }
                    else
                    {
                        // Check compilation only
                        XPathMessageFilter filter = new XPathMessageFilter(xpath, context);
                    }
                    status = "OK";
                }
                catch (Exception ex)
                {
                    // Prefers the inner exception's message when there is one, then clears the
                    // tree's XPath selection by passing nulls.
                    status = (ex.InnerException != null) ? ex.InnerException.Message : ex.Message;
                    this.xmlNotepadPanelControl1.XmlNotepadForm.XPathSelectNode(null, null);
                }
                finally
                {
                    // Placed in finally, so the status event is raised after success and failure
                    // alike.
                    if (this.RaiseEventOnStatus != null)
                    {
                        this.RaiseEventOnStatus(this, new StatusEventArgs() { Status = status });
                    }
                }
            }
        }
    }
}
