namespace AskaConfigForge.Core;

/// <summary>
/// When a change to a setting takes effect. The declared timings rise in this order
/// (<see cref="AtOnce"/> &lt; <see cref="WorldReload"/> &lt; <see cref="Restart"/>), so the slower one
/// is the greater value.
/// </summary>
public enum EffectTiming
{
    Unknown,
    ProbablyAtOnce,
    AtOnce,
    WorldReload,
    Restart,
}

/// <summary>Which inference step decided a setting's timing.</summary>
public enum TimingStep
{
    None,
    BepInEx,
    Declared,
    Description,
    Handler,
    CopiedAndDropped,
    Type,
}
