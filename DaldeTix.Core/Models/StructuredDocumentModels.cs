/*
 * Shared kinds for documents, save outcomes, cell data, alignment, slide layouts and shapes, plus
 * an undo contract. Many enums add alias names that share an earlier value, so, for example, Excel
 * and Spreadsheet equal ExcelWorkbook. Commands implementing IUndoableCommand pair Execute with an
 * Undo that reverses it.
 */
namespace DaldeTix.Core.Models;

public enum DocumentKind { WordDocument, ExcelWorkbook, PowerPointPresentation, Word = WordDocument, Spreadsheet = ExcelWorkbook, Excel = ExcelWorkbook, Slide = PowerPointPresentation, PowerPoint = PowerPointPresentation }
public enum SaveResultKind { Success, FileNotFound, InvalidFormat, IoError }
public enum CellDataTypeKind { String, Number, Formula, Date, Boolean }
public enum TextAlignmentKind { Left, Center, Right, Justify }
public enum SlideLayoutKind { TitleSlide, TitleAndContent, TwoContent, Blank }
public enum ShapeKind { Rectangle, RoundedRectangle, Ellipse, RightArrow, TextBox, LeftArrow, UpArrow, DownArrow, Triangle, Diamond, Pentagon, Hexagon, Star5, Line, Callout, AutoShape = TextBox, Star = Star5, ArrowRight = RightArrow, ArrowLeft = LeftArrow, ArrowDown = DownArrow, ArrowUp = UpArrow }

public interface IUndoableCommand
{
    void Execute();
    void Undo();
}
