/*
 * Declares content kinds and a sized thumbnail lookup whose BitmapSource result may be null.
 */
using System.Windows.Media.Imaging;

namespace BrivaTia.Thumbnails;

public enum ContentKind { Other, Image, Text, Pdf, Audio, Video }

/// <summary>Thumbnails for files.</summary>
public interface IThumbnailSource
{
    BitmapSource? Get(string path, int size);
}
