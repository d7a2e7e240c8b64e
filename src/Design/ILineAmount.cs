using System.Windows;
using System.Windows.Controls;

namespace Dalvodor.Windows.ClientGate.Design;

/// <summary>
/// A line that carries an amount; absent when none is known.
/// </summary>
public interface ILineAmount
{
    /// <summary>
    /// Null means no amount is known, which is not the same as an amount of zero.
    /// </summary>
    decimal? Amount { get; }
}
