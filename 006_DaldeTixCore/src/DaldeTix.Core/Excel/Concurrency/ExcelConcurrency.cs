namespace DaldeTix.Core.Excel;
