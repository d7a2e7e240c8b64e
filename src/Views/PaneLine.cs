namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// One line of a pane's summary rail — what the numbers on the active
/// answer break down into, and what each costs in money.
/// </summary>
public sealed record PaneLine(string Title, string Detail, string Amount, string Note);
