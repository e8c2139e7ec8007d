/*
 * Reads and writes PowerPoint 97-2003 binary files as a PresentationModel, working on the
 * "PowerPoint Document" stream inside an OLE2 compound file. Loading walks the record tree with
 * explicit stacks: ParseContainer finds the document atom, slides and notes, ParseSlideContainer
 * descends into drawing containers, ParseEscherShape turns each shape container into a
 * SlideShapeModel, and ExtractAllTextsInRange gathers text atoms. Saving builds the same nesting
 * from the inside out through WrapRecord, which adds the 8-byte record header the readers parse.
 * Notes are matched to slides by position, and shape positions convert between master units and a
 * 960×540 canvas in both directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using DaldeTix.Core.Common;
using DaldeTix.Core.Models;

namespace DaldeTix.Core.PowerPoint
{
    /// <summary>
    /// PPT (PowerPoint 97-2003) バイナリ形式向けの OLE2 / PPDrawing ストレージ操作サービス。
    /// </summary>
    public sealed class PptBinaryService
    {
        #region ─── バイナリ Office Art / PowerPoint レコードタグ定義 ───
        /// <summary>
        /// Record type values compared against the 16-bit type field at offset 2 of each 8-byte
        /// record header; the same values are written back by the save path.
        /// </summary>
        private const ushort RtDocument          = 0x03E8; // 1000: ドキュメント階層
        private const ushort RtDocumentAtom      = 0x03E9; // 1001: ドキュメントアトム（スライドサイズ等）
        private const ushort RtSlide             = 0x03EE; // 1006: スライド階層
        private const ushort RtNotes             = 0x03F0; // 1008: ノート階層
        private const ushort RtPPDrawing         = 0x040C; // 1036: PPDrawing 階層
        private const ushort RtTextHeaderAtom    = 0x0F9F; // 3999: テキストヘッダアトム
        private const ushort RtTextCharsAtom     = 0x0FA0; // 4000: テキスト文字列アトム（UTF-16LE）
        private const ushort RtTextBytesAtom     = 0x0FA8; // 4008: テキスト文字列アトム（MBCS）

        // Escher / Office Art レコード
        private const ushort RtEscherDgContainer   = 0xF002; // 61442: Drawing Container
        private const ushort RtEscherSpgrContainer = 0xF003; // 61443: Shape Group Container
        private const ushort RtEscherSpContainer   = 0xF004; // 61444: Shape Container
        private const ushort RtEscherSp            = 0xF00A; // 61450: Shape atom (type, id, flags)
        private const ushort RtEscherOpt           = 0xF00B; // 61451: Properties (fill color)
        private const ushort RtEscherClientAnchor  = 0xF010; // 61456: Client Anchor (left, top, right, bottom)
        private const ushort RtEscherClientTextbox = 0xF00D; // 61453: Client Textbox wrapper
        #endregion

        #region ─── 読込（バイナリ PPT 解析） ───
        public PresentationModel LoadPresentation(string filePath)
        {
            var model = new PresentationModel();
            // The model starts with no slides, so a missing file or a buffer without an OLE2
            // header returns an empty slide list rather than a placeholder.
            model.Slides.Clear();

            if (!File.Exists(filePath))
                return model;

            byte[] buffer = File.ReadAllBytes(filePath);
            if (!Ole2CompoundFile.IsOle2Header(buffer))
                return model;

            var ole = Ole2CompoundFile.Open(buffer);
            model.Title = Path.GetFileNameWithoutExtension(filePath);

            // 1. サマリー情報
            var sumInfo = OlePropertySetHelper.ReadSummaryInfo(ole.GetStream("SummaryInformation") ?? ole.GetStream("\u0005SummaryInformation"));
            if (!string.IsNullOrWhiteSpace(sumInfo.Title))
                model.Title = sumInfo.Title;

            // 2. バイナリ "PowerPoint Document" ストリームを解析
            byte[]? pptData = ole.GetStream("PowerPoint Document");
            // Fewer than 8 bytes cannot hold even one record header, so a single placeholder slide
            // is returned instead of parsing.
            if (pptData == null || pptData.Length < 8)
            {
                model.Slides.Add(new SlideModel { Title = "スライド 1" });
                return model;
            }

            var notesTexts = new List<string>();
            ParseContainer(pptData, 0, pptData.Length, model, notesTexts);

            // 読込したノートをスライドに再バインド
            for (int i = 0; i < model.Slides.Count && i < notesTexts.Count; i++)
            {
                // Notes are paired with slides by index only; surplus notes or surplus slides are
                // left as they are.
                model.Slides[i].Notes = notesTexts[i];
            }

            if (model.Slides.Count == 0)
                model.Slides.Add(new SlideModel { Title = "スライド 1" });

            return model;
        }

        /// <summary>
        /// Walks records breadth of a range at a time using a stack of (start, end) ranges instead
        /// of recursion, so deep nesting cannot overflow the call stack.
        /// </summary>
        private static void ParseContainer(byte[] data, int start, int end, PresentationModel model, List<string> notesTexts)
        {
            var pending = new Stack<(int Pos, int End)>();
            pending.Push((start, end));
            while (pending.Count > 0)
            {
            var (pos, rangeEnd) = pending.Pop();
            while (pos + 8 <= rangeEnd)
            {
                ushort recVer = (ushort)(BitConverter.ToUInt16(data, pos) & 0x0F);
                ushort recType = BitConverter.ToUInt16(data, pos + 2);
                uint recLen = BitConverter.ToUInt32(data, pos + 4);
                pos += 8;

                // pos + recLen is computed as long, so an oversized length is clamped to the range
                // end instead of wrapping; e.g. pos 100, recLen 0xFFFFFFFF, rangeEnd 500 gives
                // recEnd 500.
                int recEnd = (int)Math.Min(rangeEnd, pos + recLen);

                // The atom needs at least 8 payload bytes; its first two Int32 values are width
                // and height in master units, divided by 8 to get points, e.g. 5760 gives 720 pt.
                if (recType == RtDocumentAtom && pos + 8 <= recEnd)
                {
                    int slideW = BitConverter.ToInt32(data, pos);
                    int slideH = BitConverter.ToInt32(data, pos + 4);
                    if (slideW > 0 && slideH > 0)
                    {
                        model.SlideWidthPt = slideW / 8.0;
                        model.SlideHeightPt = slideH / 8.0;
                    }
                }
                else if (recType == RtSlide)
                {
                    // スライド階層の発見
                    var slide = new SlideModel { Title = $"スライド {model.Slides.Count + 1}" };
                    // Slide size must already be known here because anchors are scaled with it,
                    // which holds when the document atom precedes the slides as the save path
                    // writes it.
                    ParseSlideContainer(data, pos, recEnd, slide, model.SlideWidthPt, model.SlideHeightPt);
                    if (slide.Shapes.Count > 0 && !string.IsNullOrWhiteSpace(slide.Shapes[0].Text))
                    {
                        string txt = slide.Shapes[0].Text.Trim();
                        // A shape text of 30 characters becomes its first 20 plus "...", while 20
                        // characters or fewer are kept whole.
                        slide.Title = txt.Length > 20 ? txt[..20] + "..." : txt;
                    }
                    model.Slides.Add(slide);
                }
                else if (recType == RtNotes && !IsNotesMaster(data, pos, recEnd))
                {
                    var sb = new System.Text.StringBuilder();
                    ExtractAllTextsInRange(data, pos, recEnd, sb);
                    notesTexts.Add(sb.ToString().Trim());
                }
                else if (recVer == 0xF) // ContainerTypeを持つ場合は再帰的に探索
                {
                    // The remaining siblings are pushed first and the child range last, so the
                    // child is popped next and records are still visited in file order, which
                    // keeps slide and notes order aligned for index pairing.
                    pending.Push((recEnd, rangeEnd));
                    pending.Push((pos, recEnd));
                    // The current range's loop stops here because its rest has just been queued on
                    // the stack.
                    break;
                }

                pos = recEnd;
            }
            }
        }

        /// <summary>
        /// NotesAtom の slideIdRef が 0（仕様）またはマスター ID（0x80000000 以上）ならノートマスター。スライドのノートとして数えない
        /// </summary>
        private static bool IsNotesMaster(byte[] data, int pos, int end)
        {
            // Only inspects the first child record of the notes container; if it is not type
            // 0x03F1 or too short, the container is treated as ordinary notes.
            if (pos + 12 > end || BitConverter.ToUInt16(data, pos + 2) != 0x03F1) return false;
            uint slideIdRef = BitConverter.ToUInt32(data, pos + 8);
            return slideIdRef == 0 || slideIdRef >= 0x80000000;
        }

        /// <summary>
        /// Same stack walk as ParseContainer, but drawing containers are always descended and each
        /// shape container is parsed as a whole rather than entered.
        /// </summary>
        private static void ParseSlideContainer(byte[] data, int start, int end, SlideModel slide, double slideWpt, double slideHpt)
        {
            var pending = new Stack<(int Pos, int End)>();
            pending.Push((start, end));
            while (pending.Count > 0)
            {
            var (pos, rangeEnd) = pending.Pop();
            while (pos + 8 <= rangeEnd)
            {
                ushort recVer = (ushort)(BitConverter.ToUInt16(data, pos) & 0x0F);
                ushort recType = BitConverter.ToUInt16(data, pos + 2);
                uint recLen = BitConverter.ToUInt32(data, pos + 4);
                pos += 8;

                int recEnd = (int)Math.Min(rangeEnd, pos + recLen);

                // These containers are opened explicitly by type; the shape container check comes
                // before the generic version-0xF branch so shapes are not descended into as plain
                // containers.
                if (recType == RtPPDrawing || recType == RtEscherDgContainer || recType == RtEscherSpgrContainer)
                {
                    pending.Push((recEnd, rangeEnd));
                    pending.Push((pos, recEnd));
                    break;
                }
                else if (recType == RtEscherSpContainer)
                {
                    var shape = ParseEscherShape(data, pos, recEnd, slideWpt, slideHpt);
                    if (shape != null) slide.Shapes.Add(shape);
                }
                else if (recVer == 0xF)
                {
                    pending.Push((recEnd, rangeEnd));
                    pending.Push((pos, recEnd));
                    break;
                }

                pos = recEnd;
            }
            }
        }

        private static SlideShapeModel? ParseEscherShape(byte[] data, int start, int end, double slideWpt, double slideHpt)
        {
            // Defaults apply when the shape has no shape atom, property record or text: a
            // transparent text box with black text.
            var sm = new SlideShapeModel { ShapeKind = ShapeKind.TextBox, FillColorHex = "Transparent", TextColorHex = "000000" };
            bool isTextBox = false;
            bool hasAnchor = false;

            var textBuilder = new System.Text.StringBuilder();

            int pos = start;
            while (pos + 8 <= end)
            {
                // The upper 12 bits of the first header word hold the instance; for the shape atom
                // it is the shape type, for the property record the property count.
                ushort recInst = (ushort)(BitConverter.ToUInt16(data, pos) >> 4);
                ushort recType = BitConverter.ToUInt16(data, pos + 2);
                uint recLen = BitConverter.ToUInt32(data, pos + 4);
                pos += 8;

                int recEnd = (int)Math.Min(end, pos + recLen);

                if (recType == RtEscherSp)
                {
                    // Instance 3 maps to an ellipse; 1 and 0xCA map to a text box, which is also
                    // the value the writer emits for non-ellipse shapes.
                    if (recInst == 0x3) sm.ShapeKind = ShapeKind.Ellipse;
                    else if (recInst == 0x1 || recInst == 0xCA) sm.ShapeKind = ShapeKind.TextBox;
                }
                else if (recType == RtEscherOpt)
                {
                    ParseEscherOpt(data, pos, recEnd, recInst, sm);
                }
                else if (recType == RtEscherClientAnchor)
                {
                    if ((recEnd - pos) >= 8)
                    {
                        hasAnchor = true;
                        // Anchor fields are read in the order top, left, right, bottom as signed
                        // 16-bit master units, matching the order the writer stores them.
                        short top = BitConverter.ToInt16(data, pos);
                        short left = BitConverter.ToInt16(data, pos + 2);
                        short right = BitConverter.ToInt16(data, pos + 4);
                        short bottom = BitConverter.ToInt16(data, pos + 6);

                        // Scales master units to the 960×540 canvas; with a 720 pt width, scaleW
                        // is 960 / 5760, so left 1440 becomes 240. Math.Max keeps the divisor at
                        // least 1 when the size is zero.
                        double scaleW = 960.0 / Math.Max(1.0, slideWpt * 8.0);
                        double scaleH = 540.0 / Math.Max(1.0, slideHpt * 8.0);

                        sm.Left = Math.Max(0, left * scaleW);
                        sm.Top = Math.Max(0, top * scaleH);
                        // Width and height are floored at 40 and 30, and left and top at 0, so
                        // inverted or tiny anchors still give a visible shape.
                        sm.Width = Math.Max(40, (right - left) * scaleW);
                        sm.Height = Math.Max(30, (bottom - top) * scaleH);
                    }
                }
                else if (recType == RtEscherClientTextbox)
                {
                    isTextBox = true;
                    ExtractAllTextsInRange(data, pos, recEnd, textBuilder);
                }

                pos = recEnd;
            }

            sm.Text = textBuilder.ToString().Trim();

            // A shape with neither text box nor anchor is dropped, and so is one with no text and
            // no fill.
            if (!isTextBox && !hasAnchor) return null; // Invalid shape
            if (string.IsNullOrEmpty(sm.Text) && sm.FillColorHex == "Transparent") return null;

            return sm;
        }

        /// <summary>
        /// count is the property-record instance; reading also stops once fewer than 6 bytes
        /// remain, whichever comes first.
        /// </summary>
        private static void ParseEscherOpt(byte[] data, int pos, int end, ushort count, SlideShapeModel sm)
        {
            for (int i = 0; i < count; i++)
            {
                if (pos + 6 > end) break;
                ushort opId = BitConverter.ToUInt16(data, pos);
                uint opVal = BitConverter.ToUInt32(data, pos + 2);
                pos += 6;

                // Only the low 14 bits identify the property; the top two bits are flags and are
                // ignored.
                ushort id = (ushort)(opId & 0x3FFF);
                if (id == 0x0181) // Fill Color (OfficeArtFRGB)
                {
                    // The value stores red in the lowest byte, so 0x00332211 yields "112233".
                    byte red = (byte)(opVal & 0xFF);
                    byte green = (byte)((opVal >> 8) & 0xFF);
                    byte blue = (byte)((opVal >> 16) & 0xFF);
                    sm.FillColorHex = $"{red:X2}{green:X2}{blue:X2}";
                }
            }
        }

        /// <summary>
        /// 指定された Escher 範囲から該当する再帰的な TextChars / TextBytes を余さず収集して結合
        /// </summary>
        private static void ExtractAllTextsInRange(byte[] data, int start, int end, System.Text.StringBuilder sb)
        {
            // Container headers are skipped with continue so their children are scanned in place,
            // which collects text atoms at any depth without a stack.
            int pos = start;
            while (pos + 8 <= end)
            {
                ushort recVer = (ushort)(BitConverter.ToUInt16(data, pos) & 0x0F);
                ushort recType = BitConverter.ToUInt16(data, pos + 2);
                uint recLen = BitConverter.ToUInt32(data, pos + 4);
                pos += 8;
                int recEnd = (int)Math.Min(end, pos + recLen);

                if (recVer == 0xF) continue; // コンテナは中身を続けて走査

                if (recType == RtTextCharsAtom && recEnd > pos)
                {
                    string s = System.Text.Encoding.Unicode.GetString(data, pos, recEnd - pos).Replace('\r', '\n');
                    // Each new atom after existing text starts on a new line, and carriage returns
                    // inside atoms become line feeds.
                    if (sb.Length > 0) sb.AppendLine();
                    sb.Append(s);
                }
                else if (recType == RtTextBytesAtom && recEnd > pos)
                {
                    // Byte-string text atoms are decoded with the encoding returned by
                    // EncodingInit.GetCp932.
                    string s = EncodingInit.GetCp932().GetString(data, pos, recEnd - pos).Replace('\r', '\n');
                    if (sb.Length > 0) sb.AppendLine();
                    sb.Append(s);
                }

                pos = recEnd;
            }
        }
        #endregion

        #region ─── 保存（バイナリ PPT 生成） ───
        public void SavePresentation(PresentationModel model, string filePath)
        {
            using var msDoc = new MemoryStream();

            // 1. DocumentAtom (スライドサイズ)
            var docAtomData = new byte[40];
            // Points are multiplied by 8 to get master units, the inverse of the division on load;
            // the rest of the 40-byte payload stays zero.
            BitConverter.GetBytes((int)(model.SlideWidthPt * 8.0)).CopyTo(docAtomData, 0);  // slide width in master units
            BitConverter.GetBytes((int)(model.SlideHeightPt * 8.0)).CopyTo(docAtomData, 4); // slide height in master units
            byte[] docAtom = WrapRecord(0, 0, RtDocumentAtom, docAtomData);
            msDoc.Write(docAtom, 0, docAtom.Length);

            // 2. 各スライドまたはノート
            foreach (var slide in model.Slides)
            {
                byte[] slideRec = BuildSlideRecord(slide, model.SlideWidthPt, model.SlideHeightPt);
                msDoc.Write(slideRec, 0, slideRec.Length);

                // ノートの無いスライドにも空のノートを書く（読込はノートを並び順でスライドに戻す）
                byte[] notesRec = BuildNotesRecord(slide.Notes);
                msDoc.Write(notesRec, 0, notesRec.Length);
            }

            // Document全体レコード
            byte[] docPayload = msDoc.ToArray();
            // Version 0xF marks the document record as a container, which is what lets
            // ParseContainer descend into it on load.
            byte[] documentRec = WrapRecord(0xF, 0, RtDocument, docPayload);

            // OLE2 コンテナ作成
            var compound = new Ole2CompoundFile();
            compound.SetStream("PowerPoint Document", documentRec);
            // The title is stored in the summary stream, where LoadPresentation reads it back in
            // preference to the file name.
            compound.SetStream("SummaryInformation", OlePropertySetHelper.BuildSummaryInfo(model.Title, "DaldeTix"));
            compound.Save(filePath);
        }

        /// <summary>
        /// Nests the shapes as shape group inside drawing inside PPDrawing inside slide, the chain
        /// ParseSlideContainer descends through on load.
        /// </summary>
        private static byte[] BuildSlideRecord(SlideModel slide, double slideWpt, double slideHpt)
        {
            using var msShapes = new MemoryStream();
            foreach (var sh in slide.Shapes)
            {
                byte[] buf = BuildEscherShapeRecord(sh, slideWpt, slideHpt);
                msShapes.Write(buf, 0, buf.Length);
            }

            byte[] spgr = WrapRecord(0xF, 0, RtEscherSpgrContainer, msShapes.ToArray());
            byte[] dg = WrapRecord(0xF, 0, RtEscherDgContainer, spgr);
            byte[] pp = WrapRecord(0xF, 0, RtPPDrawing, dg);
            return WrapRecord(0xF, 0, RtSlide, pp);
        }

        private static byte[] BuildNotesRecord(string notes)
        {
            // Notes are always written as UTF-16 text atoms, so an empty string gives a TextChars
            // atom with zero length, which the reader skips.
            byte[] textBytes = System.Text.Encoding.Unicode.GetBytes(notes);
            byte[] textAtom = WrapRecord(0, 0, RtTextCharsAtom, textBytes);
            return WrapRecord(0xF, 0, RtNotes, textAtom);
        }

        private static byte[] BuildEscherShapeRecord(SlideShapeModel sh, double slideWpt, double slideHpt)
        {
            using var ms = new MemoryStream();

            // Shape Atom (type, id, flags)
            byte[] spData = new byte[8];
            // Fixed header values are written for every shape; the reader only looks at the shape
            // atom's instance, not its payload.
            BitConverter.GetBytes((uint)0x0401).CopyTo(spData, 0);
            BitConverter.GetBytes((uint)0xA00).CopyTo(spData, 4);
            ushort shapeType = sh.ShapeKind == ShapeKind.Ellipse ? (ushort)3 : (ushort)202;
            byte[] spAtom = WrapRecord(2, shapeType, RtEscherSp, spData);
            ms.Write(spAtom, 0, spAtom.Length);

            // OPT (fill color)
            if (!string.Equals(sh.FillColorHex, "Transparent", StringComparison.OrdinalIgnoreCase)
                && uint.TryParse(sh.FillColorHex?.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgb))
            {
                // Swaps the byte order from RRGGBB to the stored layout with red lowest, e.g.
                // "112233" becomes 0x332211, the inverse of ParseEscherOpt.
                uint frgb = ((rgb >> 16) & 0xFF) | (rgb & 0xFF00) | ((rgb & 0xFF) << 16);
                byte[] optData = new byte[6];
                BitConverter.GetBytes((ushort)0x0181).CopyTo(optData, 0);
                BitConverter.GetBytes(frgb).CopyTo(optData, 2);
                // Instance 1 tells the reader there is exactly one property entry in the 6-byte
                // payload.
                byte[] optRec = WrapRecord(3, 1, RtEscherOpt, optData);
                ms.Write(optRec, 0, optRec.Length);
            }

            // ClientAnchor (left, top, right, bottom)
            byte[] anchorData = new byte[8];
            // キャンバス (960×540) → マスター単位（読込時の換算と対にする）
            double scaleW = slideWpt * 8.0 / 960.0, scaleH = slideHpt * 8.0 / 540.0;
            // The canvas-to-master scale is the reciprocal of the load scale; with a 720 pt width
            // scaleW is 6, so left 240 becomes 1440. The short cast drops fractions.
            BitConverter.GetBytes((short)(sh.Top * scaleH)).CopyTo(anchorData, 0);
            BitConverter.GetBytes((short)(sh.Left * scaleW)).CopyTo(anchorData, 2);
            BitConverter.GetBytes((short)((sh.Left + sh.Width) * scaleW)).CopyTo(anchorData, 4);
            BitConverter.GetBytes((short)((sh.Top + sh.Height) * scaleH)).CopyTo(anchorData, 6);
            byte[] anchorRec = WrapRecord(0, 0, RtEscherClientAnchor, anchorData);
            ms.Write(anchorRec, 0, anchorRec.Length);

            // ClientTextbox (text)
            if (!string.IsNullOrEmpty(sh.Text))
            {
                // A text header atom with a zero payload precedes the characters; the reader
                // ignores it and only collects the TextChars atom.
                byte[] txHeader = WrapRecord(0, 0, RtTextHeaderAtom, BitConverter.GetBytes((uint)0));
                byte[] txChars = WrapRecord(0, 0, RtTextCharsAtom, System.Text.Encoding.Unicode.GetBytes(sh.Text));
                byte[] txBoxPayload = new byte[txHeader.Length + txChars.Length];
                System.Buffer.BlockCopy(txHeader, 0, txBoxPayload, 0, txHeader.Length);
                System.Buffer.BlockCopy(txChars, 0, txBoxPayload, txHeader.Length, txChars.Length);

                byte[] txBox = WrapRecord(0xF, 0, RtEscherClientTextbox, txBoxPayload);
                ms.Write(txBox, 0, txBox.Length);
            }

            // Shape atom, optional fill, anchor and optional text box are wrapped in one shape
            // container, each shape producing one SlideShapeModel when read back.
            return WrapRecord(0xF, 0, RtEscherSpContainer, ms.ToArray());
        }

        /// <summary>
        /// Builds header and payload in one array: version in the low 4 bits and instance in the
        /// upper 12 bits of the first word, e.g. version 3 instance 1 gives 0x0013, then type and
        /// payload length.
        /// </summary>
        private static byte[] WrapRecord(ushort recVer, ushort recInst, ushort recType, byte[] payload)
        {
            byte[] header = new byte[8 + payload.Length];
            BitConverter.GetBytes((ushort)((recVer & 0x0F) | (recInst << 4))).CopyTo(header, 0);
            BitConverter.GetBytes(recType).CopyTo(header, 2);
            BitConverter.GetBytes((uint)payload.Length).CopyTo(header, 4);
            System.Buffer.BlockCopy(payload, 0, header, 8, payload.Length);
            return header;
        }
        #endregion
    }
}
