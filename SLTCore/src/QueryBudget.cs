/*
 * Counts queries against a limit. Take is all-or-nothing, so a refused request consumes nothing.
 */
namespace SLTCore;

internal sealed class QueryBudget
{
    public int Used { get; private set; }
    public int Limit { get; private set; }
    public bool Saturated { get; set; }
    public void Reset(int limit) { Used = 0; Limit = limit; Saturated = false; }
    public void SetLimit(int limit) => Limit = limit;   // preserves Used
    public bool Take(int count)
    {
        if (Used + count > Limit) return false;
        Used += count; return true;
    }
}
