/*
 * Three enums for register filters, master areas and master forms; MastersArea alone is public.
 */
namespace Dalvodor.Windows.ClientGate.Views;

internal enum RegisterFilter
{
    All,
    ReadyToMatch,
    Quarantined,
    Rejected,
}

public enum MastersArea
{
    Items,
    Parties,
    Stores,
}

internal enum MastersForm
{
    None,
    NewItem,
    Revise,
    Alias,
    Deactivate,
}
