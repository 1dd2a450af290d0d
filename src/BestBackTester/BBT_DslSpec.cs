/*
 * Validates a DSL expression tree given in canonical form and keeps a detached copy of it.
 * ParseFromConfigJson checks the wrapper, the engine version and the output type, then hands the
 * expression to CheckNode. CheckNode walks the tree recursively and infers one of Bool, Int or
 * Decimal for each node. The Require and Read helpers turn missing or mistyped members into a
 * FormatException whose message starts with the JSON path of the faulty node, so the first problem
 * found stops the whole parse.
 */
using System.Text.Json;

namespace BestBackTester;

public sealed class BBT_DslSpec
{
    /// <summary>
    /// The only values accepted for the 'field' of a source node.
    /// </summary>
    private static readonly string[] SourceFields = { "open", "high", "low", "close", "volume" };
    /// <summary>
    /// Comparison ops yield Bool. Each of them must also appear in BinaryOps, because RequireOp
    /// rejects an op before its type is worked out.
    /// </summary>
    private static readonly string[] ComparisonOps = { "gt", "gte", "lt", "lte", "eq", "neq" };
    private static readonly string[] BinaryOps = { "gt", "gte", "lt", "lte", "eq", "neq", "and", "or", "add", "sub", "mul", "div" };

    /// <summary>
    /// The init accessors are private, so an instance made with new outside ParseFromConfigJson
    /// keeps these defaults and an undefined Expression.
    /// </summary>
    public string EngineVersion { get; private init; } = "1";
    public string OutputType { get; private init; } = "Bool";
    public JsonElement Expression { get; private init; }

    // Liest die Canonical Form {"DslSpec":{"EngineVersion","OutputType","Expression"}} und prüft jeden Knoten
    // (kind, Felder, Operatoren, Typen). Fehler nennen den JSON-Pfad, z.B. "$.expression.left: ...".
    public static BBT_DslSpec ParseFromConfigJson(string configJson)
    {
        // The document is disposed when the method returns, which is why the expression is cloned
        // before it is stored.
        using var doc = JsonDocument.Parse(configJson);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("DslSpec", out var spec) ||
            spec.ValueKind != JsonValueKind.Object)
        {
            throw Fail("$", "missing 'DslSpec' object.");
        }

        // ReadString gives null for a missing or non-string member, so an absent version fails
        // here and shows an empty value in the message.
        var engineVersion = ReadString(spec, "EngineVersion");
        if (engineVersion != "1")
        {
            throw Fail("$.engineVersion", $"unsupported engine version '{engineVersion}' (expected '1').");
        }

        var outputType = ReadString(spec, "OutputType");
        // Exactly these three names are accepted, compared case-sensitively.
        if (outputType is not ("Bool" or "Decimal" or "Int"))
        {
            throw Fail("$.outputType", $"'{outputType}' is not Bool, Decimal or Int.");
        }

        if (!spec.TryGetProperty("Expression", out var expression))
        {
            throw Fail("$.expression", "missing.");
        }

        var type = CheckNode(expression, "$.expression");
        // Int to Decimal is the only widening allowed. A const 5 infers Int and still fits
        // OutputType Decimal, while a Decimal expression under OutputType Int, or any mix with
        // Bool, is rejected.
        if (type != outputType && !(type == "Int" && outputType == "Decimal"))
        {
            throw Fail("$.expression", $"expression type {type} does not fit outputType {outputType}.");
        }

        // The stored Expression is a clone, so it stays usable after the document used for parsing
        // is gone.
        return new BBT_DslSpec
        {
            EngineVersion = engineVersion,
            OutputType = outputType,
            Expression = expression.Clone()
        };
    }

    // Liefert den Typ des Knotens: Bool, Decimal oder Int.
    private static string CheckNode(JsonElement node, string path)
    {
        // Every node, including nested ones, must be a JSON object, or the parse fails at that
        // node's path.
        if (node.ValueKind != JsonValueKind.Object)
        {
            throw Fail(path, "node must be a JSON object.");
        }

        var kind = ReadString(node, "kind");
        if (kind == null)
        {
            // Gives a specific hint when a node uses 'type' where 'kind' is expected.
            throw Fail(path, node.TryGetProperty("type", out _) ? "use 'kind', not 'type'." : "missing 'kind'.");
        }

        switch (kind)
        {
            case "const":
            {
                var value = Require(node, "value", path);
                // A number that fits a long, such as 3, is typed Int; one that does not, such as
                // 2.5, is typed Decimal.
                if (value.ValueKind is JsonValueKind.True or JsonValueKind.False) return "Bool";
                if (value.ValueKind == JsonValueKind.Number) return value.TryGetInt64(out _) ? "Int" : "Decimal";
                throw Fail(path + ".value", "must be a bool or a number.");
            }
            case "source":
            {
                // data_source only has to be a non-blank string; its value is not checked any
                // further.
                if (string.IsNullOrWhiteSpace(ReadString(node, "data_source")))
                {
                    throw Fail(path + ".data_source", "missing.");
                }

                var field = ReadString(node, "field");
                if (!SourceFields.Contains(field))
                {
                    throw Fail(path + ".field", $"unknown field '{field}' (expected open|high|low|close|volume).");
                }

                return "Decimal";
            }
            case "unary":
            {
                // neg and abs keep the operand type, so neg of const 4 stays Int. Only not
                // requires a Bool operand and returns Bool.
                var op = RequireOp(node, path, "not", "neg", "abs");
                var type = CheckNode(Require(node, "expr", path), path + ".expr");
                if (op != "not") return type;
                RequireBool(type, path + ".expr");
                return "Bool";
            }
            case "binary":
            {
                var op = RequireOp(node, path, BinaryOps);
                var left = CheckNode(Require(node, "left", path), path + ".left");
                var right = CheckNode(Require(node, "right", path), path + ".right");
                // and and or require both operands to be Bool.
                if (op is "and" or "or")
                {
                    RequireBool(left, path + ".left");
                    RequireBool(right, path + ".right");
                    return "Bool";
                }

                // The remaining ops yield Bool for comparisons and Decimal for add, sub, mul and
                // div, even when both operands are Int.
                return ComparisonOps.Contains(op) ? "Bool" : "Decimal";
            }
            case "if":
            {
                // The node takes the type of 'then'. 'else' only has to be a valid node.
                RequireBool(CheckNode(Require(node, "condition", path), path + ".condition"), path + ".condition");
                var thenType = CheckNode(Require(node, "then", path), path + ".then");
                CheckNode(Require(node, "else", path), path + ".else");
                return thenType;
            }
            case "shift":
            case "pct_change":
            {
                var type = CheckNode(Require(node, "expr", path), path + ".expr");
                // offset must be an object holding a positive 'minutes' number, and fractions such
                // as 0.5 pass.
                RequirePositive(Require(Require(node, "offset", path), "minutes", path + ".offset"), path + ".offset.minutes");
                // shift keeps the type of its expression; pct_change is always Decimal.
                return kind == "shift" ? type : "Decimal";
            }
            case "rolling":
            {
                // The aggregation op is validated, but the result is Decimal whichever op is used.
                RequireOp(node, path, "sum", "avg", "min", "max");
                CheckNode(Require(node, "expr", path), path + ".expr");
                var window = Require(node, "window", path);
                // 'minute' is the only window unit accepted.
                if (ReadString(window, "unit") != "minute")
                {
                    throw Fail(path + ".window.unit", "must be 'minute'.");
                }

                RequirePositive(Require(window, "size", path + ".window"), path + ".window.size");
                return "Decimal";
            }
            case "ema":
            {
                CheckNode(Require(node, "expr", path), path + ".expr");
                var period = Require(node, "period", path);
                // Unlike the minute checks, period must be a whole number that fits an int, e.g.
                // 14; 14.5 or 0 fail.
                if (period.ValueKind != JsonValueKind.Number || !period.TryGetInt32(out var p) || p <= 0)
                {
                    throw Fail(path + ".period", "must be an integer > 0.");
                }

                return "Decimal";
            }
            case "opening_range":
            {
                CheckNode(Require(node, "expr", path), path + ".expr");
                RequirePositive(Require(node, "minutes", path), path + ".minutes");
                if (ReadString(node, "mode") != "percent_of_open")
                {
                    throw Fail(path + ".mode", "must be 'percent_of_open'.");
                }

                return "Decimal";
            }
            case "session_value":
                // session_value passes the type of its expression through unchanged.
                return CheckNode(Require(node, "expr", path), path + ".expr");
            default:
                throw Fail(path + ".kind", $"unknown kind '{kind}'.");
        }
    }

    /// <summary>
    /// A missing or non-string op reads as null, which no allowed list contains, so the error shows
    /// an empty op and the returned value is never null.
    /// </summary>
    private static string RequireOp(JsonElement node, string path, params string[] allowed)
    {
        var op = ReadString(node, "op");
        if (!allowed.Contains(op))
        {
            throw Fail(path + ".op", $"unknown op '{op}' (expected {string.Join("|", allowed)}).");
        }

        return op!;
    }

    private static void RequireBool(string type, string path)
    {
        if (type != "Bool")
        {
            throw Fail(path, $"must be Bool, not {type}.");
        }
    }

    private static void RequirePositive(JsonElement value, string path)
    {
        if (value.ValueKind != JsonValueKind.Number || value.GetDecimal() <= 0)
        {
            throw Fail(path, "must be a number > 0.");
        }
    }

    private static JsonElement Require(JsonElement node, string name, string path)
    {
        // Also fails when the node itself is not an object, which makes chained calls safe, as in
        // Require(Require(node, "offset"), "minutes") with an offset given as a number.
        if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(name, out var value))
        {
            throw Fail(path, $"missing '{name}'.");
        }

        return value;
    }

    private static string? ReadString(JsonElement node, string name)
    {
        return node.ValueKind == JsonValueKind.Object &&
               node.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Returned rather than thrown, so callers write 'throw Fail(...)' and the compiler knows the
    /// branch ends there.
    /// </summary>
    private static FormatException Fail(string path, string message)
    {
        return new FormatException($"{path}: {message}");
    }
}
