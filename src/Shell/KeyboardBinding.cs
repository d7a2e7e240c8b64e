namespace Dalvodor.Windows.ClientGate.Shell;

/// <summary>One row of a keyboard-reference table: the keys shown to the
/// person and what pressing them does.</summary>
public sealed record KeyboardBinding(string Keys, string Meaning);
