namespace AskaConfigForge.Core;

/// <summary>What sort of value a setting holds, which decides how it is edited.</summary>
public enum ValueKind
{
    Other,
    Bool,
    Enum,
    AcceptableValues,
    KeyCode,
    KeyboardShortcut,
    Number,
    String,
    Flags,
    Vector,
    Color,
}

/// <summary>The numeric type of a number setting; <see cref="None"/> for anything else.</summary>
public enum NumberType
{
    None,
    SByte,
    Byte,
    Int16,
    UInt16,
    Int32,
    UInt32,
    Int64,
    UInt64,
    Single,
    Double,
    Decimal,
}
