// Stand-in replacement for DevExpress (Spreadsheet) written for PeldeLia from its callers: only the members PeldeLia calls.
// A worksheet is a ClosedXML worksheet plus the DrawingML anchors (charts, text boxes) read from the loaded file.
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using DevExpress.Spreadsheet.Charts;
using DevExpress.Spreadsheet.Drawings;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using C = DocumentFormat.OpenXml.Drawing.Charts;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace DevExpress.Spreadsheet
{
	public enum SearchBy
	{
		Rows,
		Columns
	}

	public enum SearchIn
	{
		Values
	}

	public class SearchOptions
	{
		public bool MatchCase { get; set; }

		public bool MatchEntireCellContents { get; set; }

		public SearchBy SearchBy { get; set; }

		public SearchIn SearchIn { get; set; }
	}

	public class Worksheet
	{
		internal Workbook Workbook { get; }

		internal IXLWorksheet Sheet { get; }

		public string Name => Sheet.Name;

		public CellCollection Cells { get; }

		public RangeProvider Range { get; }

		public ChartCollection Charts { get; }

		public ShapeCollection Shapes { get; }

		public PictureCollection Pictures { get; }

		internal Worksheet(Workbook workbook, IXLWorksheet sheet)
		{
			Workbook = workbook;
			Sheet = sheet;
			Cells = new CellCollection(this);
			Range = new RangeProvider(this);
			Charts = new ChartCollection();
			Shapes = new ShapeCollection();
			Pictures = new PictureCollection(this);
		}

		/// <summary>
		/// Finds the cells whose displayed value holds (or, with MatchEntireCellContents, equals) the text, in row or
		/// column order. The list is taken before it is returned, so the caller may change the cells while it walks it.
		/// </summary>
		public IEnumerable<Cell> Search(string text, SearchOptions options)
		{
			var comparison = options.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			var found = Sheet.CellsUsed(XLCellsUsedOptions.Contents)
							 .Where(c => Matches(DisplayText(c), text, options.MatchEntireCellContents, comparison));
			found = options.SearchBy == SearchBy.Rows
				? found.OrderBy(c => c.Address.RowNumber).ThenBy(c => c.Address.ColumnNumber)
				: found.OrderBy(c => c.Address.ColumnNumber).ThenBy(c => c.Address.RowNumber);
			return found.Select(c => new Cell(this, c.Address.RowNumber - 1, c.Address.ColumnNumber - 1)).ToList();
		}

		private static bool Matches(string value, string text, bool entire, StringComparison comparison)
		{
			return entire ? string.Equals(value, text, comparison) : value.IndexOf(text, comparison) >= 0;
		}

		internal static string DisplayText(IXLCell cell)
		{
			try
			{
				return cell.GetFormattedString();
			}
			catch (Exception)
			{
				return cell.Value.ToString();
			}
		}

		/// <summary>
		/// Keeps a copy of each chart and text box of the sheet's drawing, in drawing order.
		/// </summary>
		internal void LoadDrawings(DrawingsPart drawingsPart)
		{
			var shapeCount = new Dictionary<string, int>();
			foreach (var anchor in drawingsPart.WorksheetDrawing.ChildElements)
			{
				var chartReference = anchor.Descendants<C.ChartReference>().FirstOrDefault();
				if (chartReference?.Id?.Value != null && drawingsPart.GetPartById(chartReference.Id.Value) is ChartPart chartPart)
				{
					Charts.Add(new Chart(this, chartReference.Id.Value, (C.ChartSpace)chartPart.ChartSpace.CloneNode(true), anchor.CloneNode(true)));
					continue;
				}
				var shape = anchor.Elements<Xdr.Shape>().FirstOrDefault();
				string name = shape?.NonVisualShapeProperties?.NonVisualDrawingProperties?.Name?.Value;
				if (name != null)
				{
					shapeCount.TryGetValue(name, out int occurrence);
					shapeCount[name] = occurrence + 1;
					Shapes.Add(new Shape(this, name, occurrence, anchor.CloneNode(true)));
				}
			}
		}

		/// <summary>
		/// Writes the edited charts and text boxes over the ones in a saved package, and removes the deleted ones.
		/// Charts are found by their relationship id, text boxes by name and occurrence.
		/// </summary>
		internal void SaveDrawings(DrawingsPart drawingsPart)
		{
			var drawing = drawingsPart.WorksheetDrawing;
			foreach (var chart in Charts.All)
			{
				var anchor = drawing.ChildElements.FirstOrDefault(a => a.Descendants<C.ChartReference>().Any(r => r.Id == chart.RelationshipId));
				if (anchor == null)
					continue;
				if (chart.Deleted)
				{
					anchor.Remove();
					drawingsPart.DeletePart(chart.RelationshipId);
				}
				else
				{
					((ChartPart)drawingsPart.GetPartById(chart.RelationshipId)).ChartSpace = (C.ChartSpace)chart.Space.CloneNode(true);
				}
			}
			foreach (var shape in Shapes.All)
			{
				var anchor = drawing.ChildElements
									.Where(a => a.Elements<Xdr.Shape>().Any(s => s.NonVisualShapeProperties?.NonVisualDrawingProperties?.Name?.Value == shape.Name))
									.ElementAtOrDefault(shape.Occurrence);
				if (anchor == null)
					continue;
				if (shape.Deleted)
					anchor.Remove();
				else
					anchor.Elements<Xdr.Shape>().First().TextBody = (Xdr.TextBody)shape.Element.TextBody?.CloneNode(true);
			}
			drawing.Save();
		}
	}

	public class CellCollection
	{
		private readonly Worksheet _sheet;

		internal CellCollection(Worksheet sheet)
		{
			_sheet = sheet;
		}

		/// <summary>Zero-based row and column.</summary>
		public Cell this[int rowIndex, int columnIndex] => new Cell(_sheet, rowIndex, columnIndex);
	}

	public class RangeProvider
	{
		private readonly Worksheet _sheet;

		internal RangeProvider(Worksheet sheet)
		{
			_sheet = sheet;
		}

		/// <summary>The block from column <paramref name="left"/>, row <paramref name="top"/> to column <paramref name="right"/>, row <paramref name="bottom"/> (zero-based).</summary>
		public CellRange FromLTRB(int left, int top, int right, int bottom)
		{
			return new CellRange(_sheet, top, left, bottom, right);
		}
	}
}
