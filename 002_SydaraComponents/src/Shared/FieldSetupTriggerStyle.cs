namespace Sydara.Components.Shared;

/// <summary>How <see cref="FieldSetupMenu"/> shows its trigger.</summary>
public enum FieldSetupTriggerStyle
{
    Button,
    Icon,
    MenuItem
}
