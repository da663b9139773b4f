namespace AskaConfigForge.Core;

/// <summary>How a condition compares a setting's value: "=", "!=", "&gt;" or "&lt;".</summary>
internal enum ConditionOperator
{
    Equal,
    NotEqual,
    Above,
    Below,
}

/// <summary>What a locked row needs of the setting its condition names.</summary>
public enum ConditionNeedKind
{
    TurnOn,
    TurnOff,
    SetTo,
    NotSetTo,
    Above,
    Below,
    /// <summary>The row is locked, but no single comparison can be named.</summary>
    Change,
}
