/*
 * Workflow activity that runs its Body action only when the Condition argument is true, with a
 * designer template factory that creates it pre-filled. Condition is declared as a required
 * runtime argument, and a missing Body handler is reported at validation.
 */
using System.Activities;
using System.ComponentModel;

using System.Windows.Markup;
using System.Activities.Presentation;
using System.Activities.Presentation.Model;
using System.Activities.Statements;
using System.Activities.Validation;
using System.Activities.Hosting;
using System.Security.Principal;
using System.Collections.ObjectModel;
using Ex = System.Linq.Expressions;

namespace WelvaLix.MessageMediationActivityLibrary {
  [ContentProperty("Body")]
  public sealed class IfThen : NativeActivity {

    public IfThen() {
      this.Body = new ActivityAction();
    }
    protected override void CacheMetadata(NativeActivityMetadata metadata) {
      metadata.AddDelegate(Body);


      var conditionArgument = new RuntimeArgument("Condition", typeof(bool), ArgumentDirection.In, true);
      metadata.Bind(this.Condition, conditionArgument);

      
      var collection = new Collection<RuntimeArgument> { conditionArgument };
      metadata.SetArgumentsCollection(collection);

      if (Body == null || Body.Handler == null) {
        // The true argument marks this as a warning, so a workflow with an empty body still
        // validates and simply does nothing when run.
        metadata.AddValidationError(new ValidationError("No Child Activities Defined", true, "Body"));
      }

    }

    protected override void Execute(NativeActivityContext context) {
      var condition = context.GetValue(Condition);
      if (condition == false) return;
      if (Body == null) return;

      context.ScheduleAction(Body);
    }

    [Browsable(false)]
    public ActivityAction Body { get; set; }

    public InArgument<bool> Condition { get; set; }

  }


  public sealed class IfThenFactory : IActivityTemplateFactory {
    public Activity Create(System.Windows.DependencyObject target) {
      // Body is set through a nested initializer, which assigns Handler on the ActivityAction made
      // by the constructor; the template starts with Condition true and an empty Sequence.
      return new IfThen { Condition = true, Body = { Handler = new Sequence()} };
    }
  }


}
