/*
 * Copies a required XElement input unchanged to an XElement output, rejecting null with an error
 * that names this activity.
 */
using System;
using System.Xml.Linq;
using System.Activities;
using System.Activities.Presentation;
using DataMemberAttribute = System.Runtime.Serialization.DataMemberAttribute;
using Activity = System.Activities.Activity;
using Argument = System.Activities.Argument;
using InvalidOperationException = System.InvalidOperationException;
using System.ComponentModel;
using System.Activities.Presentation.PropertyEditing;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

namespace WelvaLix.MessageMediationActivityLibrary
{
    public sealed class AssignToXml : CodeActivity
    {
        [Category("Arguments"), RequiredArgument, EditorReuse(false), EditorBrowsable]
        public InArgument<XElement> Value { get; set; }
        
        [Category("Arguments"), RequiredArgument] 
        public OutArgument<XElement> To { get; set; }

        protected override void Execute(CodeActivityContext context)
        {
            XElement value = Value.Get(context);
            if(value == null)
            {
                // The single string passed here becomes the parameter name, for example
                // "Assign.Value" when DisplayName is "Assign".
                throw new ArgumentNullException(String.Format("{0}.Value", DisplayName));
            }
            // The same instance is passed on, not a copy, so later edits through To also change
            // the source element.
            To.Set(context, value);
        }
    }
}
