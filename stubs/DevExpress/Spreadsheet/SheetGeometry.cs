// Stand-in replacement for DevExpress (Spreadsheet) written for PeldeLia from its callers.
// Positions on a sheet in points (1/72 inch): column widths in characters and drawing offsets in EMU are turned into
// points the same way for charts, pictures and the PDF page, so that a picture put where a chart was lands there.
using System;
using System.Linq;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace DevExpress.Spreadsheet
{
	internal struct SheetRect
	{
		public double Left;
		public double Top;
		public double Width;
		public double Height;
	}

	internal static class SheetGeometry
	{
		private const double EmuPerPoint = 12700;

		/// <summary>Width of a zero-based column: a column of w characters is w*7+5 pixels wide, 3/4 point each.</summary>
		public static double ColumnWidth(IXLWorksheet sheet, int column)
		{
			var xlColumn = sheet.Column(column + 1);
			return xlColumn.IsHidden ? 0 : Math.Truncate(xlColumn.Width * 7 + 5) * 0.75;
		}

		public static double RowHeight(IXLWorksheet sheet, int row)
		{
			var xlRow = sheet.Row(row + 1);
			return xlRow.IsHidden ? 0 : xlRow.Height;
		}

		public static double ColumnLeft(IXLWorksheet sheet, int column)
		{
			double left = 0;
			for (int c = 0; c < column; c++)
				left += ColumnWidth(sheet, c);
			return left;
		}

		public static double RowTop(IXLWorksheet sheet, int row)
		{
			double top = 0;
			for (int r = 0; r < row; r++)
				top += RowHeight(sheet, r);
			return top;
		}

		/// <summary>The zero-based column holding a position, and the position's offset in that column.</summary>
		public static int ColumnAt(IXLWorksheet sheet, double left, out double offset)
		{
			int column = 0;
			double width;
			while (left >= (width = ColumnWidth(sheet, column)) && column < XLHelper.MaxColumnNumber - 1)
			{
				left -= width;
				column++;
			}
			offset = left;
			return column;
		}

		public static int RowAt(IXLWorksheet sheet, double top, out double offset)
		{
			int row = 0;
			double height;
			while (top >= (height = RowHeight(sheet, row)) && row < XLHelper.MaxRowNumber - 1)
			{
				top -= height;
				row++;
			}
			offset = top;
			return row;
		}

		/// <summary>The rectangle a drawing anchor (two-cell, one-cell or absolute) covers.</summary>
		public static SheetRect AnchorRect(IXLWorksheet sheet, OpenXmlElement anchor)
		{
			var rect = new SheetRect();
			switch (anchor)
			{
				case Xdr.TwoCellAnchor two:
					MarkerPoint(sheet, two.FromMarker, out rect.Left, out rect.Top);
					MarkerPoint(sheet, two.ToMarker, out double right, out double bottom);
					rect.Width = right - rect.Left;
					rect.Height = bottom - rect.Top;
					break;

				case Xdr.OneCellAnchor one:
					MarkerPoint(sheet, one.FromMarker, out rect.Left, out rect.Top);
					rect.Width = (one.Extent?.Cx?.Value ?? 0) / EmuPerPoint;
					rect.Height = (one.Extent?.Cy?.Value ?? 0) / EmuPerPoint;
					break;

				case Xdr.AbsoluteAnchor absolute:
					rect.Left = (absolute.Position?.X?.Value ?? 0) / EmuPerPoint;
					rect.Top = (absolute.Position?.Y?.Value ?? 0) / EmuPerPoint;
					rect.Width = (absolute.Extent?.Cx?.Value ?? 0) / EmuPerPoint;
					rect.Height = (absolute.Extent?.Cy?.Value ?? 0) / EmuPerPoint;
					break;
			}
			return rect;
		}

		private static void MarkerPoint(IXLWorksheet sheet, OpenXmlElement marker, out double left, out double top)
		{
			left = top = 0;
			if (marker == null)
				return;
			int column = ParseInt(marker.Elements<Xdr.ColumnId>().FirstOrDefault()?.Text);
			int row = ParseInt(marker.Elements<Xdr.RowId>().FirstOrDefault()?.Text);
			left = ColumnLeft(sheet, column) + ParseInt(marker.Elements<Xdr.ColumnOffset>().FirstOrDefault()?.Text) / EmuPerPoint;
			top = RowTop(sheet, row) + ParseInt(marker.Elements<Xdr.RowOffset>().FirstOrDefault()?.Text) / EmuPerPoint;
		}

		private static int ParseInt(string text)
		{
			long.TryParse(text, out long value);
			return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, value));
		}
	}
}
