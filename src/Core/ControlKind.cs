namespace AskaConfigForge.Core;

/// <summary>Which widget a row is edited with.</summary>
public enum ControlKind
{
    Choice,
    KeyCapture,
    NumberField,
    Stepper,
    Slider,
    TextField,
    TextForm,
    Flags,
    Vector,
    Color,
}
