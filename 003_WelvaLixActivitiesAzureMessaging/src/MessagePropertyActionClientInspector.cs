/*
 * Runs a configured SQL rule action against the brokered-message property bag of each outgoing WCF
 * request. If the request already carries a BrokeredMessageProperty, that one is modified;
 * otherwise a new one is created, the action is applied to it and it is attached to the request.
 */
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using Microsoft.ServiceBus.Messaging;
using System.Diagnostics;
using WelvaLix.MessageMediationActivityLibrary;

namespace WelvaLix.Activities.Azure.Messaging
{
    public class MessagePropertyActionClientInspector : IClientMessageInspector
    {
        private string expression;
        public string Expression
        {
            get { return expression; }
            set { expression = value; }
        }
        void IClientMessageInspector.AfterReceiveReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        {
        }

        object IClientMessageInspector.BeforeSendRequest(ref System.ServiceModel.Channels.Message request, System.ServiceModel.IClientChannel channel)
        {
            // The action is rebuilt and preprocessed on every send from the current Expression
            // value.
            if(request.Properties.ContainsKey(BrokeredMessageProperty.Name)) {
                BrokeredMessageProperty bmp = request.Properties[BrokeredMessageProperty.Name] as BrokeredMessageProperty;
                SqlRuleAction action = new SqlRuleAction(Expression);
                action.Preprocess().Execute(bmp.Message);
                Trace.TraceInformation("MessagePropertyActionsClientInspector [expression='{0}'] propertybag has been updated:\r\n{1}", 
                    Expression, bmp.ToXml().ToString());
            }
            else
            {
                BrokeredMessageProperty bmp = new BrokeredMessageProperty();
                SqlRuleAction action = new SqlRuleAction(Expression);
                action.Preprocess().Execute(bmp.Message);
                request.Properties.Add(BrokeredMessageProperty.Name, bmp);
                Trace.TraceInformation("MessagePropertyActionsClientInspector [expression='{0}'] propertybag has been created:\r\n{1}", 
                    Expression, bmp.ToXml().ToString());
            }
            // Returning null means AfterReceiveReply gets no correlation state, and that method
            // does not use any.
            return null;
        }
    }
}
