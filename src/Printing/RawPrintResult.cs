namespace Dalvodor.Windows.ClientGate.Printing;

/// <summary>What the spooler accepted, and the spooler's own words when it did not.</summary>
internal readonly record struct RawPrintResult(bool Succeeded, uint SpoolerJobId, uint BytesWritten, string Detail);
