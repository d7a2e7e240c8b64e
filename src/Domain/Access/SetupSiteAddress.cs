/*
 * Holds a site's two address lines, its city and its pincode.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Access;

public sealed record SetupSiteAddress(
    string Line1,
    string Line2,
    string City,
    string Pincode);
