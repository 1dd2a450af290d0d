/*
 * Turns the command-line array into a settings object for the eval runner and supplies the
 * matching usage text. Parse walks the arguments once, left to right. Options that take a value
 * call RequireNextValue, which advances the shared loop index so the value is consumed and not
 * read as a flag; --validation-mode is then mapped to an enum by ParseValidationMode. Unknown
 * flags do not stop parsing: they print a message and set ShowHelp, and the caller decides what to
 * do.
 */
namespace NordeNor;

public sealed class NordeNorArgs
{
    /// <summary>
    /// The defaults are relative paths, so they resolve against the current working directory when
    /// later code opens them or calls Path.GetFullPath.
    /// </summary>
    public string SuiteDirectory { get; private set; } = "prompt-evals/tests";
    public string OutputDirectory { get; private set; } = "prompt-evals/runs";
    public string PipelineMode { get; private set; } = "intent";
    /// <summary>
    /// Stays null unless --test is given; the three website fields below likewise stay null when
    /// their flags are absent.
    /// </summary>
    public string? SingleTestName { get; private set; }
    public string? WebsiteAiChatUrl { get; private set; }
    public string? WebsiteSchema { get; private set; }
    public string? WebsiteTestBypassKey { get; private set; }
    public SYSAFEN_PromptEvalValidationMode ValidationMode { get; private set; } = SYSAFEN_PromptEvalValidationMode.ValidateOnly;
    public bool ListTests { get; private set; }
    public bool ShowHelp { get; private set; }

    /// <summary>
    /// Each argument is trimmed and blank ones are skipped. Flag matching is case-sensitive, so
    /// "--LIST" falls to the default branch. Repeating an option keeps the last value: "--out a
    /// --out b" leaves OutputDirectory as "b".
    /// </summary>
    public static NordeNorArgs Parse(string[] args)
    {
        var parsed = new NordeNorArgs();

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i].Trim();
            if (arg.Length == 0)
            {
                continue;
            }

            switch (arg)
            {
                case "--help":
                case "-h":
                    parsed.ShowHelp = true;
                    break;
                case "--list":
                    parsed.ListTests = true;
                    break;
                case "--suite":
                    parsed.SuiteDirectory = RequireNextValue(args, ref i, "--suite");
                    break;
                case "--out":
                    parsed.OutputDirectory = RequireNextValue(args, ref i, "--out");
                    break;
                case "--test":
                    parsed.SingleTestName = RequireNextValue(args, ref i, "--test");
                    break;
                case "--pipeline":
                    parsed.PipelineMode = RequireNextValue(args, ref i, "--pipeline");
                    break;
                case "--website-url":
                    parsed.WebsiteAiChatUrl = RequireNextValue(args, ref i, "--website-url");
                    break;
                case "--website-schema":
                    parsed.WebsiteSchema = RequireNextValue(args, ref i, "--website-schema");
                    break;
                case "--website-bypass-key":
                    parsed.WebsiteTestBypassKey = RequireNextValue(args, ref i, "--website-bypass-key");
                    break;
                case "--validation-mode":
                    parsed.ValidationMode = ParseValidationMode(RequireNextValue(args, ref i, "--validation-mode"));
                    break;
                // Unknown arguments are reported on stderr and switch on help, but the loop keeps
                // going, so valid options that come later are still applied.
                default:
                    Console.Error.WriteLine("Unknown argument: " + arg);
                    parsed.ShowHelp = true;
                    break;
            }
        }

        return parsed;
    }

    public static string GetHelpText()
    {
        return @"SYSAFEN Prompt Eval Runner

Usage:
  dotnet run --project NordeNor -- [--pipeline <intent|website>] [--validation-mode <validate_only|persist_roundtrip>] [--suite <dir>] [--out <dir>] [--test <name>] [--list]

Args:
  --pipeline <mode>     intent (default) or website
  --validation-mode <mode>  validate_only (default) or persist_roundtrip
  --suite <dir>   Directory containing test case files (default: prompt-evals/tests)
  --out <dir>     Output directory for runs (default: prompt-evals/runs)
  --test <name>   Run a single test by test_name
  --list          List discovered tests
  --help|-h       Show help

Website pipeline args:
  --website-url <url>          Base URL to ai_chat.php?action=chat (default: env SYSAFEN_WEBSITE_AI_CHAT_URL or http://localhost/sysafen_dev_edit/ai_chat.php?action=chat)
  --website-schema <schema>    DB schema name (default: env SYSAFEN_WEBSITE_SCHEMA or 'user_sample')
  --website-bypass-key <key>   Sends header X-SYSAFEN-Test-Bypass (default: env SYSAFEN_WEBSITE_TEST_BYPASS_KEY)";
    }

    /// <summary>
    /// Reads the value after argName and increments index through ref, so the caller's loop skips
    /// that value on its next step. It throws ArgumentException when the flag is the last argument,
    /// as with ["--out"], or when the value is blank after trimming. These exceptions propagate out
    /// of Parse.
    /// </summary>
    private static string RequireNextValue(string[] args, ref int index, string argName)
    {
        if (index + 1 >= args.Length)
        {
            throw new ArgumentException("Missing value for " + argName + ".");
        }

        index++;
        var value = args[index].Trim();
        if (value.Length == 0)
        {
            throw new ArgumentException("Empty value for " + argName + ".");
        }

        return value;
    }

    /// <summary>
    /// Matching is case-insensitive after trimming and accepts short aliases, so "Persist" and
    /// "roundtrip" both give PersistRoundtrip. Blank input falls back to ValidateOnly; anything
    /// else throws, and the message quotes the untrimmed raw text.
    /// </summary>
    private static SYSAFEN_PromptEvalValidationMode ParseValidationMode(string raw)
    {
        var value = (raw ?? string.Empty).Trim().ToLowerInvariant();
        if (value.Length == 0)
        {
            return SYSAFEN_PromptEvalValidationMode.ValidateOnly;
        }

        return value switch
        {
            "validate_only" => SYSAFEN_PromptEvalValidationMode.ValidateOnly,
            "validate" => SYSAFEN_PromptEvalValidationMode.ValidateOnly,
            "persist_roundtrip" => SYSAFEN_PromptEvalValidationMode.PersistRoundtrip,
            "persist" => SYSAFEN_PromptEvalValidationMode.PersistRoundtrip,
            "roundtrip" => SYSAFEN_PromptEvalValidationMode.PersistRoundtrip,
            _ => throw new ArgumentException("Invalid --validation-mode '" + raw + "'. Expected: validate_only|persist_roundtrip.")
        };
    }
}
