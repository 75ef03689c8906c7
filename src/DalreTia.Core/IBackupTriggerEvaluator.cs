namespace DalreTia.Core;

/// <summary>
/// Decides whether a backup attempt should Run, Wait, DoNotRun, or Prompt, given a
/// <see cref="TriggerContext"/>.
/// </summary>
public interface IBackupTriggerEvaluator
{
    /// <param name="context">Everything the evaluator needs; see <see cref="TriggerContext"/>.</param>
    TriggerEvaluation Evaluate(TriggerContext context);
}
