/*
 * Lists the states an address check can report, from free to uncheckable.
 */
namespace LanviLia.Core
{
    public enum AddressState
    {
        Free,
        InUse,
        ThisComputer,
        OtherMidalin,
        NotCheckable
    }
}
