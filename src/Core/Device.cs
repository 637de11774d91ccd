namespace Axiom.Core;

/// <summary>
/// Where a tensor lives. The tensor here computes on the CPU only, which every API names as
/// <see langword="null"/>; the type exists so that code written against a device stays valid.
/// </summary>
public sealed class Device
{
    private Device()
    {
    }
}
