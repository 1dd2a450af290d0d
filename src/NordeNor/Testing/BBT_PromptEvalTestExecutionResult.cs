/*
 * Immutable summary of one prompt-eval test run: final attempt, preflight outcome, built spec,
 * pipeline result, and its repair counts.
 */
namespace NordeNor
{
    public sealed record BBT_PromptEvalTestExecutionResult(
        string TestName,
        string TestFolder,
        bool PreflightOk,
        int Attempt,
        string? SpecJson,
        SYSAFEN_SpecPipelineResult? Pipeline,
        string? PreflightErrorCode,
        string? PreflightErrorMessage,
        int CanonicalizationCount,
        int AutoRepairCount);
}
