/*
 * Station range and inlet/outlet inverts of one planned reach.
 */
namespace Sebeke
{
    public class DropReach
    { public double Start, End, Za, Zb; }
}
