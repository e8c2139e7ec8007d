using Avalonia.Controls;
using Avalonia.Media.Imaging;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace DaldeTix.Mac.UI.Platform;

public static class MacPrintHelper
{
    public static bool ExportVisualsToPdf(IEnumerable<Control> visuals, string outputPdfPath)
    {
        var list = new List<Control>(visuals);
        if (list.Count == 0) return false;
        var dir = Path.GetDirectoryName(outputPdfPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        using var fs = new FileStream(outputPdfPath, FileMode.Create, FileAccess.Write);
        using var pdf = SKDocument.CreatePdf(fs);

        foreach (var v in list)
        {
            int w = Math.Max(100, (int)Math.Ceiling((v.Bounds.Width > 10 ? v.Bounds.Width : v.Width > 10 ? v.Width : 794)));
            int h = Math.Max(100, (int)Math.Ceiling((v.Bounds.Height > 10 ? v.Bounds.Height : v.Height > 10 ? v.Height : 1123)));

            using var rtb = new RenderTargetBitmap(new Avalonia.PixelSize(w, h), new Avalonia.Vector(96, 96));
            rtb.Render(v);

            using var ms = new MemoryStream();
            rtb.Save(ms);
            ms.Position = 0;
            using var img = SKImage.FromEncodedData(ms);
            if (img == null) continue;

            float pageW = (float)(w * 72.0 / 96.0);
            float pageH = (float)(h * 72.0 / 96.0);
            using var canvas = pdf.BeginPage(pageW, pageH);
            canvas.DrawImage(img, new SKRect(0, 0, pageW, pageH));
            pdf.EndPage();
        }
        pdf.Close();
        return File.Exists(outputPdfPath);
    }

    public static bool PrintViaMacPreview(IEnumerable<Control> visuals, string documentTitle)
    {
        try
        {
            var safeName = string.Concat(documentTitle.Split(Path.GetInvalidFileNameChars()));
            if (string.IsNullOrWhiteSpace(safeName)) safeName = "DaldeTix_Print";
            string pdfPath = Path.Combine(Path.GetTempPath(), $"{safeName}_{Guid.NewGuid():N}.pdf");

            if (!ExportVisualsToPdf(visuals, pdfPath)) return false;

            if (OperatingSystem.IsMacOS())
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "open",
                    ArgumentList = { "-a", "Preview", pdfPath },
                    UseShellExecute = false
                });
            }
            return true;
        }
        catch
        {
            return false;
        }
    }
}
