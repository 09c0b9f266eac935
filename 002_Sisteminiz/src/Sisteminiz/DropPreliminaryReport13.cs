namespace Sebeke
{
    public class DropReach131
    { public double Start, End, Za, Zb; }
}
