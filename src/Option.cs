namespace Scany;

/// <summary>A value with the label the combo boxes show for it.</summary>
public sealed record Option<T>(T Value, string Label)
{
    // Combo boxes fall back to ToString, so the label is what they show.
    public override string ToString() => Label;
}
