using System;
using System.Xml.Linq;

namespace WelvaLix.MessageMediationActivityLibrary
{
	/// <summary>The XML given does not have the form that the caller needs.</summary>
	public class XmlFormatException : Exception
	{
		public XmlFormatException() : base("The XML does not have the expected format") { }

		public XmlFormatException(XElement xml, string message) : base(message) { Xml = xml; }

		/// <summary>The XML that failed the check</summary>
		public XElement Xml { get; private set; }
	}
}
