// Stand-in replacement for DevExpress (Spreadsheet charts) written for PeldeLia from its callers: only the members
// PeldeLia calls. An axis is a c:valAx/c:catAx/c:dateAx element of the chart part; titles are c:title elements.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DevExpress.Office.Drawing;
using DocumentFormat.OpenXml;
using A = DocumentFormat.OpenXml.Drawing;
using C = DocumentFormat.OpenXml.Drawing.Charts;

namespace DevExpress.Spreadsheet.Charts
{
	public class Axis
	{
		private readonly Chart _chart;
		private readonly OpenXmlCompositeElement _element;

		internal Axis(Chart chart, OpenXmlCompositeElement element)
		{
			_chart = chart;
			_element = element;
		}

		public AxisPosition Position
		{
			get
			{
				var position = _element.GetFirstChild<C.AxisPosition>()?.Val?.Value;
				if (position == C.AxisPositionValues.Left)
					return AxisPosition.Left;
				if (position == C.AxisPositionValues.Right)
					return AxisPosition.Right;
				if (position == C.AxisPositionValues.Top)
					return AxisPosition.Top;
				return AxisPosition.Bottom;
			}
		}

		public AxisScaling Scaling => new AxisScaling(_chart, _element);

		/// <summary>The step between major tick marks; it is automatic while the axis has none.</summary>
		public double MajorUnit
		{
			get => _element.GetFirstChild<C.MajorUnit>()?.Val?.Value ?? 0;
			set => SetUnit(new C.MajorUnit { Val = value }, value);
		}

		public double MinorUnit
		{
			get => _element.GetFirstChild<C.MinorUnit>()?.Val?.Value ?? 0;
			set => SetUnit(new C.MinorUnit { Val = value }, value);
		}

		public bool AutoMajorUnit => _element.GetFirstChild<C.MajorUnit>() == null;

		public bool AutoMinorUnit => _element.GetFirstChild<C.MinorUnit>() == null;

		public void SetAutoMajorUnit()
		{
			_element.RemoveAllChildren<C.MajorUnit>();
		}

		public void SetAutoMinorUnit()
		{
			_element.RemoveAllChildren<C.MinorUnit>();
		}

		/// <summary>A unit must be positive; zero or less leaves it automatic.</summary>
		private void SetUnit(OpenXmlElement unit, double value)
		{
			_element.RemoveAllChildren(unit.GetType());
			if (value > 0)
				_element.AddChild(unit);
		}

		public ChartTitle Title => new ChartTitle(_element);

		public ChartGridlines MajorGridlines => new ChartGridlines(_element);

		public ChartNumberFormat NumberFormat => new ChartNumberFormat(_element);
	}

	internal static class ElementExtensions
	{
		public static void RemoveAllChildren(this OpenXmlElement element, System.Type type)
		{
			foreach (var child in element.ChildElements.Where(c => c.GetType() == type).ToList())
				child.Remove();
		}
	}

	/// <summary>
	/// The limits of an axis. A limit is automatic while the axis has none; switching it to manual takes effect when
	/// the limit is given.
	/// </summary>
	public class AxisScaling
	{
		internal class State
		{
			public bool? AutoMax;
			public bool? AutoMin;
			public double? Max;
			public double? Min;
		}

		private readonly C.Scaling _scaling;
		private readonly State _state;

		internal AxisScaling(Chart chart, OpenXmlCompositeElement axis)
		{
			_scaling = axis.GetFirstChild<C.Scaling>();
			if (_scaling == null)
			{
				_scaling = new C.Scaling(new C.Orientation { Val = C.OrientationValues.MinMax });
				axis.AddChild(_scaling);
			}
			uint id = axis.GetFirstChild<C.AxisId>()?.Val?.Value ?? 0;
			if (!chart.Scalings.TryGetValue(id, out _state))
				chart.Scalings[id] = _state = new State();
		}

		public bool AutoMax
		{
			get => _state.AutoMax ?? _scaling.MaxAxisValue == null;
			set
			{
				_state.AutoMax = value;
				Apply();
			}
		}

		public bool AutoMin
		{
			get => _state.AutoMin ?? _scaling.MinAxisValue == null;
			set
			{
				_state.AutoMin = value;
				Apply();
			}
		}

		public double Max
		{
			get => _state.Max ?? _scaling.MaxAxisValue?.Val?.Value ?? 0;
			set
			{
				_state.Max = value;
				Apply();
			}
		}

		public double Min
		{
			get => _state.Min ?? _scaling.MinAxisValue?.Val?.Value ?? 0;
			set
			{
				_state.Min = value;
				Apply();
			}
		}

		private void Apply()
		{
			double max = Max, min = Min;
			if (AutoMax)
				_scaling.MaxAxisValue = null;
			else if (_state.Max.HasValue || _scaling.MaxAxisValue != null)
				_scaling.MaxAxisValue = new C.MaxAxisValue { Val = max };
			if (AutoMin)
				_scaling.MinAxisValue = null;
			else if (_state.Min.HasValue || _scaling.MinAxisValue != null)
				_scaling.MinAxisValue = new C.MinAxisValue { Val = min };
		}
	}

	/// <summary>The title of a chart or of an axis: one paragraph of rich text.</summary>
	public class ChartTitle
	{
		private readonly OpenXmlCompositeElement _owner;

		internal ChartTitle(OpenXmlCompositeElement owner)
		{
			_owner = owner;
		}

		internal C.Title Element
		{
			get
			{
				var title = _owner.GetFirstChild<C.Title>();
				if (title == null)
				{
					title = new C.Title(new C.Overlay { Val = false });
					_owner.AddChild(title);
				}
				if (_owner is C.Chart chart)
				{
					chart.RemoveAllChildren<C.AutoTitleDeleted>();
					chart.AddChild(new C.AutoTitleDeleted { Val = false });
				}
				return title;
			}
		}

		/// <summary>Sets the text, keeping the look of the title's first run.</summary>
		public void SetValue(string text)
		{
			var title = Element;
			var oldParagraph = title.ChartText?.RichText?.Elements<A.Paragraph>().FirstOrDefault();
			var paragraph = new A.Paragraph();
			if (oldParagraph?.ParagraphProperties != null)
				paragraph.Append(oldParagraph.ParagraphProperties.CloneNode(true));
			var run = new A.Run();
			var runProperties = oldParagraph?.Descendants<A.RunProperties>().FirstOrDefault();
			if (runProperties != null)
				run.Append(runProperties.CloneNode(true));
			run.Append(new A.Text(text ?? string.Empty));
			paragraph.Append(run);
			title.ChartText = new C.ChartText(new C.RichText(new A.BodyProperties(), new A.ListStyle(), paragraph));
		}

		public ChartFont Font => new ChartFont(this);

		public ChartLayout Layout => new ChartLayout(this);
	}

	public class ChartFont
	{
		private readonly ChartTitle _title;

		internal ChartFont(ChartTitle title)
		{
			_title = title;
		}

		/// <summary>The colour of the title's text, given to each run and to the paragraphs' default.</summary>
		public Color Color
		{
			set
			{
				var title = _title.Element;
				if (title.ChartText?.RichText == null)
					_title.SetValue(string.Empty);
				foreach (var paragraph in title.ChartText.RichText.Elements<A.Paragraph>())
				{
					var paragraphProperties = paragraph.ParagraphProperties ?? (paragraph.ParagraphProperties = new A.ParagraphProperties());
					var defaults = paragraphProperties.GetFirstChild<A.DefaultRunProperties>();
					if (defaults == null)
					{
						defaults = new A.DefaultRunProperties();
						paragraphProperties.AddChild(defaults);
					}
					SetFill(defaults, value);
					foreach (var run in paragraph.Elements<A.Run>())
					{
						var runProperties = run.RunProperties ?? (run.RunProperties = new A.RunProperties());
						SetFill(runProperties, value);
					}
				}
			}
		}

		private static void SetFill(OpenXmlCompositeElement properties, Color color)
		{
			properties.RemoveAllChildren<A.NoFill>();
			properties.RemoveAllChildren<A.SolidFill>();
			properties.RemoveAllChildren<A.GradientFill>();
			properties.RemoveAllChildren<A.PatternFill>();
			properties.AddChild(new A.SolidFill(new A.RgbColorModelHex { Val = ShapeOutline.ColorHex(color) }));
		}
	}

	public class ChartLayout
	{
		private readonly ChartTitle _title;

		internal ChartLayout(ChartTitle title)
		{
			_title = title;
		}

		public LayoutPosition Left => new LayoutPosition(_title);
	}

	public class LayoutPosition
	{
		private readonly ChartTitle _title;

		internal LayoutPosition(ChartTitle title)
		{
			_title = title;
		}

		/// <summary>
		/// Moves the title from its usual place. In Factor mode the value is a percentage of the chart's width
		/// (written as the fraction DrawingML's factor mode takes).
		/// </summary>
		public void SetPosition(LayoutMode mode, double value)
		{
			var title = _title.Element;
			var layout = title.GetFirstChild<C.Layout>();
			if (layout == null)
			{
				layout = new C.Layout();
				title.AddChild(layout);
			}
			var manual = layout.GetFirstChild<C.ManualLayout>();
			if (manual == null)
			{
				manual = new C.ManualLayout();
				layout.AddChild(manual);
			}
			manual.RemoveAllChildren<C.LeftMode>();
			manual.RemoveAllChildren<C.Left>();
			manual.AddChild(new C.LeftMode { Val = C.LayoutModeValues.Factor });
			manual.AddChild(new C.Left { Val = value / 100 });
		}
	}

	public class ChartGridlines
	{
		private readonly OpenXmlCompositeElement _axis;

		internal ChartGridlines(OpenXmlCompositeElement axis)
		{
			_axis = axis;
		}

		public bool Visible
		{
			set
			{
				if (!value)
					_axis.RemoveAllChildren<C.MajorGridlines>();
				else if (_axis.GetFirstChild<C.MajorGridlines>() == null)
					_axis.AddChild(new C.MajorGridlines());
			}
		}
	}

	public class ChartNumberFormat
	{
		private readonly OpenXmlCompositeElement _axis;

		internal ChartNumberFormat(OpenXmlCompositeElement axis)
		{
			_axis = axis;
		}

		private C.NumberingFormat Element
		{
			get
			{
				var format = _axis.GetFirstChild<C.NumberingFormat>();
				if (format == null)
				{
					format = new C.NumberingFormat { FormatCode = "General", SourceLinked = true };
					_axis.AddChild(format);
				}
				return format;
			}
		}

		public string FormatCode
		{
			set => Element.FormatCode = value;
		}

		public bool IsSourceLinked
		{
			set => Element.SourceLinked = value;
		}
	}
}
