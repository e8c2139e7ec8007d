/*
 * Turns a Word document model into pages of positioned blocks measured in pixels. CalculateLayout
 * walks the blocks in order and hands each one to a layout method for its kind. All of these
 * methods share one vertical cursor passed by reference and a callback that appends a page and
 * moves that cursor back to the top margin. Paragraphs and tables are split across pages line by
 * line or row by row, while shapes, images and WordArt move to a new page whole. Page totals are
 * stamped on every page once all blocks are placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaldeTix.Core.Models;

namespace DaldeTix.Core.Word.Layout;

public static class LayoutEngine
{
    /// <summary>
    /// Shared by every layout call in the process, so assigning another measurer changes all later
    /// measurements.
    /// </summary>
    public static ITextMeasurer TextMeasurer { get; set; } = CreateDefaultMeasurer();

    private static ITextMeasurer CreateDefaultMeasurer()
    {
        return new FallbackTextMeasurer();
    }

    /// <summary>
    /// Pixels per point at 96 pixels and 72 points per inch, so 72 pt becomes 96 px and 12 pt
    /// becomes 16 px.
    /// </summary>
    private const double PtToPx = 1.3333333333333333;

    private static PageLayout CreatePageLayout(WordSectionModel section, int pageNum)
    {
        return new PageLayout
        {
            PageNumber = pageNum,
            Width = section.PageWidthPt * PtToPx,
            Height = section.PageHeightPt * PtToPx,
            MarginTop = section.MarginTopPt * PtToPx,
            MarginBottom = section.MarginBottomPt * PtToPx,
            MarginLeft = section.MarginLeftPt * PtToPx,
            MarginRight = section.MarginRightPt * PtToPx,
            HeaderText = section.HeaderText,
            FooterText = section.FooterText
        };
    }

    public static DocumentLayout CalculateLayout(WordDocumentModel doc)
    {
        var docLayout = new DocumentLayout();
        // The first page is created before any block is seen, so even a document with no blocks
        // yields one page.
        PageLayout currentPage = CreatePageLayout(doc.Section, 1);
        docLayout.Pages.Add(currentPage);

        double currentY = currentPage.MarginTop;

        // Captures currentY, so resetting it here moves the same cursor that the layout methods
        // hold by reference; the page number is the count before this page is added, plus one.
        PageLayout NewPage()
        {
            var p = CreatePageLayout(doc.Section, docLayout.Pages.Count + 1);
            docLayout.Pages.Add(p);
            currentY = p.MarginTop;
            return p;
        }

        for (int idx = 0; idx < doc.Blocks.Count; idx++)
        {
            IWordBlockModel block = doc.Blocks[idx];
            // Blocks of any other kind fall through the switch and take no space.
            switch (block)
            {
                case WordParagraphModel p:
                    // A break before the paragraph opens a page only when the current page already
                    // holds blocks, so a leading break leaves no blank page.
                    if (p.PageBreakBefore)
                        if (currentPage.Blocks.Count > 0) currentPage = NewPage();
                    currentPage = LayoutParagraph(doc, p, idx, currentPage, ref currentY, NewPage);
                    break;
                case WordTableModel tbl:
                    currentPage = LayoutTable(tbl, idx, currentPage, ref currentY, NewPage);
                    break;
                case WordShapeModel shape:
                    currentPage = LayoutShape(shape, idx, currentPage, ref currentY, NewPage);
                    break;
                case WordImageModel img:
                    currentPage = LayoutImage(img, idx, currentPage, ref currentY, NewPage);
                    break;
                case WordWordArtModel wa:
                    currentPage = LayoutWordArt(wa, idx, currentPage, ref currentY, NewPage);
                    break;
            }
        }

        int totalP = docLayout.Pages.Count;
        foreach (var pg in docLayout.Pages) pg.TotalPages = totalP;

        return docLayout;
    }

    /// <summary>
    /// Builds all lines first at page-independent X positions, then places them one at a time. When
    /// a line would pass the bottom margin, the paragraph is cut into a separate ParagraphLayout
    /// per page, each with the same source index. Returns the page on which the paragraph ends,
    /// which may be a fresh page opened by the space after.
    /// </summary>
    private static PageLayout LayoutParagraph(WordDocumentModel doc, WordParagraphModel para, int blockIndex, PageLayout currentPage, ref double currentY, Func<PageLayout> newPage)
    {
        double indentLeft = para.IndentLeftPt * PtToPx;
        double indentRight = para.IndentRightPt * PtToPx;
        // Net shift of the first line is the first-line indent minus the hanging indent: 18 pt
        // first-line and 0 hanging gives +24 px, while 0 and 18 gives -24 px.
        double firstLineDelta = (para.IndentFirstLinePt * PtToPx) - (para.IndentHangingPt * PtToPx);

        double baseLeft = currentPage.MarginLeft + indentLeft;
        // The 40 px floor keeps the width positive when the indents exceed the space between the
        // margins.
        double maxWidth = Math.Max(40, currentPage.Width - currentPage.MarginLeft - currentPage.MarginRight - indentLeft - indentRight);

        double spaceBefore = para.SpacingBeforePt * PtToPx;
        double spaceAfter = para.SpacingAfterPt * PtToPx;
        // The model's multiplier is used only for the Auto rule with a positive value; any other
        // rule falls back to 1.15.
        double lineMult = (para.LineSpacingRule == LineSpacingRuleKind.Auto && para.LineSpacingMultiplier > 0) ? para.LineSpacingMultiplier : 1.15;

        currentY += spaceBefore;

        var lines = BuildParagraphLines(para, baseLeft, firstLineDelta, maxWidth, lineMult);

        var paraLayout = new ParagraphLayout
        {
            X = baseLeft,
            Y = currentY,
            Width = maxWidth,
            Alignment = para.Alignment,
            ShadingColorHex = para.ShadingColorHex,
            BottomBorderColorHex = para.BottomBorderColorHex,
            SourceBlockIndex = blockIndex
        };

        double yBorderLimit = currentPage.Height - currentPage.MarginBottom;
        for (int lIdx = 0; lIdx < lines.Count; lIdx++)
        {
            var line = lines[lIdx];
            // BuildParagraphLines marks a page break with a run whose text is a form feed.
            bool containsBreak = line.Runs.Any(r => r.Text == "\f");

            // The check requires something already placed in this paragraph or on this page, so a
            // line taller than the content area stays on an empty page instead of opening new
            // pages without end.
            if (currentY + line.Height > yBorderLimit && (paraLayout.Lines.Count > 0 || currentPage.Blocks.Count > 0))
            {
                // The fragment so far is closed and kept only if it has lines; the next fragment
                // starts at the new page's top margin because newPage has reset currentY.
                paraLayout.Height = currentY - paraLayout.Y;
                if (paraLayout.Lines.Count > 0) currentPage.Blocks.Add(paraLayout);
                currentPage = newPage();
                yBorderLimit = currentPage.Height - currentPage.MarginBottom;

                paraLayout = new ParagraphLayout
                {
                    X = baseLeft,
                    Y = currentY,
                    Width = maxWidth,
                    Alignment = para.Alignment,
                    ShadingColorHex = para.ShadingColorHex,
                    BottomBorderColorHex = para.BottomBorderColorHex,
                    SourceBlockIndex = blockIndex
                };
            }

            line.Y = currentY;
            // Alignment runs after wrapping because it needs the finished line width; only the
            // first line carries the first-line shift, and the last line is exempt from
            // justification.
            ApplyHorizontalAlignment(line, baseLeft, (lIdx == 0) ? firstLineDelta : 0, maxWidth, para.Alignment, lIdx == lines.Count - 1);

            foreach (var run in line.Runs)
            {
                run.Y = currentY;
            }

            paraLayout.Lines.Add(line);
            currentY += line.Height;

            // The line holding the break stays on this page, and the rest of the paragraph
            // continues on a new one.
            if (containsBreak)
            {
                paraLayout.Height = currentY - paraLayout.Y;
                currentPage.Blocks.Add(paraLayout);
                currentPage = newPage();
                yBorderLimit = currentPage.Height - currentPage.MarginBottom;

                paraLayout = new ParagraphLayout
                {
                    X = baseLeft,
                    Y = currentY,
                    Width = maxWidth,
                    Alignment = para.Alignment,
                    SourceBlockIndex = blockIndex
                };
            }
        }

        // An empty fragment is still added when the page is empty, for example after a break that
        // ended the paragraph, and it gets at least 14 px of height.
        if (paraLayout.Lines.Count > 0 || currentPage.Blocks.Count == 0)
        {
            paraLayout.Height = Math.Max(14, currentY - paraLayout.Y);
            currentPage.Blocks.Add(paraLayout);
        }

        currentY += spaceAfter;
        // If the space after pushes past the bottom margin, the next block starts on a new page,
        // which this method returns.
        if (currentY > currentPage.Height - currentPage.MarginBottom)
        {
            currentPage = newPage();
        }
        return currentPage;
    }

    /// <summary>
    /// Wraps greedily by characters, not words: each piece is the longest prefix of the remaining
    /// run text that fits, so a break can fall inside a word. The first line starts at the
    /// first-line shift with its width reduced by that shift, for example 576 px of 600 with a 24
    /// px shift; later lines use baseLeft and the full width. Y values are left for the caller to
    /// set.
    /// </summary>
    private static List<LineLayout> BuildParagraphLines(WordParagraphModel para, double baseLeft, double firstLineDelta, double contentMaxWidth, double lineMult)
    {
        var lines = new List<LineLayout>();
        double currentLineStartX = baseLeft + firstLineDelta;
        double currentMaxW = Math.Max(40, contentMaxWidth - firstLineDelta);

        var currentLine = new LineLayout { X = currentLineStartX };
        double cursorX = currentLineStartX;

        // Scales the tallest run height by the line multiplier, so an empty line gets 14 px times
        // the multiplier, then resets the geometry for a continuation line.
        void CommitLine()
        {
            if (currentLine.Height <= 0)
                currentLine.Height = 14 * lineMult;
            else
                currentLine.Height *= lineMult;

            lines.Add(currentLine);
            currentLineStartX = baseLeft;
            currentMaxW = contentMaxWidth;
            currentLine = new LineLayout { X = currentLineStartX };
            cursorX = currentLineStartX;
        }

        if (para.IsBullet)
        {
            string mrk = string.IsNullOrEmpty(para.ListMarkerText) ? "• " : para.ListMarkerText;
            var bulRun = new WordRunModel { Text = mrk, FontFamily = para.Runs.FirstOrDefault()?.FontFamily ?? "Yu Gothic UI", FontSizePt = para.Runs.FirstOrDefault()?.FontSizePt ?? 10.5 };
            // The marker is measured in the first run's font and size with run index -1, since it
            // comes from no run.
            var rlBull = MeasureRunText(bulRun, mrk, cursorX, 0, -1, 0);
            currentLine.Runs.Add(rlBull);
            cursorX += rlBull.Width;
            currentLine.Width = cursorX - currentLineStartX;
            currentLine.Height = Math.Max(currentLine.Height, rlBull.Height);
        }

        for (int rIdx = 0; rIdx < para.Runs.Count; rIdx++)
        {
            var run = para.Runs[rIdx];
            if (run.IsPageBreak)
            {
                currentLine.Runs.Add(new RunLayout { Text = "\f", X = cursorX, Height = 14 });
                CommitLine();
                continue;
            }
            if (run.IsLineBreak)
            {
                CommitLine();
                continue;
            }

            string chunk = run.IsTab ? "    " : (run.Text ?? string.Empty);
            if (string.IsNullOrEmpty(chunk))
            {
                // An empty run is measured as a space to get its font height, then given zero
                // width and no text, so an empty line still takes up that height.
                var emRl = MeasureRunText(run, " ", cursorX, 0, rIdx, 0);
                emRl.Text = string.Empty;
                emRl.Width = 0;
                currentLine.Runs.Add(emRl);
                currentLine.Height = Math.Max(currentLine.Height, emRl.Height);
                continue;
            }

            int pos = 0;
            while (pos < chunk.Length)
            {
                double availW = (currentLineStartX + currentMaxW) - cursorX;
                int fitLen = FindMaxFitLength(run, chunk, pos, availW);

                // Nothing fits after earlier content on the line, so the line wraps and the same
                // position is retried on a fresh line.
                if (fitLen == 0 && cursorX > currentLineStartX)
                {
                    CommitLine();
                    continue;
                }

                // Nothing fits even on an empty line, so one character is forced and the loop
                // always advances.
                if (fitLen <= 0) fitLen = 1;
                string sub = chunk.Substring(pos, fitLen);

                var rl = MeasureRunText(run, sub, cursorX, 0, rIdx, pos);
                currentLine.Runs.Add(rl);
                cursorX += rl.Width;
                currentLine.Width = cursorX - currentLineStartX;
                currentLine.Height = Math.Max(currentLine.Height, rl.Height);

                pos += fitLen;
                // Leftover text means the piece filled the line; a run that ends exactly at the
                // edge lets the next run continue on the same line.
                if (pos < chunk.Length)
                {
                    CommitLine();
                }
            }
        }

        // The trailing line is kept if it has runs or if no line exists yet, so every paragraph
        // yields at least one line; an empty one gets a flat 16 px that is not scaled.
        if (currentLine.Runs.Count > 0 || lines.Count == 0)
        {
            if (currentLine.Height <= 0) currentLine.Height = 16;
            else currentLine.Height *= lineMult;
            lines.Add(currentLine);
        }

        return lines;
    }

    /// <summary>
    /// Measures the whole remainder first and returns its length if it fits. Otherwise it
    /// binary-searches for the longest prefix within the width, which assumes that width grows with
    /// length. For 10 remaining characters of which 6 fit, the midpoints 5, 8, 6 and 7 give 6.
    /// Returns 0 when not even one character fits.
    /// </summary>
    private static int FindMaxFitLength(WordRunModel run, string text, int start, double availableWidth)
    {
        int rem = text.Length - start;
        var totMeas = MeasureRunText(run, text.Substring(start), 0, 0, 0, 0);
        if (totMeas.Width <= availableWidth) return rem;

        int lo = 1, hi = rem, ans = 0;
        while (lo <= hi)
        {
            int mid = lo + (hi - lo) / 2;
            var mMeas = MeasureRunText(run, text.Substring(start, mid), 0, 0, 0, 0);
            if (mMeas.Width <= availableWidth)
            {
                ans = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }
        return ans;
    }

    /// <summary>
    /// Center and right alignment shift the line and all its runs by half or all of the slack, and
    /// never move them left of the start. Justify instead spreads the slack over the gaps between
    /// runs rather than words, moving run i by i gaps: 60 px spare over 4 runs gives 20 px gaps and
    /// shifts of 0, 20, 40 and 60. line.Width is not updated.
    /// </summary>
    private static void ApplyHorizontalAlignment(LineLayout line, double baseLeft, double firstLineDelta, double contentMaxWidth, TextAlignmentKind align, bool isLastLine)
    {
        double availW = contentMaxWidth - firstLineDelta;
        double shift = align switch
        {
            TextAlignmentKind.Center => Math.Max(0, (availW - line.Width) / 2),
            TextAlignmentKind.Right => Math.Max(0, availW - line.Width),
            _ => 0
        };

        if (shift > 0)
        {
            line.X += shift;
            foreach (var r in line.Runs) r.X += shift;
        }
        else if (align == TextAlignmentKind.Justify && !isLastLine && line.Runs.Count > 1 && availW > line.Width)
        {
            double gap = (availW - line.Width) / (line.Runs.Count - 1);
            for (int i = 1; i < line.Runs.Count; i++)
            {
                line.Runs[i].X += gap * i;
            }
        }
    }

    /// <summary>
    /// Each row's cells are built first, with line Y values relative to the cell top, to find the
    /// row height; only then is the page-break check made and the row placed at the final cursor.
    /// Rows are never split, and a table that crosses pages gives one TableLayout per page. Tables
    /// span the full width between the margins, without indents.
    /// </summary>
    private static PageLayout LayoutTable(WordTableModel table, int blockIndex, PageLayout currentPage, ref double currentY, Func<PageLayout> newPage)
    {
        // A table with no rows or no columns adds nothing, not even the gap that follows a table.
        if (table.RowCount == 0 || table.ColumnCount == 0) return currentPage;

        double maxWidth = currentPage.Width - currentPage.MarginLeft - currentPage.MarginRight;
        var colWidths = ComputeTableColumnWidths(table, maxWidth);

        var tLayout = new TableLayout
        {
            X = currentPage.MarginLeft,
            Y = currentY,
            Width = maxWidth,
            ColumnCount = table.ColumnCount,
            SourceBlockIndex = blockIndex
        };

        for (int r = 0; r < table.Rows.Count; r++)
        {
            var cellsRow = table.Rows[r];
            var rowCells = new List<CellLayout>();

            // Explicit positive row heights are converted from points; otherwise the row starts at
            // 24 px, and either way it grows to fit its content.
            double rowH = (r < table.RowHeightsPt.Count && table.RowHeightsPt[r] > 0)
                ? table.RowHeightsPt[r] * PtToPx
                : 24;

            double cellLeft = currentPage.MarginLeft;
            int cIdx = 0;
            foreach (var cell in cellsRow)
            {
                int span = Math.Max(1, cell.ColSpan);

                double cellW = 0;
                // Only columns present in the width list are summed; a cell that starts past the
                // end of the list gets an equal share instead.
                for (int cs = 0; cs < span && (cIdx + cs) < colWidths.Count; cs++)
                {
                    cellW += colWidths[cIdx + cs];
                }
                if (cellW <= 0) cellW = maxWidth / Math.Max(1, table.ColumnCount);

                cIdx += span;

                var cellLines = new List<LineLayout>();
                // Cell text is inset 4 px from the top and 6 px on each side, with at least 20 px
                // of width and a 1.1 line multiplier; 4 px more are added below the content.
                double innerY = 4;
                // A cell without paragraphs is laid out as one paragraph of its plain text at 10
                // pt, bold when the cell is bold.
                foreach (var para in (cell.Paragraphs.Count > 0 ? cell.Paragraphs : new List<WordParagraphModel>
                {
                    new WordParagraphModel
                    {
                        Runs = { new WordRunModel { Text = cell.Text, IsBold = cell.IsBold, FontSizePt = 10 } }
                    }
                }))
                {
                    var pl = BuildParagraphLines(para, cellLeft + 6, 0, Math.Max(20, cellW - 12), 1.1);
                    foreach (var ln in pl)
                    {
                        ln.Y = innerY;
                        foreach (var run in ln.Runs) run.Y = innerY;
                        cellLines.Add(ln);
                        innerY += ln.Height;
                    }
                }
                rowH = Math.Max(rowH, innerY + 4);

                rowCells.Add(new CellLayout
                {
                    X = cellLeft,
                    Y = currentY,
                    Width = cellW,
                    Text = cell.Text,
                    BackgroundColorHex = cell.BackgroundColorHex,
                    IsBold = cell.IsBold,
                    ColSpan = span,
                    Lines = cellLines,
                    Borders = cell.Borders
                });

                cellLeft += cellW;
            }

            // As with paragraphs, an overflowing row moves to a new page only if the table or the
            // page already holds something, so an oversized row stays on an empty page.
            if (currentY + rowH > currentPage.Height - currentPage.MarginBottom && (tLayout.Rows.Count > 0 || currentPage.Blocks.Count > 0))
            {
                tLayout.RowCount = tLayout.Rows.Count;
                tLayout.Height = currentY - tLayout.Y;
                if (tLayout.Rows.Count > 0) currentPage.Blocks.Add(tLayout);
                currentPage = newPage();

                tLayout = new TableLayout
                {
                    X = currentPage.MarginLeft,
                    Y = currentY,
                    Width = maxWidth,
                    ColumnCount = table.ColumnCount,
                    SourceBlockIndex = blockIndex
                };
            }

            // Cell and line Y values are set here, after the break check, because currentY may
            // have moved to the new page's top margin.
            foreach (var c in rowCells)
            {
                c.Y = currentY;
                c.Height = rowH;
                foreach (var ln in c.Lines)
                {
                    ln.Y += currentY;
                    foreach (var run in ln.Runs) run.Y = ln.Y;
                }
            }

            tLayout.Rows.Add(rowCells);
            currentY += rowH;
        }

        if (tLayout.Rows.Count > 0)
        {
            tLayout.RowCount = tLayout.Rows.Count;
            tLayout.Height = currentY - tLayout.Y;
            currentPage.Blocks.Add(tLayout);
        }

        // A 12 px gap follows the table; unlike a paragraph, no page check comes after it.
        currentY += 12;
        return currentPage;
    }

    /// <summary>
    /// Explicit widths are converted to pixels and scaled down in proportion only when their sum
    /// exceeds the available width, never up; 300 and 600 px in 600 px become 200 and 400. Without
    /// explicit widths the space is split equally by ColumnCount. The list may be shorter or longer
    /// than the column count.
    /// </summary>
    private static List<double> ComputeTableColumnWidths(WordTableModel table, double maxWidth)
    {
        var list = new List<double>();
        if (table.ColumnWidthsPt.Count > 0)
        {
            foreach (double wPt in table.ColumnWidthsPt)
                list.Add(wPt * PtToPx);

            double s = list.Sum();
            if (s > maxWidth && s > 0)
            {
                double factor = maxWidth / s;
                for (int i = 0; i < list.Count; i++)
                    list[i] *= factor;
            }
            return list;
        }

        double colSize = maxWidth / Math.Max(1, table.ColumnCount);
        for (int i = 0; i < table.ColumnCount; i++) list.Add(colSize);
        return list;
    }

    private static PageLayout LayoutShape(WordShapeModel shape, int idx, PageLayout currentPage, ref double currentY, Func<PageLayout> newPage)
    {
        // EMUs to pixels at 914400 EMUs and 96 px per inch, so 914400 EMUs becomes 96 px.
        double w = (shape.WidthEmu / 914400.0) * 96.0;
        double h = (shape.HeightEmu / 914400.0) * 96.0;

        // The shape moves whole to a new page only when it would overflow a page that already has
        // blocks; its width is not limited to the margins.
        if (currentY + h > currentPage.Height - currentPage.MarginBottom && currentPage.Blocks.Count > 0)
        {
            currentPage = newPage();
        }

        currentPage.Blocks.Add(new ShapeLayout
        {
            ShapeType = shape.ShapeType,
            X = currentPage.MarginLeft,
            Y = currentY,
            Width = w,
            Height = h,
            FillColorHex = shape.FillColorHex,
            OutlineColorHex = shape.OutlineColorHex,
            OutlineWidthPt = shape.OutlineWidthPt,
            Text = shape.Text,
            TextColorHex = shape.TextColorHex,
            FontSizePt = shape.FontSizePt,
            SourceBlockIndex = idx
        });

        currentY += (h + 12);
        return currentPage;
    }

    private static PageLayout LayoutImage(WordImageModel img, int idx, PageLayout currentPage, ref double currentY, Func<PageLayout> newPage)
    {
        double w = (img.WidthEmu / 914400.0) * 96.0;
        double h = (img.HeightEmu / 914400.0) * 96.0;

        double maxW = currentPage.Width - currentPage.MarginLeft - currentPage.MarginRight;
        // An image wider than the content area is scaled down to the content width with its aspect
        // ratio kept: 800 by 400 px in 600 px becomes 600 by 300.
        if (w > maxW && w > 0)
        {
            double f = maxW / w;
            w = maxW;
            h *= f;
        }

        if (currentY + h > currentPage.Height - currentPage.MarginBottom && currentPage.Blocks.Count > 0)
        {
            currentPage = newPage();
        }

        currentPage.Blocks.Add(new ImageLayout
        {
            ImageData = img.ImageData,
            ContentType = img.ContentType,
            X = currentPage.MarginLeft,
            Y = currentY,
            Width = w,
            Height = h,
            SourceBlockIndex = idx
        });

        currentY += (h + 12);
        return currentPage;
    }

    private static PageLayout LayoutWordArt(WordWordArtModel wa, int idx, PageLayout currentPage, ref double currentY, Func<PageLayout> newPage)
    {
        double fontPx = wa.FontSizePt * PtToPx;
        // Empty text is measured with a placeholder word so the box has a size, but the layout
        // keeps the original text.
        string txt = string.IsNullOrEmpty(wa.Text) ? "WordArt" : wa.Text;

        var meas = TextMeasurer.MeasureText(txt, wa.FontFamily, fontPx, TextWeightKind.ExtraBold, TextSlantKind.Normal);
        // Adds 20 px of padding and sets a minimum width of 100 px; the box may still be wider
        // than the content area, because alignment never moves it left of the margin.
        double w = Math.Max(meas.Width + 20, 100);
        double h = meas.Height + 20;

        double maxW = currentPage.Width - currentPage.MarginLeft - currentPage.MarginRight;
        if (currentY + h > currentPage.Height - currentPage.MarginBottom && currentPage.Blocks.Count > 0)
        {
            currentPage = newPage();
        }

        double xPos = currentPage.MarginLeft;
        if (wa.Alignment == TextAlignmentKind.Center)
            xPos += Math.Max(0, (maxW - w) / 2);
        else if (wa.Alignment == TextAlignmentKind.Right)
            xPos += Math.Max(0, maxW - w);

        currentPage.Blocks.Add(new WordArtLayout
        {
            Text = wa.Text,
            Preset = wa.Preset,
            FontSizePt = wa.FontSizePt,
            FontFamily = wa.FontFamily,
            FillColorHex = wa.FillColorHex,
            OutlineColorHex = wa.OutlineColorHex,
            OutlineThicknessPt = wa.OutlineThicknessPt,
            HasShadow = wa.HasShadow,
            Alignment = wa.Alignment,
            X = xPos,
            Y = currentY,
            Width = w,
            Height = h,
            SourceBlockIndex = idx
        });

        currentY += (h + 16);
        return currentPage;
    }

    /// <summary>
    /// Superscript and subscript are measured at 65% of the font size, and the measured height is
    /// divided by the same factor so the line keeps its full-size height: a measured 10 px gives
    /// about 15.4 px. The fallback family is used only for measuring, and the result keeps the
    /// run's own family even when it is blank.
    /// </summary>
    private static RunLayout MeasureRunText(WordRunModel run, string text, double x, double y, int runIndex, int charStart)
    {
        double fontSizeMul = (run.VerticalScript != VerticalScriptKind.None) ? 0.65 : 1.0;
        double fontPx = run.FontSizePt * fontSizeMul * PtToPx;

        var weight = run.IsBold ? TextWeightKind.Bold : TextWeightKind.Normal;
        var slant = run.IsItalic ? TextSlantKind.Italic : TextSlantKind.Normal;
        string fam = string.IsNullOrWhiteSpace(run.FontFamily) ? "Yu Gothic UI" : run.FontFamily;

        var meas = TextMeasurer.MeasureText(text, fam, fontPx, weight, slant);

        return new RunLayout
        {
            X = x,
            Y = y,
            Width = string.IsNullOrEmpty(text) ? 0 : meas.Width,
            Height = meas.Height / fontSizeMul,
            Text = text,
            FontFamily = run.FontFamily,
            FontSizePt = run.FontSizePt,
            IsBold = run.IsBold,
            IsItalic = run.IsItalic,
            Underline = run.Underline,
            IsStrikeThrough = run.IsStrikeThrough,
            TextColorHex = run.TextColorHex,
            HighlightColorHex = run.HighlightColorHex,
            VerticalScript = run.VerticalScript,
            HyperlinkUrl = run.HyperlinkUrl,
            SourceRunIndex = runIndex,
            SourceCharStart = charStart
        };
    }
}
