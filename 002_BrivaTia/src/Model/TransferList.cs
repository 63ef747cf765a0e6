namespace BrivaTia.Model;

/// <summary>The lists a transfer can be shown in.</summary>
public enum TransferList
{
    /// <summary>
    /// Each transfer is shown in one of these lists; Attention holds transfers needing the user.
    /// </summary>
    Active,
    Queued,
    Completed,
    Attention,
}
