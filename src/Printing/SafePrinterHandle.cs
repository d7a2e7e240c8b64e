using Microsoft.Win32.SafeHandles;

namespace Dalvodor.Windows.ClientGate.Printing;

/// <summary>
/// Owns a printer handle returned by <c>OpenPrinter</c> and releases it through <c>ClosePrinter</c>.
/// </summary>
/// <remarks>
/// The handle has no finaliser of its own: <see cref="SafeHandleZeroOrMinusOneIsInvalid"/> already
/// supplies the finalisation path.
/// </remarks>
internal sealed class SafePrinterHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    /// <summary>Creates an owning, initially invalid handle for the marshaller to fill in.</summary>
    public SafePrinterHandle()
        : base(ownsHandle: true)
    {
    }

    /// <inheritdoc />
    protected override bool ReleaseHandle() => NativeSpooler.ClosePrinter(handle);
}
