using System.Globalization;
using System.Runtime.CompilerServices;

namespace Dalvodor.Windows.ClientGate.Tests;

/// <summary>
/// The program runs on Indian Windows, where amounts group in lakhs and crores (₹2,44,75,000)
/// and dates read in English. Every test thread takes that culture, whatever the machine's.
/// </summary>
internal static class TestCulture
{
    [ModuleInitializer]
    internal static void UseIndianEnglish()
    {
        var culture = CultureInfo.GetCultureInfo("en-IN");
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }
}
