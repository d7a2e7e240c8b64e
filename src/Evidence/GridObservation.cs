namespace Dalvodor.Windows.ClientGate.Evidence;

/// <summary>
/// One virtualised-grid load measurement.
/// </summary>
/// <param name="RowCount">Rows materialised into the grid and asserted non-null.</param>
/// <param name="GenerationMilliseconds">Time to build the rows on a worker thread.</param>
/// <param name="FirstRenderMilliseconds">Time from assigning the rows to the first dispatcher idle.</param>
/// <param name="Note">Free text explaining the figure, for example the adapter type that was active.</param>
/// <param name="ObservedAt">UTC instant the first-render measurement completed.</param>
public sealed record GridObservation(
	int RowCount,
	double GenerationMilliseconds,
	double FirstRenderMilliseconds,
	string Note,
	DateTimeOffset ObservedAt);
