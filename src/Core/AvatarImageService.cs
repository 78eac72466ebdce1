using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GameMicSoundboard.App.Core;

/// <summary>
/// Turns a picked image into the small PNG data URL that the profile stores, and back into an image
/// for display.
/// </summary>
public static class AvatarImageService
{
    private const int MaxAvatarSize = 128;
    private const string PngDataUrlPrefix = "data:image/png;base64,";

    public static string CreateAvatarDataUrl(string path)
    {
        BitmapSource frame;
        try
        {
            frame = BitmapDecoder.Create(new Uri(Path.GetFullPath(path)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("无法读取该图片，请选择 PNG、JPG 或 WEBP 格式的图片。", ex);
        }

        // Only larger images are scaled, keeping their aspect ratio, so the longer side becomes 128.
        var scale = Math.Min(1.0, Math.Min((double)MaxAvatarSize / frame.PixelWidth, (double)MaxAvatarSize / frame.PixelHeight));
        BitmapSource scaled = scale < 1.0 ? new TransformedBitmap(frame, new ScaleTransform(scale, scale)) : frame;
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(scaled));
        using MemoryStream stream = new();
        encoder.Save(stream);
        return PngDataUrlPrefix + Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>
    /// Null or unreadable data gives null, which the views show as the blank default avatar.
    /// </summary>
    public static ImageSource? LoadAvatarImage(string? dataUrl)
    {
        var comma = dataUrl?.IndexOf(',') ?? -1;
        if (comma < 0)
        {
            return null;
        }

        try
        {
            BitmapImage image = new();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(Convert.FromBase64String(dataUrl![(comma + 1)..]));
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }
}
