/*
 * Names four print targets: A4 pages, ESC/P, ESC/POS and ZPL printers.
 */
namespace Dalvodor.Windows.ClientGate.Printing;

public enum PrintTargetKind
{
    A4Document,
    DotMatrixEscP,
    ThermalReceiptEscPos,
    ThermalLabelZpl,
}
