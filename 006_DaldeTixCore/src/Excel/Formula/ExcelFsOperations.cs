using DaldeTix.Core.Common;

namespace DaldeTix.Core.Excel.Formula;
