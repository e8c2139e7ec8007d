/*
 * Sets a window to its preferred size, capped by the current work area minus an 18-unit margin on
 * each side. It then places the window manually, centred in the work area. A null window is
 * ignored, and a work area with no size is replaced by a fixed fallback rectangle.
 */
using System;
using System.Windows;

namespace DaldeTix.UI.Controls;

/// <summary>
/// 現在の画面の作業領域にウィンドウが収まるようサイズと位置を調整するユーティリティです。
/// 極端に広い固定サイズや手動配置の残骸で、最大化ボタンが画面外へ押し出される問題を防ぎます。
/// </summary>
public static class WindowBoundsHelper
{
    /// <summary>ウィンドウを作業領域内に収め、中央付近に配置します。</summary>
    public static void FitToWorkArea(Window? window, double preferredWidth = 1120, double preferredHeight = 640)
    {
        if (window is null)
        {
            return;
        }

        // SystemParameters.WorkArea は論理ピクセル。WPF は同じ論理サイズでレイアウトするため XAML と一致する。
        Rect work = SystemParameters.WorkArea;
        if (work.Width <= 0 || work.Height <= 0)
        {
            work = new Rect(0, 0, 1280, 688);
        }

        const double margin = 18;
        // The caps never drop below 480×380. A 1366×728 work area gives caps of 1330×692, so a
        // 920×580 request is kept.
        double maxW = Math.Max(480, work.Width - margin * 2);
        double maxH = Math.Max(380, work.Height - margin * 2);

        window.Width = Math.Min(preferredWidth, maxW);
        window.Height = Math.Min(preferredHeight, maxH);
        window.WindowStartupLocation = WindowStartupLocation.Manual;

        // The centring offset is clamped at zero, so a window larger than the work area starts at
        // its left or top edge.
        window.Left = work.Left + Math.Max(0, (work.Width - window.Width) / 2);
        window.Top = work.Top + Math.Max(0, (work.Height - window.Height) / 2);
    }
}
