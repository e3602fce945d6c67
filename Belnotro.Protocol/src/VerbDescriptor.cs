namespace Belnotro.Protocol;

/// <summary>One registered verb: its wire name, tool name, payload and result types, and metadata.</summary>
/// <param name="Name">Wire verb name, e.g. "tasks:update".</param>
/// <param name="PayloadType">Payload type; <see cref="Unit"/> for parameterless verbs.</param>
/// <param name="ResultType">Result type; <see cref="Unit"/> for verbs with no meaningful result.</param>
/// <param name="Risk">Risk level.</param>
/// <param name="ChangesData">True if this verb changes project data.</param>
/// <param name="ConfirmOverItems">Optional item-count threshold above which a confirmation prompt is required.</param>
/// <param name="Window">True if this verb needs the application window.</param>
public sealed record VerbDescriptor(
    string Name,
    Type PayloadType,
    Type ResultType,
    Risk Risk,
    bool ChangesData,
    int? ConfirmOverItems = null,
    bool Window = false)
{
    /// <summary><see cref="Name"/> with colons replaced by underscores, used as the tool name (e.g. "tasks:update" → "tasks_update").</summary>
    public string ToolName { get; } = Name.Replace(':', '_');

    /// <summary>The ack frame type for this verb, e.g. "tasks:update:ack".</summary>
    public string AckType => Name + ":ack";
}
