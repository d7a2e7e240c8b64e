/*
 * Lists the four drill dimensions: lot, supplier, grade and state.
 */
namespace Dalvodor.Windows.ClientGate.Register;

public enum DrillDimension
{
    Lot,
    Supplier,
    Grade,
    State,
}
