namespace BrivaTia.Foundation;

/// <summary>Actions that present as links.</summary>
public enum LinkRowStyle
{
    RowIsLink,     // the whole row is a link target
    LabelAndLink,  // a muted label, then the link
}
