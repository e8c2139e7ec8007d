namespace DaldeTix.Core.Excel.Formula;
