namespace DraraTra.Agent.Core;

/// <summary>
/// Empty placeholder type with no members; nothing uses it.
/// </summary>
public class Class1
{
}
