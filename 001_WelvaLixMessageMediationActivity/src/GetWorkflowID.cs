/*
 * Activity whose result is the identifier of the workflow instance it runs in.
 */
using System;
using System.Activities;

namespace WelvaLix.MessageMediationActivityLibrary {

  public sealed class GetWorkflowID : CodeActivity<Guid> {

    protected override Guid Execute(CodeActivityContext context) {
      return context.WorkflowInstanceId;
    }
  }


}
