namespace DraraTra.Agent.Core;

/// <summary>
/// Empty placeholder type with no members; nothing in the shown code uses it.
/// </summary>
public class Class1
{
}
