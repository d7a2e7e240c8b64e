using System.Collections.ObjectModel;

namespace Dalvodor.Windows.ClientGate.Domain.Boundaries;

/// <summary>
/// A list handed out across a boundary: read-only, so a caller cannot cast it back to the list it
/// was built from and change what another caller reads.
/// </summary>
public sealed class BoundaryList<T>(IList<T> items) : ReadOnlyCollection<T>(items);
