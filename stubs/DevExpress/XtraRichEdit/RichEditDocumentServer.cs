// Stand-in replacement for DevExpress (XtraRichEdit) written for PeldeLia from its callers: only the members PeldeLia
// calls. It loads an HTML (or plain text) document as lines of text and writes them to A4 PDF pages with PDFsharp,
// wrapping long lines and starting a new page where the HTML asks for a page break.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using DevExpress.Pdf;
using DevExpress.XtraPrinting;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace DevExpress.XtraRichEdit
{
	public class RichEditDocumentServer : IDisposable
	{
		/// <summary>Marks a page break among the lines.</summary>
		private const string PageBreak = "\f";
		private List<string> _lines = new List<string>();

		/// <summary>Reads the file: as HTML when its extension is .htm or .html, as plain text otherwise.</summary>
		public void LoadDocument(string fileName)
		{
			string text = File.ReadAllText(fileName);
			string extension = Path.GetExtension(fileName).ToLowerInvariant();
			_lines = extension == ".html" || extension == ".htm" ? HtmlLines(text) : text.Replace("\r", "").Split('\n').ToList();
		}

		/// <summary>
		/// Turns HTML into text lines: head, scripts and styles are dropped, block elements and &lt;br&gt; end lines,
		/// table cells are set apart by spaces, and an element styled page-break-before starts a new page.
		/// </summary>
		private static List<string> HtmlLines(string html)
		{
			const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
			html = Regex.Replace(html, @"<!--.*?-->|<(head|script|style)\b.*?</\1\s*>", "", options);
			html = Regex.Replace(html, @"\s+", " ");
			html = Regex.Replace(html, @"<[a-z0-9]+\b[^>]*page-break-before\s*:\s*always[^>]*>", "\n" + PageBreak + "\n", options);
			html = Regex.Replace(html, @"<br\b[^>]*>", "\n", options);
			html = Regex.Replace(html, @"</?(p|div|tr|table|h[1-6]|li|ul|ol|title|body|html)\b[^>]*>", "\n", options);
			html = Regex.Replace(html, @"</t[dh]\s*>", "    ", options);
			html = Regex.Replace(html, @"<[^>]*>", "");
			var lines = new List<string>();
			foreach (string raw in WebUtility.HtmlDecode(html).Split('\n'))
			{
				string line = raw.Trim(' ', '\t', '\r');
				if (line.Length == 0 && (lines.Count == 0 || lines[lines.Count - 1].Length == 0 || lines[lines.Count - 1] == PageBreak))
					continue;
				lines.Add(line);
			}
			return lines;
		}

		public void ExportToPdf(string fileName, PdfExportOptions options)
		{
			StandInFonts.Install();
			var document = new PdfDocument();
			var font = new XFont(StandInFonts.Family, 10, XFontStyleEx.Regular);
			const double margin = 50, lineHeight = 13;
			PdfPage page = null;
			XGraphics graphics = null;
			double y = 0;
			void NewPage()
			{
				graphics?.Dispose();
				page = document.AddPage();
				page.Width = XUnit.FromPoint(595.28);
				page.Height = XUnit.FromPoint(841.89);
				graphics = XGraphics.FromPdfPage(page);
				y = margin;
			}
			NewPage();
			double width = page.Width.Point - 2 * margin;
			foreach (string line in _lines)
			{
				if (line == PageBreak)
				{
					if (y > margin)
						NewPage();
					continue;
				}
				foreach (string part in Wrap(graphics, line, font, width))
				{
					if (y + lineHeight > page.Height.Point - margin)
						NewPage();
					graphics.DrawString(part, font, XBrushes.Black, new XRect(margin, y, width, lineHeight), XStringFormats.TopLeft);
					y += lineHeight;
				}
			}
			graphics.Dispose();
			document.Save(fileName);
		}

		private static IEnumerable<string> Wrap(XGraphics graphics, string line, XFont font, double width)
		{
			string current = "";
			foreach (string word in line.Split(' '))
			{
				string candidate = current.Length == 0 ? word : current + " " + word;
				if (current.Length > 0 && graphics.MeasureString(candidate, font).Width > width)
				{
					yield return current;
					current = word;
				}
				else
				{
					current = candidate;
				}
			}
			yield return current;
		}

		public void Dispose()
		{
			_lines = new List<string>();
		}
	}
}
