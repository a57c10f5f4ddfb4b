/*
 * Grabs the active Rhino viewport as a bitmap, passes it through a PNG stream into ImageSharp,
 * re-encodes it as JPEG, and returns it as Base64 or as a data URL.
 */
using System;
using System.IO;
using Rhino;
using Rhino.UI;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;

namespace Daltedor.Rhino.Services;

internal static class ImageCapture
{
    private static string CaptureActiveViewportAsBase64(RhinoDoc doc, int jpegQuality = 85)
    {
        // Throws instead of returning null when there is nothing to capture, so callers must
        // handle InvalidOperationException.
        var view = doc.Views.ActiveView ?? throw new InvalidOperationException("No active Rhino view to capture.");
        using var bitmap = view.CaptureToBitmap(false, false, false) ?? throw new InvalidOperationException("Viewport capture returned no bitmap.");
        using var etoBitmap = bitmap.ToEto();
        using var pngStream = new MemoryStream();
        etoBitmap.Save(pngStream, Eto.Drawing.ImageFormat.Png);
        // Rewinds the stream after writing; otherwise Image.Load would start reading at the end.
        pngStream.Position = 0;
        using var image = Image.Load(pngStream);
        using var jpegStream = new MemoryStream();
        image.Save(jpegStream, new JpegEncoder { Quality = jpegQuality });
        return Convert.ToBase64String(jpegStream.ToArray());
    }

    public static string CaptureActiveViewportAsDataUrl(RhinoDoc doc, int jpegQuality = 85)
    {
        return "data:image/jpeg;base64," + CaptureActiveViewportAsBase64(doc, jpegQuality);
    }
}
