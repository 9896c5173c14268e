using System;
using System.Activities;
using System.ComponentModel;
using System.Linq;
using System.Messaging;
using System.Transactions;

namespace WelvaLix.MessageMediationActivityLibrary
{
    /// <summary>
    /// The activity creates a message queue if it does not exist, otherwise verifies its transactional mode.
    /// </summary>
    public class CreateQueue : CodeActivity
    {
        /// <summary>
        /// Machine on which queue is located
        /// </summary>
        [DefaultValue(null)]
        public InArgument<string> MachineName { get; set; }

        [RequiredArgument]
        [DefaultValue(null)]
        public InArgument<string> QueueName { get; set; }

        [DefaultValue(null)]
        public InArgument<string> Label { get; set; }

        [DefaultValue(null)]
        public InArgument<string> SetFullPermissionsFor { get; set; }

        public bool IsTransactional { get; set; }

        protected override void Execute(CodeActivityContext context)
        {
            var machineName = MachineName.Get(context);
            var qname = QueueName.Get(context);
            var bTransactional = Transaction.Current != null || IsTransactional;

            var local = string.IsNullOrEmpty(machineName) || machineName == "localhost" || machineName == "local";
            var qFormat = string.Format("{0}\\{1}", (local ? "." : machineName), qname);

            // check if queue exist
            if (!MessageQueue.Exists(qFormat))
            {
                using (var q = MessageQueue.Create(qFormat, bTransactional))
                {
                    q.Label = string.IsNullOrEmpty(Label.Get(context)) ? string.Empty : Label.Get(context);
                    // Without SetFullPermissionsFor the queue keeps the permissions it is created with.
                    var permissions = string.IsNullOrEmpty(SetFullPermissionsFor.Get(context)) ? new string[0] : SetFullPermissionsFor.Get(context).Split(new char[] { ';', ',' });
                    foreach (var group in permissions)
                    {
                        if (string.IsNullOrEmpty(group))
                            continue;
                        q.SetPermissions(group.Trim(), MessageQueueAccessRights.FullControl);
                    }
                }
            }
            else
            {
                var mq = MessageQueue.GetPrivateQueuesByMachine(local ? Environment.MachineName : machineName);
                // A queue that is not among the private ones (a public queue) is opened by its path.
                var cmq = mq.FirstOrDefault(q => q.QueueName.ToLower() == qname.ToLower()) ?? new MessageQueue(qFormat);

                if (bTransactional && !cmq.Transactional)
                    throw new Exception(string.Format("The queue '{0}' on the machine '{1}' must be transactional", qname, machineName));
                if (!bTransactional && cmq.Transactional)
                    throw new Exception(string.Format("The queue '{0}' on the machine '{1}' must be not transactional", qname, machineName));
            }
        }
    }
}
