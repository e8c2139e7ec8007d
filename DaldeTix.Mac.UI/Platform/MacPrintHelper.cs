/*
 * Prints controls by rendering each one to a bitmap, placing each image on its own PDF page with
 * SkiaSharp, and opening the file in a viewer. PrintViaMacPreview writes to a uniquely named temp
 * file, opens it with Preview on macOS and xdg-open elsewhere, and returns a status message.
 */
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
    /// <summary>
    /// Returns false without creating a file when there are no controls.
    /// </summary>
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
            // A size of 10 or less, or NaN, falls back to Width, then to 794 by 1123, and is
            // raised to at least 100; Bounds.Width 50 gives 100.
            int w = Math.Max(100, (int)Math.Ceiling((v.Bounds.Width > 10 ? v.Bounds.Width : v.Width > 10 ? v.Width : 794)));
            int h = Math.Max(100, (int)Math.Ceiling((v.Bounds.Height > 10 ? v.Bounds.Height : v.Height > 10 ? v.Height : 1123)));

            using var rtb = new RenderTargetBitmap(new Avalonia.PixelSize(w, h), new Avalonia.Vector(96, 96));
            rtb.Render(v);

            using var ms = new MemoryStream();
            rtb.Save(ms);
            ms.Position = 0;
            using var img = SKImage.FromEncodedData(ms);
            // A control whose image fails to decode gets no page.
            if (img == null) continue;

            // 96-DPI pixels become 72-per-inch points: 794 gives 595.5, 1123 gives 842.25.
            float pageW = (float)(w * 72.0 / 96.0);
            float pageH = (float)(h * 72.0 / 96.0);
            using var canvas = pdf.BeginPage(pageW, pageH);
            canvas.DrawImage(img, new SKRect(0, 0, pageW, pageH));
            pdf.EndPage();
        }
        pdf.Close();
        return File.Exists(outputPdfPath);
    }

    /// <summary>印刷用PDFを書き出してビューアーで開き、ステータス表示用の結果文 (PDFの場所を含む) を返す。</summary>
    public static string PrintViaMacPreview(IEnumerable<Control> visuals, string documentTitle)
    {
        string pdfPath = string.Empty;
        try
        {
            var safeName = string.Concat(documentTitle.Split(Path.GetInvalidFileNameChars()));
            if (string.IsNullOrWhiteSpace(safeName)) safeName = "DaldeTix_Print";
            pdfPath = Path.Combine(Path.GetTempPath(), $"{safeName}_{Guid.NewGuid():N}.pdf");

            if (!ExportVisualsToPdf(visuals, pdfPath)) return "印刷用PDFの生成に失敗しました。";

            if (OperatingSystem.IsMacOS())
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "open",
                    ArgumentList = { "-a", "Preview", pdfPath },
                    UseShellExecute = false
                });
                return "プレビュー.app で印刷用PDFを開きました: " + pdfPath;
            }

            // Linux などではデスクトップ既定のビューアー (xdg-open) に渡す。ビューアーが終わるまで戻らない環境もあるので待つのは少しだけ
            using var viewer = Process.Start(new ProcessStartInfo { FileName = "xdg-open", ArgumentList = { pdfPath }, UseShellExecute = false });
            if (viewer != null && viewer.WaitForExit(2000) && viewer.ExitCode != 0)
                return $"xdg-open が印刷用PDFを開けませんでした (終了コード {viewer.ExitCode})。PDF: {pdfPath}";
            return "印刷用PDFを既定のビューアーで開きました: " + pdfPath;
        }
        catch (System.ComponentModel.Win32Exception) when (File.Exists(pdfPath))
        {
            // Reached only when the PDF already exists; a null title or any other error gives the
            // generic failure message.
            return "xdg-open がないため印刷用PDFを開けませんでした。PDF: " + pdfPath;
        }
        catch
        {
            return "印刷用PDFの生成に失敗しました。";
        }
    }
}
