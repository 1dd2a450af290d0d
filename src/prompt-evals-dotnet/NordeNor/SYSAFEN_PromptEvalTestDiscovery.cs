/*
 * Loads each top-level *.json file in a suite directory as a test case, and returns an empty list
 * when the directory does not exist. Files that deserialize to null or have a blank name or prompt
 * are skipped. Kept cases get trimmed values, and a malformed file throws out of the loop.
 */
using System.Text.Json;

namespace NordeNor;

public static class SYSAFEN_PromptEvalTestDiscovery
{
    public static IReadOnlyList<SYSAFEN_PromptEvalTestCase> DiscoverTests(string suiteDirectory)
    {
        if (string.IsNullOrWhiteSpace(suiteDirectory))
        {
            throw new ArgumentException("suiteDirectory is required.", nameof(suiteDirectory));
        }

        var full = Path.GetFullPath(suiteDirectory);
        if (!Directory.Exists(full))
        {
            return Array.Empty<SYSAFEN_PromptEvalTestCase>();
        }

        var tests = new List<SYSAFEN_PromptEvalTestCase>();

        foreach (var file in Directory.EnumerateFiles(full, "*.json", SearchOption.TopDirectoryOnly))
        {
            var json = File.ReadAllText(file);
            var test = JsonSerializer.Deserialize<SYSAFEN_PromptEvalTestCase>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (test == null)
            {
                continue;
            }

            var name = (test.TestName ?? string.Empty).Trim();
            var prompt = (test.Prompt ?? string.Empty).Trim();

            if (name.Length == 0 || prompt.Length == 0)
            {
                continue;
            }

            tests.Add(new SYSAFEN_PromptEvalTestCase
            {
                TestName = name,
                Prompt = prompt,
                Checks = test.Checks ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            });
        }

        // Names are compared ignoring case, and the first one kept wins, so "Basic" followed by
        // "basic" keeps only "Basic". Which file counts as first follows file enumeration order.
        var dedup = new Dictionary<string, SYSAFEN_PromptEvalTestCase>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in tests)
        {
            if (!dedup.ContainsKey(t.TestName))
            {
                dedup[t.TestName] = t;
            }
        }

        return dedup.Values.ToArray();
    }
}
