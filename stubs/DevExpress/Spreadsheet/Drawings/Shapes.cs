// Stand-in replacement for DevExpress (Spreadsheet drawings) written for PeldeLia from its callers: only the members
// PeldeLia calls. Text boxes are the DrawingML shapes of the loaded file; pictures are added through ClosedXML.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using ClosedXML.Excel.Drawings;
using DocumentFormat.OpenXml;
using A = DocumentFormat.OpenXml.Drawing;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace DevExpress.Spreadsheet.Drawings
{
	public class ShapeCollection : IEnumerable<Shape>
	{
		private readonly List<Shape> _shapes = new List<Shape>();

		internal IEnumerable<Shape> All => _shapes;

		internal void Add(Shape shape)
		{
			_shapes.Add(shape);
		}

		public IEnumerator<Shape> GetEnumerator()
		{
			return _shapes.Where(s => !s.Deleted).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class Shape
	{
		internal Worksheet Owner { get; }

		internal OpenXmlElement Anchor { get; }

		internal Xdr.Shape Element => Anchor.Elements<Xdr.Shape>().First();

		internal int Occurrence { get; }

		internal bool Deleted { get; private set; }

		public string Name { get; }

		public ShapeText ShapeText => new ShapeText(this);

		internal Shape(Worksheet owner, string name, int occurrence, OpenXmlElement anchor)
		{
			Owner = owner;
			Name = name;
			Occurrence = occurrence;
			Anchor = anchor;
		}

		public void Delete()
		{
			Deleted = true;
		}

		/// <summary>The shape's text, one line per paragraph.</summary>
		internal string PlainText => string.Join("\n", (Element.TextBody?.Elements<A.Paragraph>() ?? Enumerable.Empty<A.Paragraph>())
														  .Select(p => string.Concat(p.Descendants<A.Text>().Select(t => t.Text))));
	}

	public class ShapeText
	{
		private readonly Shape _shape;

		internal ShapeText(Shape shape)
		{
			_shape = shape;
		}

		/// <summary>All the characters of the shape's text.</summary>
		public ShapeTextRange Characters()
		{
			return new ShapeTextRange(_shape);
		}
	}

	public class ShapeTextRange
	{
		private readonly Shape _shape;

		internal ShapeTextRange(Shape shape)
		{
			_shape = shape;
		}

		/// <summary>Writes the text as one paragraph per line, each in the look of the shape's first run.</summary>
		public string Text
		{
			set
			{
				var element = _shape.Element;
				var body = element.TextBody ?? (element.TextBody = new Xdr.TextBody(new A.BodyProperties(), new A.ListStyle()));
				var firstParagraph = body.Elements<A.Paragraph>().FirstOrDefault();
				var paragraphProperties = firstParagraph?.ParagraphProperties;
				var runProperties = firstParagraph?.Descendants<A.RunProperties>().FirstOrDefault();
				foreach (var paragraph in body.Elements<A.Paragraph>().ToList())
					paragraph.Remove();
				foreach (string line in (value ?? string.Empty).Split('\n'))
				{
					var paragraph = new A.Paragraph();
					if (paragraphProperties != null)
						paragraph.Append(paragraphProperties.CloneNode(true));
					var run = new A.Run();
					if (runProperties != null)
						run.Append(runProperties.CloneNode(true));
					run.Append(new A.Text(line.TrimEnd('\r')));
					paragraph.Append(run);
					body.Append(paragraph);
				}
			}
		}
	}

	public class PictureCollection
	{
		private readonly Worksheet _sheet;

		internal PictureCollection(Worksheet sheet)
		{
			_sheet = sheet;
		}

		/// <summary>
		/// Puts an image on the sheet at the given position and size in points, as a PNG picture.
		/// </summary>
		public void AddPicture(Image image, float left, float top, float width, float height)
		{
			var stream = new MemoryStream();
			image.Save(stream, ImageFormat.Png);
			stream.Position = 0;
			var sheet = _sheet.Sheet;
			int column = SheetGeometry.ColumnAt(sheet, left, out double columnOffset);
			int row = SheetGeometry.RowAt(sheet, top, out double rowOffset);
			sheet.AddPicture(stream, XLPictureFormat.Png)
				 .MoveTo(sheet.Cell(row + 1, column + 1), PointsToPixels(columnOffset), PointsToPixels(rowOffset))
				 .WithSize(Math.Max(1, PointsToPixels(width)), Math.Max(1, PointsToPixels(height)));
		}

		internal static int PointsToPixels(double points)
		{
			return (int)Math.Round(points * 96 / 72);
		}
	}
}
