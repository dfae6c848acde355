// Stand-in replacement for DevExpress (Spreadsheet) written for PeldeLia from its callers.
// Draws a workbook on A4 PDF pages with PDFsharp, sheet after sheet: each cell's displayed text in its column and
// row, the pictures, the text boxes and the charts (a plain line plot of each series over its cells). A sheet wider
// than the page is scaled down to fit; rows go on to further pages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;
using DevExpress.Pdf;
using DevExpress.Spreadsheet.Charts;
using DevExpress.Spreadsheet.Drawings;
using DocumentFormat.OpenXml;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using A = DocumentFormat.OpenXml.Drawing;
using C = DocumentFormat.OpenXml.Drawing.Charts;

namespace DevExpress.Spreadsheet
{
	internal class WorkbookPdfRenderer
	{
		private const double Margin = 36;
		private readonly Workbook _workbook;
		private readonly Dictionary<string, XFont> _fonts = new Dictionary<string, XFont>();

		private class Item
		{
			public SheetRect Rect;
			public Action<XGraphics, XRect, double> Draw;
		}

		public WorkbookPdfRenderer(Workbook workbook)
		{
			_workbook = workbook;
		}

		public void Render(Stream stream)
		{
			StandInFonts.Install();
			var document = new PdfDocument();
			foreach (var sheet in _workbook.Worksheets)
				RenderSheet(document, sheet);
			if (document.PageCount == 0)
				document.AddPage().Size = PageSize.A4;
			document.Save(stream, false);
		}

		private XFont Font(double size, bool bold)
		{
			string key = size.ToString("R") + bold;
			if (!_fonts.TryGetValue(key, out var font))
				_fonts[key] = font = new XFont(StandInFonts.Family, Math.Max(1, size), bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
			return font;
		}

		private void RenderSheet(PdfDocument document, Worksheet sheet)
		{
			var ws = sheet.Sheet;
			var items = Drawings(sheet);
			int lastRow = ws.LastRowUsed(XLCellsUsedOptions.Contents)?.RowNumber() ?? 0;
			int lastColumn = ws.LastColumnUsed(XLCellsUsedOptions.Contents)?.ColumnNumber() ?? 0;
			if (lastRow == 0 && items.Count == 0)
				return;
			double right = Math.Max(SheetGeometry.ColumnLeft(ws, lastColumn), items.Select(i => i.Rect.Left + i.Rect.Width).DefaultIfEmpty(0).Max());
			double bottom = Math.Max(SheetGeometry.RowTop(ws, lastRow), items.Select(i => i.Rect.Top + i.Rect.Height).DefaultIfEmpty(0).Max());
			int columns = Math.Max(lastColumn, SheetGeometry.ColumnAt(ws, right, out _) + 1);
			var columnLefts = new double[columns + 1];
			for (int c = 1; c <= columns; c++)
				columnLefts[c] = columnLefts[c - 1] + SheetGeometry.ColumnWidth(ws, c - 1);

			// Every page is A4 portrait with 36-point margins, and the sheet is shrunk to the page
			// width whatever its page setup says. DevExpress lays out the pages from each
			// worksheet's print settings.
			var pageSize = new XSize(595.28, 841.89);
			double scale = Math.Min(1, (pageSize.Width - 2 * Margin) / Math.Max(1, right));
			double printableHeight = (pageSize.Height - 2 * Margin) / scale;

			int row = 0;
			double rowTop = 0;
			while (rowTop < bottom || row < lastRow)
			{
				int firstRow = row;
				double pageTop = rowTop;
				var rowTops = new List<double>();
				while ((rowTop < bottom || row < lastRow) && (row == firstRow || rowTop + SheetGeometry.RowHeight(ws, row) - pageTop <= printableHeight))
				{
					rowTops.Add(rowTop);
					rowTop += SheetGeometry.RowHeight(ws, row);
					row++;
				}
				bool lastPage = !(rowTop < bottom || row < lastRow);
				var page = document.AddPage();
				page.Width = XUnit.FromPoint(pageSize.Width);
				page.Height = XUnit.FromPoint(pageSize.Height);
				using (var graphics = XGraphics.FromPdfPage(page))
				{
					for (int r = firstRow; r < row; r++)
					{
						foreach (var cell in ws.Row(r + 1).CellsUsed(XLCellsUsedOptions.Contents))
						{
							int c = cell.Address.ColumnNumber - 1;
							if (c >= columns)
								continue;
							var rect = new XRect(Margin + columnLefts[c] * scale, Margin + (rowTops[r - firstRow] - pageTop) * scale,
												 (columnLefts[c + 1] - columnLefts[c]) * scale, SheetGeometry.RowHeight(ws, r) * scale);
							DrawCell(graphics, cell, rect, scale);
						}
					}
					foreach (var item in items.Where(i => i.Rect.Top >= pageTop && (i.Rect.Top < rowTop || lastPage)))
					{
						var rect = new XRect(Margin + item.Rect.Left * scale, Margin + (item.Rect.Top - pageTop) * scale, item.Rect.Width * scale, item.Rect.Height * scale);
						item.Draw(graphics, rect, scale);
					}
				}
			}
		}

		private void DrawCell(XGraphics graphics, IXLCell cell, XRect rect, double scale)
		{
			string text = Worksheet.DisplayText(cell).Replace("\r", "").Replace('\n', ' ');
			if (text.Length == 0)
				return;
			var style = cell.Style;
			// Only the size and boldness of the cell's font are used, and all text is drawn in one
			// family in black with no fill or borders. DevExpress draws each cell with its own
			// font, colour, fill and borders.
			var font = Font(style.Font.FontSize * scale, style.Font.Bold);
			var alignment = style.Alignment.Horizontal;
			var format = alignment == XLAlignmentHorizontalValues.Right ? XStringFormats.BottomRight
						: alignment == XLAlignmentHorizontalValues.Center || alignment == XLAlignmentHorizontalValues.CenterContinuous ? XStringFormats.BottomCenter
						: alignment == XLAlignmentHorizontalValues.General && cell.Value.IsUnifiedNumber ? XStringFormats.BottomRight
						: XStringFormats.BottomLeft;
			var inner = new XRect(rect.X + 2 * scale, rect.Y, Math.Max(0, rect.Width - 4 * scale), Math.Max(0, rect.Height - 2 * scale));
			graphics.DrawString(text, font, XBrushes.Black, inner, format);
		}

		private List<Item> Drawings(Worksheet sheet)
		{
			var ws = sheet.Sheet;
			var items = new List<Item>();
			foreach (var picture in ws.Pictures)
			{
				var offset = picture.GetOffset(XLMarkerPosition.TopLeft);
				var cell = picture.TopLeftCell.Address;
				var rect = new SheetRect
				{
					Left = SheetGeometry.ColumnLeft(ws, cell.ColumnNumber - 1) + offset.X * 0.75,
					Top = SheetGeometry.RowTop(ws, cell.RowNumber - 1) + offset.Y * 0.75,
					Width = picture.Width * 0.75,
					Height = picture.Height * 0.75
				};
				var bytes = picture.ImageStream.ToArray();
				items.Add(new Item
				{
					Rect = rect,
					Draw = (g, r, s) =>
					{
						using (var image = XImage.FromStream(new MemoryStream(bytes)))
							g.DrawImage(image, r);
					}
				});
			}
			foreach (var shape in sheet.Shapes)
			{
				string text = shape.PlainText;
				items.Add(new Item { Rect = SheetGeometry.AnchorRect(ws, shape.Anchor), Draw = (g, r, s) => DrawLines(g, text, r, 11 * s) });
			}
			for (int i = 0; i < sheet.Charts.Count; i++)
			{
				var chart = sheet.Charts[i];
				items.Add(new Item { Rect = chart.Rect, Draw = (g, r, s) => DrawChart(g, chart, r, s) });
			}
			return items;
		}

		private void DrawLines(XGraphics graphics, string text, XRect rect, double size)
		{
			var font = Font(size, false);
			double y = rect.Y + 2;
			foreach (string line in text.Split('\n'))
			{
				graphics.DrawString(line, font, XBrushes.Black, new XRect(rect.X + 2, y, rect.Width, size * 1.2), XStringFormats.TopLeft);
				y += size * 1.2;
			}
		}

		/// <summary>
		/// A plain picture of a chart: frame, title, and each series as a line over its X (or point number) and Y
		/// values, the primary series scaled on the left, the secondary ones on the right.
		/// </summary>
		private void DrawChart(XGraphics graphics, Chart chart, XRect rect, double scale)
		{
			graphics.DrawRectangle(XPens.Gray, rect);
			var titleElement = chart.ChartElement.Title;
			string title = string.Concat(titleElement?.Descendants<A.Text>().Select(t => t.Text) ?? Enumerable.Empty<string>());
			var font = Font(10 * scale, false);
			graphics.DrawString(title, Font(12 * scale, true), XBrushes.Black, new XRect(rect.X, rect.Y + 4 * scale, rect.Width, 16 * scale), XStringFormats.TopCenter);
			var plot = new XRect(rect.X + 40 * scale, rect.Y + 24 * scale, Math.Max(1, rect.Width - 80 * scale), Math.Max(1, rect.Height - 44 * scale));
			graphics.DrawRectangle(XPens.LightGray, plot);

			var secondary = chart.Group(AxisGroup.Secondary);
			var series = chart.PlotArea.Descendants().OfType<OpenXmlCompositeElement>().Where(e => e.LocalName == "ser")
							  .Select(e => new
							  {
								  Element = e,
								  Secondary = e.Parent == secondary,
								  X = Numbers(chart, (OpenXmlElement)e.GetFirstChild<C.XValues>() ?? e.GetFirstChild<C.CategoryAxisData>()),
								  Y = Numbers(chart, (OpenXmlElement)e.GetFirstChild<C.YValues>() ?? e.GetFirstChild<C.Values>())
							  }).ToList();
			var xs = series.SelectMany(s => s.X.Count == s.Y.Count ? s.X : Enumerable.Range(1, s.Y.Count).Select(v => (double)v)).ToList();
			if (xs.Count == 0)
				return;
			double xMin = xs.Min(), xMax = xs.Max();
			foreach (bool onSecondary in new[] { false, true })
			{
				var group = series.Where(s => s.Secondary == onSecondary && s.Y.Count > 0).ToList();
				if (group.Count == 0)
					continue;
				var axis = chart.Axes(onSecondary ? secondary : chart.Group(AxisGroup.Primary))
								.FirstOrDefault(a => a.GetFirstChild<C.AxisPosition>()?.Val?.Value == (onSecondary ? C.AxisPositionValues.Right : C.AxisPositionValues.Left));
				var scaling = axis?.GetFirstChild<C.Scaling>();
				double yMin = scaling?.MinAxisValue?.Val?.Value ?? group.Min(s => s.Y.Min());
				double yMax = scaling?.MaxAxisValue?.Val?.Value ?? group.Max(s => s.Y.Max());
				if (yMax <= yMin)
					yMax = yMin + 1;
				double labelX = onSecondary ? plot.Right + 2 * scale : rect.X;
				graphics.DrawString(yMax.ToString("G4"), font, XBrushes.Black, new XRect(labelX, plot.Top - 6 * scale, 38 * scale, 12 * scale), onSecondary ? XStringFormats.TopLeft : XStringFormats.TopRight);
				graphics.DrawString(yMin.ToString("G4"), font, XBrushes.Black, new XRect(labelX, plot.Bottom - 6 * scale, 38 * scale, 12 * scale), onSecondary ? XStringFormats.TopLeft : XStringFormats.TopRight);
				foreach (var s in group)
				{
					var colour = s.Element.GetFirstChild<C.ChartShapeProperties>()?.GetFirstChild<A.Outline>()?.Descendants<A.RgbColorModelHex>().FirstOrDefault()?.Val?.Value;
					var pen = new XPen(colour == null ? XColors.Black : XColor.FromArgb(Convert.ToInt32("FF" + colour, 16)), Math.Max(0.25, scale));
					var points = new List<XPoint>();
					for (int i = 0; i < s.Y.Count; i++)
					{
						double x = s.X.Count == s.Y.Count ? s.X[i] : i + 1;
						points.Add(new XPoint(plot.Left + (xMax > xMin ? (x - xMin) / (xMax - xMin) : 0.5) * plot.Width,
											  plot.Bottom - (Math.Max(yMin, Math.Min(yMax, s.Y[i])) - yMin) / (yMax - yMin) * plot.Height));
					}
					if (points.Count > 1)
						graphics.DrawLines(pen, points.ToArray());
				}
			}
			graphics.DrawString(xMin.ToString("G6"), font, XBrushes.Black, new XRect(plot.Left, plot.Bottom + 2 * scale, plot.Width, 12 * scale), XStringFormats.TopLeft);
			graphics.DrawString(xMax.ToString("G6"), font, XBrushes.Black, new XRect(plot.Left, plot.Bottom + 2 * scale, plot.Width, 12 * scale), XStringFormats.TopRight);
		}

		/// <summary>The numbers of a series' data: from its cells, or from the values cached in the chart.</summary>
		private static List<double> Numbers(Chart chart, OpenXmlElement data)
		{
			if (data == null)
				return new List<double>();
			var range = ChartData.Resolve(chart, data);
			if (range != null)
				return range.Cells(false).Select(c => c.Value).Where(v => v.IsUnifiedNumber).Select(v => v.GetUnifiedNumber()).ToList();
			return data.Descendants<C.NumericPoint>().Select(p => double.TryParse(p.NumericValue?.Text, System.Globalization.NumberStyles.Float,
												System.Globalization.CultureInfo.InvariantCulture, out double v) ? (double?)v : null)
					   .Where(v => v.HasValue).Select(v => v.Value).ToList();
		}
	}
}
