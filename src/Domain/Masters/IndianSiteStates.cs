namespace Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>An Indian state or union territory by its GST state code, as a site's, an address's
/// and a GSTIN's first two digits carry it.</summary>
public sealed record SiteState(string Code, string Name)
{
    /// <summary>A list showing this record with no template shows the name.</summary>
    public override string ToString() => Name;
}

/// <summary>The states and union territories a site or an address can be in, in GST code order.</summary>
public static class IndianSiteStates
{
    public static IReadOnlyList<SiteState> All { get; } =
    [
        new("01", "Jammu and Kashmir"), new("02", "Himachal Pradesh"), new("03", "Punjab"),
        new("04", "Chandigarh"), new("05", "Uttarakhand"), new("06", "Haryana"), new("07", "Delhi"),
        new("08", "Rajasthan"), new("09", "Uttar Pradesh"), new("10", "Bihar"), new("11", "Sikkim"),
        new("12", "Arunachal Pradesh"), new("13", "Nagaland"), new("14", "Manipur"), new("15", "Mizoram"),
        new("16", "Tripura"), new("17", "Meghalaya"), new("18", "Assam"), new("19", "West Bengal"),
        new("20", "Jharkhand"), new("21", "Odisha"), new("22", "Chhattisgarh"), new("23", "Madhya Pradesh"),
        new("24", "Gujarat"), new("26", "Dadra and Nagar Haveli and Daman and Diu"), new("27", "Maharashtra"),
        new("29", "Karnataka"), new("30", "Goa"), new("31", "Lakshadweep"), new("32", "Kerala"),
        new("33", "Tamil Nadu"), new("34", "Puducherry"), new("35", "Andaman and Nicobar Islands"),
        new("36", "Telangana"), new("37", "Andhra Pradesh"), new("38", "Ladakh"),
    ];
}
