// Stand-in replacement for DevExpress (Spreadsheet) written for PeldeLia from its callers: only the members PeldeLia calls.
// Ranges and cells use zero-based row and column indexes over a ClosedXML worksheet.
using System;
using ClosedXML.Excel;

namespace DevExpress.Spreadsheet
{
	public enum SpreadsheetHorizontalAlignment
	{
		Right
	}

	public class CellRange
	{
		internal Worksheet Owner { get; }

		internal int Top { get; }

		internal int Left { get; }

		internal int Bottom { get; }

		internal int Right { get; }

		internal CellRange(Worksheet sheet, int top, int left, int bottom, int right)
		{
			Owner = sheet;
			Top = Math.Min(top, bottom);
			Bottom = Math.Max(top, bottom);
			Left = Math.Min(left, right);
			Right = Math.Max(left, right);
		}

		internal IXLRange XLRange => Owner.Sheet.Range(Top + 1, Left + 1, Bottom + 1, Right + 1);

		/// <summary>Empties the cells: values and formats.</summary>
		public void Clear()
		{
			XLRange.Clear(XLClearOptions.All);
		}

		/// <summary>
		/// Copies the source's values and formats into this range from its top left cell. A single source cell fills
		/// the whole range.
		/// </summary>
		public void CopyFrom(CellRange source)
		{
			var sourceRange = source.XLRange;
			if (source.Top == source.Bottom && source.Left == source.Right)
			{
				var sourceCell = sourceRange.FirstCell();
				foreach (var cell in XLRange.Cells(false))
					cell.CopyFrom(sourceCell);
			}
			else
			{
				Owner.Sheet.Cell(Top + 1, Left + 1).CopyFrom(sourceRange);
			}
		}
	}

	public class Cell : CellRange
	{
		internal Cell(Worksheet sheet, int rowIndex, int columnIndex)
			: base(sheet, rowIndex, columnIndex, rowIndex, columnIndex)
		{
		}

		internal IXLCell XLCell => Owner.Sheet.Cell(Top + 1, Left + 1);

		public int RowIndex => Top;

		public int ColumnIndex => Left;

		public Worksheet Worksheet => Owner;

		/// <summary>The width of the cell's column, in characters of the default font.</summary>
		public double ColumnWidth
		{
			get => Owner.Sheet.Column(Left + 1).Width;
			set => Owner.Sheet.Column(Left + 1).Width = value;
		}

		public string NumberFormat
		{
			set => XLCell.Style.NumberFormat.Format = value;
		}

		public Alignment Alignment => new Alignment(this);

		public CellValue Value
		{
			get => new CellValue(XLCell.Value);
			set => XLCell.Value = value.Value;
		}
	}

	public class Alignment
	{
		private readonly Cell _cell;

		internal Alignment(Cell cell)
		{
			_cell = cell;
		}

		public SpreadsheetHorizontalAlignment Horizontal
		{
			set => _cell.XLCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
		}
	}

	/// <summary>
	/// A cell's value: a number, a date and time, a time span (kept as days, as spreadsheets do) or a text.
	/// </summary>
	public struct CellValue
	{
		internal XLCellValue Value { get; }

		internal CellValue(XLCellValue value)
		{
			Value = value;
		}

		/// <summary>The text of a text value; null for any other kind.</summary>
		public string TextValue => Value.IsText ? Value.GetText() : null;

		public static implicit operator CellValue(double value) => new CellValue(value);

		public static implicit operator CellValue(DateTime value) => new CellValue(value);

		public static implicit operator CellValue(TimeSpan value) => new CellValue(value);

		public static implicit operator CellValue(string value) => new CellValue(value == null ? Blank.Value : (XLCellValue)value);
	}
}
