using DaldeTix.Core.Excel;

namespace DaldeTix.Core.Models;

public enum OfficeChartKind { Column, Bar, Line, Pie, Scatter, Area }
public enum PivotSummaryKind { Sum, Average, Count, Max, Min }
