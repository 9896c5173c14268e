/*
 * Serves as a WCF user-name validator whose Validate call only writes an informational trace
 * message.
 */
using System.IdentityModel.Selectors;
using System.Diagnostics;

namespace WelvaLix.WorkflowChannel
{
    public class NoneUserNameValidator : UserNamePasswordValidator
    {
        public override void Validate(string userName, string password)
        {
            // Neither argument is read, and nothing is thrown.
            System.Diagnostics.Trace.TraceInformation("Validate UserName and Password");
        }
    }
}
