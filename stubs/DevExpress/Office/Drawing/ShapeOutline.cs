// Stand-in replacement for DevExpress (Office drawing) written for PeldeLia from its callers: only the members PeldeLia
// calls. The outline of a chart series is its DrawingML line (a:ln) in the chart part.
using System.Drawing;
using DocumentFormat.OpenXml;
using A = DocumentFormat.OpenXml.Drawing;
using C = DocumentFormat.OpenXml.Drawing.Charts;

namespace DevExpress.Office.Drawing
{
	public class ShapeOutline
	{
		private readonly OpenXmlCompositeElement _series;

		internal ShapeOutline(OpenXmlCompositeElement series)
		{
			_series = series;
		}

		/// <summary>Draws the series line in one solid colour.</summary>
		public void SetSolidFill(Color color)
		{
			var shapeProperties = _series.GetFirstChild<C.ChartShapeProperties>();
			if (shapeProperties == null)
			{
				shapeProperties = new C.ChartShapeProperties();
				_series.AddChild(shapeProperties);
			}
			var outline = shapeProperties.GetFirstChild<A.Outline>();
			if (outline == null)
			{
				outline = new A.Outline();
				shapeProperties.AddChild(outline);
			}
			outline.RemoveAllChildren<A.NoFill>();
			outline.RemoveAllChildren<A.SolidFill>();
			outline.RemoveAllChildren<A.GradientFill>();
			outline.RemoveAllChildren<A.PatternFill>();
			outline.AddChild(new A.SolidFill(new A.RgbColorModelHex { Val = ColorHex(color) }));
		}

		internal static string ColorHex(Color color)
		{
			return color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
		}
	}
}
