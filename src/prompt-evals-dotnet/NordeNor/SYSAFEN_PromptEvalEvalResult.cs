/*
 * Outcome of one test evaluation; the evaluator sets Pass exactly when FailedChecks is empty.
 */
namespace NordeNor;

public sealed record SYSAFEN_PromptEvalEvalResult(
    bool Pass,
    IReadOnlyList<string> FailedChecks);
