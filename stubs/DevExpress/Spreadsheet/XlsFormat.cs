// Stand-in replacement for DevExpress (Spreadsheet) written for PeldeLia from its callers.
// Binary Excel 97-2003 workbooks (.xls, .xlt) read and written through NPOI: cell values, formulas, number formats,
// horizontal alignment, bold text, column widths and merged cells. Charts cannot be carried into this format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace DevExpress.Spreadsheet
{
	internal static class XlsFormat
	{
		/// <summary>A binary workbook is an OLE compound file: it starts with D0 CF 11 E0.</summary>
		public static bool IsBinary(byte[] bytes)
		{
			return bytes.Length >= 4 && bytes[0] == 0xD0 && bytes[1] == 0xCF && bytes[2] == 0x11 && bytes[3] == 0xE0;
		}

		public static XLWorkbook Read(byte[] bytes)
		{
			var source = new HSSFWorkbook(new MemoryStream(bytes));
			var book = new XLWorkbook();
			for (int s = 0; s < source.NumberOfSheets; s++)
			{
				var sheet = source.GetSheetAt(s);
				var target = book.AddWorksheet(sheet.SheetName);
				int lastColumn = 0;
				for (int r = sheet.FirstRowNum; r <= sheet.LastRowNum; r++)
				{
					var row = sheet.GetRow(r);
					if (row == null)
						continue;
					if (row.IsFormatted || row.Height != sheet.DefaultRowHeight)
						target.Row(r + 1).Height = row.HeightInPoints;
					foreach (var cell in row.Cells)
					{
						lastColumn = Math.Max(lastColumn, cell.ColumnIndex);
						ReadCell(source, cell, target.Cell(r + 1, cell.ColumnIndex + 1));
					}
				}
				for (int c = 0; c <= lastColumn; c++)
					target.Column(c + 1).Width = sheet.GetColumnWidth(c) / 256.0;
				for (int m = 0; m < sheet.NumMergedRegions; m++)
				{
					var region = sheet.GetMergedRegion(m);
					target.Range(region.FirstRow + 1, region.FirstColumn + 1, region.LastRow + 1, region.LastColumn + 1).Merge();
				}
			}
			return book;
		}

		private static void ReadCell(HSSFWorkbook source, ICell cell, IXLCell target)
		{
			var type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
			switch (type)
			{
				case CellType.Numeric:
					target.Value = cell.NumericCellValue;
					break;

				case CellType.String:
					target.Value = cell.StringCellValue;
					break;

				case CellType.Boolean:
					target.Value = cell.BooleanCellValue;
					break;
			}
			if (cell.CellType == CellType.Formula)
				target.FormulaA1 = cell.CellFormula;
			var style = cell.CellStyle;
			string format = style.GetDataFormatString();
			if (!string.IsNullOrEmpty(format) && format != "General")
				target.Style.NumberFormat.Format = format;
			switch (style.Alignment)
			{
				case HorizontalAlignment.Left:
					target.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
					break;

				case HorizontalAlignment.Center:
					target.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
					break;

				case HorizontalAlignment.Right:
					target.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
					break;
			}
			if (style.GetFont(source).IsBold)
				target.Style.Font.Bold = true;
		}

		public static byte[] Write(XLWorkbook book)
		{
			var target = new HSSFWorkbook();
			var styles = new Dictionary<string, ICellStyle>();
			var dataFormat = target.CreateDataFormat();
			IFont boldFont = null;
			foreach (var sheet in book.Worksheets)
			{
				var targetSheet = target.CreateSheet(sheet.Name);
				int lastColumn = 0;
				foreach (var cell in sheet.CellsUsed(XLCellsUsedOptions.All))
				{
					int r = cell.Address.RowNumber - 1, c = cell.Address.ColumnNumber - 1;
					lastColumn = Math.Max(lastColumn, c);
					var row = targetSheet.GetRow(r) ?? targetSheet.CreateRow(r);
					var targetCell = row.CreateCell(c);
					string format = WriteValue(cell, targetCell);
					var alignment = cell.Style.Alignment.Horizontal;
					bool bold = cell.Style.Font.Bold;
					string key = format + "\u0001" + alignment + "\u0001" + bold;
					if (!styles.TryGetValue(key, out var style))
					{
						style = target.CreateCellStyle();
						if (format != null)
							style.DataFormat = dataFormat.GetFormat(format);
						style.Alignment = alignment == XLAlignmentHorizontalValues.Right ? HorizontalAlignment.Right
										: alignment == XLAlignmentHorizontalValues.Center ? HorizontalAlignment.Center
										: alignment == XLAlignmentHorizontalValues.Left ? HorizontalAlignment.Left
										: HorizontalAlignment.General;
						if (bold)
						{
							if (boldFont == null)
							{
								boldFont = target.CreateFont();
								boldFont.IsBold = true;
							}
							style.SetFont(boldFont);
						}
						styles[key] = style;
					}
					targetCell.CellStyle = style;
				}
				for (int c = 0; c <= lastColumn; c++)
					targetSheet.SetColumnWidth(c, (int)Math.Min(255 * 256, sheet.Column(c + 1).Width * 256));
				foreach (var merged in sheet.MergedRanges)
				{
					var address = merged.RangeAddress;
					targetSheet.AddMergedRegion(new CellRangeAddress(address.FirstAddress.RowNumber - 1, address.LastAddress.RowNumber - 1,
																	 address.FirstAddress.ColumnNumber - 1, address.LastAddress.ColumnNumber - 1));
				}
			}
			var stream = new MemoryStream();
			target.Write(stream);
			return stream.ToArray();
		}

		/// <summary>Writes the value (or formula) and returns the number format the cell needs, null for General.</summary>
		private static string WriteValue(IXLCell cell, ICell target)
		{
			string format = cell.Style.NumberFormat.Format;
			if (string.IsNullOrEmpty(format))
			{
				int id = cell.Style.NumberFormat.NumberFormatId;
				format = id > 0 ? BuiltinFormats.GetBuiltinFormat(id) : null;
			}
			var value = cell.Value;
			if (value.IsDateTime)
			{
				target.SetCellValue(value.GetDateTime().ToOADate());
				format = format ?? "m/d/yy h:mm";
			}
			else if (value.IsTimeSpan)
			{
				target.SetCellValue(value.GetTimeSpan().TotalDays);
				format = format ?? "[h]:mm:ss";
			}
			else if (value.IsNumber)
			{
				target.SetCellValue(value.GetNumber());
			}
			else if (value.IsBoolean)
			{
				target.SetCellValue(value.GetBoolean());
			}
			else if (value.IsText)
			{
				target.SetCellValue(value.GetText());
			}
			if (cell.HasFormula)
			{
				try
				{
					target.SetCellFormula(cell.FormulaA1);
				}
				catch (Exception)
				{
					// A formula NPOI cannot parse keeps its last value.
				}
			}
			return format;
		}
	}
}
