/*
 * Ensures a message queue exists at the path built from the machine and queue names, as a workflow
 * code activity. When the queue is missing, it is created in the required transactional mode. It
 * is then labeled, and each listed group is granted full control. When the queue already exists,
 * nothing is created or changed. Its transactional mode is only compared with the required one,
 * and a mismatch throws.
 */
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
            var queueName = QueueName.Get(context);
            // An ambient transaction forces a transactional queue even when IsTransactional is
            // false.
            var transactional = Transaction.Current != null || IsTransactional;

            // An empty name, "localhost" or "local" map to ".". So queue q1 with no machine gives
            // the path ".\q1", while machine srv1 gives "srv1\q1".
            var local = string.IsNullOrEmpty(machineName) || machineName == "localhost" || machineName == "local";
            var path = string.Format("{0}\\{1}", (local ? "." : machineName), queueName);

            // check if queue exist
            if (!MessageQueue.Exists(path))
            {
                using (var queue = MessageQueue.Create(path, transactional))
                {
                    queue.Label = string.IsNullOrEmpty(Label.Get(context)) ? string.Empty : Label.Get(context);
                    // Without SetFullPermissionsFor the queue keeps the permissions it is created with.
                    var permissions = string.IsNullOrEmpty(SetFullPermissionsFor.Get(context)) ? new string[0] : SetFullPermissionsFor.Get(context).Split(new char[] { ';', ',' });
                    // SetFullPermissionsFor may mix ';' and ','. For "a; b,,c" the entries are
                    // "a", " b", "" and "c". The empty one is skipped and the others are trimmed
                    // before being granted.
                    foreach (var group in permissions)
                    {
                        if (string.IsNullOrEmpty(group))
                            continue;
                        queue.SetPermissions(group.Trim(), MessageQueueAccessRights.FullControl);
                    }
                }
            }
            else
            {
                // Private queues are listed by the real machine name, because "." only has meaning
                // inside the path. The name match ignores case.
                var privateQueues = MessageQueue.GetPrivateQueuesByMachine(local ? Environment.MachineName : machineName);
                // A queue that is not among the private ones (a public queue) is opened by its path.
                var queue = privateQueues.FirstOrDefault(q => q.QueueName.ToLower() == queueName.ToLower()) ?? new MessageQueue(path);

                // Both checks compare the required mode with the queue's actual mode, so a
                // mismatch either way throws.
                if (transactional && !queue.Transactional)
                    throw new Exception(string.Format("The queue '{0}' on the machine '{1}' must be transactional", queueName, machineName));
                if (!transactional && queue.Transactional)
                    throw new Exception(string.Format("The queue '{0}' on the machine '{1}' must be not transactional", queueName, machineName));
            }
        }
    }
}
