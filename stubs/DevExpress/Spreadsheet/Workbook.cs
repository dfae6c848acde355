// Stand-in replacement for DevExpress (Spreadsheet) written for PeldeLia from its callers: only the members PeldeLia calls.
// The cells live in a ClosedXML workbook; binary .xls/.xlt files are read and written through NPOI; the charts and text boxes
// of an .xlsx template are kept as their DrawingML and written back with DocumentFormat.OpenXml.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Sheet = DocumentFormat.OpenXml.Spreadsheet.Sheet;

namespace DevExpress.Spreadsheet
{
	public enum DocumentFormat
	{
		Xlsx,
		Xls
	}

	public class Workbook
	{
		internal XLWorkbook Book { get; private set; }

		public WorksheetCollection Worksheets { get; private set; }

		public Workbook()
		{
			Book = new XLWorkbook();
			Worksheets = new WorksheetCollection(this);
		}

		/// <summary>
		/// Loads an Office Open XML (.xlsx, .xltx, .xlsm) or binary Excel (.xls, .xlt) file. The format is told from the
		/// file's content, not from its extension.
		/// </summary>
		public void LoadDocument(string fileName)
		{
			byte[] bytes = File.ReadAllBytes(fileName);
			if (XlsFormat.IsBinary(bytes))
			{
				Book = XlsFormat.Read(bytes);
				Worksheets = new WorksheetCollection(this);
				return;
			}
			Book = new XLWorkbook(new MemoryStream(bytes));
			Worksheets = new WorksheetCollection(this);
			using (var document = SpreadsheetDocument.Open(new MemoryStream(bytes), false))
			{
				var workbookPart = document.WorkbookPart;
				foreach (var sheet in workbookPart.Workbook.Sheets.Elements<Sheet>())
				{
					var worksheet = Worksheets.Find(sheet.Name);
					var part = sheet.Id?.Value == null ? null : workbookPart.GetPartById(sheet.Id.Value) as WorksheetPart;
					if (worksheet != null && part?.DrawingsPart != null)
						worksheet.LoadDrawings(part.DrawingsPart);
				}
			}
		}

		public void SaveDocument(string fileName, DocumentFormat format)
		{
			byte[] bytes = format == DocumentFormat.Xls ? XlsFormat.Write(Book) : SaveXlsx();
			File.WriteAllBytes(fileName, bytes);
		}

		/// <summary>
		/// ClosedXML writes the cells and keeps the template's drawing parts; the charts and shapes edited here are then
		/// written over their counterparts in that package.
		/// </summary>
		private byte[] SaveXlsx()
		{
			var stream = new MemoryStream();
			Book.SaveAs(stream);
			using (var document = SpreadsheetDocument.Open(stream, true))
			{
				if (document.DocumentType != SpreadsheetDocumentType.Workbook)
					document.ChangeDocumentType(SpreadsheetDocumentType.Workbook);
				var workbookPart = document.WorkbookPart;
				foreach (var sheet in workbookPart.Workbook.Sheets.Elements<Sheet>())
				{
					var worksheet = Worksheets.Find(sheet.Name);
					var part = workbookPart.GetPartById(sheet.Id.Value) as WorksheetPart;
					if (worksheet != null && part?.DrawingsPart != null)
						worksheet.SaveDrawings(part.DrawingsPart);
				}
			}
			return stream.ToArray();
		}

		public void CalculateFull()
		{
			Book.RecalculateAllFormulas();
		}

		/// <summary>
		/// Draws every worksheet on PDF pages: cell texts as displayed, pictures, text boxes and charts.
		/// </summary>
		public void ExportToPdf(Stream stream)
		{
			new WorkbookPdfRenderer(this).Render(stream);
		}
	}

	public class WorksheetCollection : IEnumerable<Worksheet>
	{
		private readonly Workbook _workbook;
		private readonly List<Worksheet> _sheets = new List<Worksheet>();

		internal WorksheetCollection(Workbook workbook)
		{
			_workbook = workbook;
			foreach (var sheet in workbook.Book.Worksheets)
				_sheets.Add(new Worksheet(workbook, sheet));
		}

		public Worksheet this[string name]
		{
			get
			{
				var sheet = Find(name);
				if (sheet == null)
					throw new ArgumentException("No worksheet named '" + name + "'", nameof(name));
				return sheet;
			}
		}

		public Worksheet Add(string name)
		{
			var sheet = new Worksheet(_workbook, _workbook.Book.AddWorksheet(name));
			_sheets.Add(sheet);
			return sheet;
		}

		internal Worksheet Find(string name)
		{
			return _sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		public IEnumerator<Worksheet> GetEnumerator()
		{
			return _sheets.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
