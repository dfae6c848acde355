// Stand-in replacement for DevExpress (Spreadsheet charts) written for PeldeLia from its callers: only the members
// PeldeLia calls. A series is a c:ser element of the chart part.
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;
using DevExpress.Office.Drawing;
using DocumentFormat.OpenXml;
using C = DocumentFormat.OpenXml.Drawing.Charts;

namespace DevExpress.Spreadsheet.Charts
{
	public class Series
	{
		private readonly Chart _chart;
		private readonly OpenXmlCompositeElement _element;

		internal Series(Chart chart, OpenXmlCompositeElement element)
		{
			_chart = chart;
			_element = element;
		}

		private bool IsScatter => _element is C.ScatterChartSeries || _element is C.BubbleChartSeries;

		/// <summary>Moving a series to the other axis group moves it into that group, which is made if the chart has none.</summary>
		public AxisGroup AxisGroup
		{
			set
			{
				var target = _chart.Group(value) ?? _chart.AddSecondaryGroup();
				if (_element.Parent == target)
					return;
				_element.Remove();
				target.AddChild(_element);
			}
		}

		public ChartText SeriesName => new ChartText(_chart, _element);

		/// <summary>The X values of a scatter series, the categories of any other.</summary>
		public ChartData Arguments
		{
			set
			{
				OpenXmlCompositeElement data = IsScatter ? (OpenXmlCompositeElement)new C.XValues() : new C.CategoryAxisData();
				_element.RemoveAllChildren<C.XValues>();
				_element.RemoveAllChildren<C.CategoryAxisData>();
				data.Append(value.NumberReference());
				_element.AddChild(data);
			}
		}

		/// <summary>The Y values of a scatter series, the values of any other.</summary>
		public ChartData Values
		{
			set
			{
				OpenXmlCompositeElement data = IsScatter ? (OpenXmlCompositeElement)new C.YValues() : new C.Values();
				_element.RemoveAllChildren<C.YValues>();
				_element.RemoveAllChildren<C.Values>();
				data.Append(value.NumberReference());
				_element.AddChild(data);
			}
		}

		public ShapeOutline Outline => new ShapeOutline(_element);

		/// <summary>Removes the series; the later series move down one index.</summary>
		public void Delete()
		{
			_element.Remove();
		}
	}

	/// <summary>A series name: a literal text or a reference to a cell.</summary>
	public class ChartText
	{
		private readonly Chart _chart;
		private readonly OpenXmlCompositeElement _series;

		internal ChartText(Chart chart, OpenXmlCompositeElement series)
		{
			_chart = chart;
			_series = series;
		}

		public void SetValue(string text)
		{
			_series.RemoveAllChildren<C.SeriesText>();
			_series.AddChild(new C.SeriesText(new C.NumericValue(text ?? string.Empty)));
		}

		/// <summary>The name as text: the literal, or the referenced cell's displayed value (its cached text if the cell is gone).</summary>
		public string PlainText
		{
			get
			{
				var seriesText = _series.GetFirstChild<C.SeriesText>();
				if (seriesText == null)
					return string.Empty;
				var literal = seriesText.GetFirstChild<C.NumericValue>();
				if (literal != null)
					return literal.Text;
				var reference = seriesText.GetFirstChild<C.StringReference>();
				var range = ChartData.Resolve(_chart.Owner.Workbook, reference?.Formula?.Text);
				if (range != null)
					return Worksheet.DisplayText(range.FirstCell());
				return string.Concat(reference?.StringCache?.Descendants<C.NumericValue>().Select(v => v.Text) ?? Enumerable.Empty<string>());
			}
		}
	}

	/// <summary>The cells a series takes its values from.</summary>
	public class ChartData
	{
		private readonly CellRange _range;
		private readonly string _formula;

		private ChartData(CellRange range, string formula)
		{
			_range = range;
			_formula = formula;
		}

		public static ChartData FromRange(CellRange range)
		{
			var xlRange = range.XLRange;
			string formula = "'" + range.Owner.Name.Replace("'", "''") + "'!" + xlRange.RangeAddress.ToStringFixed(XLReferenceStyle.A1);
			return new ChartData(range, formula);
		}

		/// <summary>The reference with the cells' present numbers cached, so that a reader that does not recalculate shows them.</summary>
		internal C.NumberReference NumberReference()
		{
			var cache = new C.NumberingCache(new C.FormatCode("General"));
			var values = _range.XLRange.Cells(false).ToList();
			cache.Append(new C.PointCount { Val = (uint)values.Count });
			for (int i = 0; i < values.Count; i++)
			{
				var value = values[i].Value;
				if (value.IsUnifiedNumber)
					cache.Append(new C.NumericPoint(new C.NumericValue(value.GetUnifiedNumber().ToString("R", CultureInfo.InvariantCulture))) { Index = (uint)i });
			}
			return new C.NumberReference(new C.Formula(_formula), cache);
		}

		/// <summary>The range a chart formula such as 'Data'!$B$10:$B$20 names, or null.</summary>
		internal static IXLRange Resolve(Workbook workbook, string formula)
		{
			if (string.IsNullOrEmpty(formula))
				return null;
			int bang = formula.LastIndexOf('!');
			if (bang <= 0)
				return null;
			string sheetName = formula.Substring(0, bang).Trim('(', ')');
			if (sheetName.StartsWith("'") && sheetName.EndsWith("'") && sheetName.Length > 1)
				sheetName = sheetName.Substring(1, sheetName.Length - 2).Replace("''", "'");
			var sheet = workbook.Worksheets.Find(sheetName);
			try
			{
				return sheet?.Sheet.Range(formula.Substring(bang + 1).Trim(')').Replace("$", ""));
			}
			catch (System.Exception)
			{
				return null;
			}
		}

		internal static IXLRange Resolve(Chart chart, OpenXmlElement data)
		{
			return Resolve(chart.Owner.Workbook, data?.Descendants<C.Formula>().FirstOrDefault()?.Text);
		}
	}
}
