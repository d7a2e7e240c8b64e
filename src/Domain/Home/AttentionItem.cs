namespace Dalvodor.Windows.ClientGate.Domain.Home;

/// <summary>One line of "What needs attention" on the home page.</summary>
public sealed record AttentionItem(string Title, string Detail, HomeTarget Target, AttentionTone Tone);
