namespace BrivaTia.Text;

/// <summary>The clipboard as the app reads it.</summary>
public interface IClipboardAccess
{
    /// <summary>
    /// Read returns the clipboard content as one ClipboardContent value.
    /// </summary>
    ClipboardContent Read();
    void SetText(string text);
}
