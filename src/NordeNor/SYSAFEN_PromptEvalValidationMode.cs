/*
 * Chooses whether a website test with no exported spec fails.
 */
namespace NordeNor;

public enum SYSAFEN_PromptEvalValidationMode
{
    ValidateOnly,

    PersistRoundtrip
}
