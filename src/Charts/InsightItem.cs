namespace Dalvodor.Windows.ClientGate.Charts;

/// <summary>
/// One interpretive finding for an <see cref="InsightStrip"/> — a figure that means
/// nothing until somebody says what it means. It is data for chart chrome, not a
/// mutable UI control.
/// </summary>
internal sealed record InsightItem(
    string Value,
    string Label,
    TileTone Tone = TileTone.Neutral,
    Action? Activate = null,
    string? Description = null);
