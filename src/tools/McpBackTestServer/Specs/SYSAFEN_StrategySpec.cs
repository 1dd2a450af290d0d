using System.Text.Json;

namespace SYSAFEN_McpServer.Specs;

public sealed class SYSAFEN_StrategySpec
{
    public SYSAFEN_StrategySpec(JsonElement rootRaw)
    {
        RootRaw = rootRaw;
    }

    // Die geparste Wurzel der Spec (geklont, unabhängig vom JsonDocument).
    public JsonElement RootRaw { get; }
}
