/*
 * Workflow scope that runs its child activities one after another and declares variables that are
 * visible to them. Execute schedules the first child, and each completion callback schedules the
 * next one until the list is exhausted. An implementation variable holds a hint of which child ran
 * last. When a variable whose name starts with an underscore is added without a default, a Visual
 * Basic expression that reads its value through EVar.GetValue is attached as its default.
 */
using System;
using System.Activities;
using System.Activities.Validation;
using System.Collections.ObjectModel;
using System.Windows.Markup;
using System.ComponentModel;
using WelvaLix.Activities.Azure.Messaging;

namespace WelvaLix.MessageMediationActivityLibrary {
  /// <summary>
  /// Replace variables('Param')/@Value with _Param
  /// </summary>
  [ContentProperty("Activities")]

  public sealed class EnterpriseVariableScope : NativeActivity {

    /// <summary>
    /// Index of the child scheduled last; it starts at 0, which matches the first child scheduled
    /// by Execute.
    /// </summary>
    private Variable<int> lastIndexHint = new Variable<int>();

    public EnterpriseVariableScope() {
      // The callback is created once and reused for every child, so each completion goes through
      // InternalExecute.
      this.onChildComplete = InternalExecute;
    }

    [DefaultValue(false)]
    public bool VariableFullName { get; set; }

    protected override void CacheMetadata(NativeActivityMetadata metadata) {
      metadata.SetChildrenCollection(this.Activities);
      metadata.SetVariablesCollection(this.Variables);
      metadata.AddImplementationVariable(this.lastIndexHint);
    }

    protected override void Execute(NativeActivityContext context) {
      if (this.activities != null && this.Activities.Count > 0) {
        context.ScheduleActivity(this.Activities[0], this.onChildComplete);
      }
    }

    void InternalExecute(NativeActivityContext context, ActivityInstance completedInstance) {
      int lastIndex;
      int nextIndex;
      Activity nextActivity;

      lastIndex = this.lastIndexHint.Get(context);
      // The hint is used only if it still points at the completed child; otherwise the index is
      // found by searching the collection.
      if (lastIndex >= this.Activities.Count || this.Activities[lastIndex] != completedInstance.Activity) {
        lastIndex = this.Activities.IndexOf(completedInstance.Activity);
      }
      nextIndex = lastIndex + 1;
      // When the last child has completed, nothing more is scheduled and the scope completes.
      if (nextIndex != this.Activities.Count) {
        nextActivity = this.Activities[nextIndex];
        context.ScheduleActivity(nextActivity, this.onChildComplete);
        this.lastIndexHint.Set(context, nextIndex);
      }
    }


    [DependsOn("Variables")]
    [Browsable(false)]
    public Collection<Activity> Activities {
      get {
        if (this.activities == null) {
          this.activities = new ValidatingCollection<Activity>() {
            OnAddValidationCallback = item => {
              if (item == null)
                throw new Exception("item");
            }
          };
        }
        return this.activities;
      }
    }

    public Collection<Variable> Variables {
      get {
        if (this.variables == null) {
          this.variables = new ValidatingCollection<Variable> {
            OnAddValidationCallback = item => {
              if (item == null)
                throw new Exception("item");

              // The name, DisplayName and VariableFullName in effect when the variable is added
              // are the ones used; changing them later does not rewrite defaults already created.
              if (item.Name != null && item.Name.StartsWith("_") && item.Default == null) {
                var expression = string.Format( "EVar.GetValue(Of {0})(\"{1}{2}\")", item.Type, VariableFullName? this.DisplayName + "." : "" , item.Name.Substring(1));
                // Turns CLR generic names into Visual Basic syntax. A List<string> variable named
                // _Items gives EVar.GetValue(Of System.Collections.Generic.List(Of
                // System.String))("Items"), with DisplayName and a dot before Items when
                // VariableFullName is set. Only generics of one to three type parameters are
                // converted.
                expression = expression.Replace("`1[", "(Of ").Replace("`2[", "(Of ").Replace("`3[", "(Of ").Replace(']',')');

                // Type names without a dot are prefixed with "System." before
                // LibHelper.GetFullType resolves them; the resolved type becomes the result type
                // of the VisualBasicValue.
                var typeName = item.Type.FullName.IndexOf(".") > 0 ? item.Type.FullName : "System." + item.Type.FullName;
                var type = LibHelper.GetFullType(typeName);
                var expressionType = typeof(Microsoft.VisualBasic.Activities.VisualBasicValue<>).MakeGenericType( new Type[] { type });


                item.Default = (ActivityWithResult)Activator.CreateInstance( expressionType , new object[]{ expression });
              }
            }
          };
        }
        return this.variables;
      }
    }


    private Collection<Activity> activities;
    private CompletionCallback onChildComplete;
    private Collection<Variable> variables;
  }

}
