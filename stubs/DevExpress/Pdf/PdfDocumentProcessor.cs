// Stand-in replacement for DevExpress (Pdf) written for PeldeLia from its callers: only the members PeldeLia calls.
// The document is a PDFsharp document: files are embedded with PDFsharp and signatures are made with PDFsharp's
// X.509 (PKCS#7) signer.
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;

namespace DevExpress.Pdf
{
	public class PdfDocumentProcessor
	{
		private PdfDocument _document;

		public void CreateEmptyDocument()
		{
			_document = new PdfDocument();
		}

		/// <summary>
		/// Opens a PDF from a stream. A PDF is read from its end (its cross-reference table) with offsets from its start,
		/// so the whole stream is read, wherever its position stands.
		/// </summary>
		public void LoadDocument(Stream stream)
		{
			var copy = new MemoryStream();
			if (stream.CanSeek)
				stream.Position = 0;
			stream.CopyTo(copy);
			copy.Position = 0;
			_document = PdfReader.Open(copy, PdfDocumentOpenMode.Modify);
		}

		/// <summary>Embeds a file in the document (listed in its EmbeddedFiles name tree), with its description if it has one.</summary>
		public void AttachFile(PdfFileAttachment attachment)
		{
			_document.AddEmbeddedFile(attachment.FileName, new MemoryStream(attachment.Data));
			if (string.IsNullOrEmpty(attachment.Description))
				return;
			var names = _document.Internals.Catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles")?.Elements.GetArray("/Names");
			if (names != null && names.Elements.Count >= 2 && names.Elements.GetReference(names.Elements.Count - 1)?.Value is PdfDictionary fileSpecification)
				fileSpecification.Elements["/Desc"] = new PdfString(attachment.Description);
		}

		/// <summary>Saves the document, signed when the options carry a signature.</summary>
		public void SaveDocument(string path, PdfSaveOptions options)
		{
			if (_document.PageCount == 0)
				_document.AddPage();
			var signature = options?.Signature;
			if (signature != null)
			{
				var signatureOptions = new DigitalSignatureOptions();
				SetOption(signatureOptions, nameof(DigitalSignatureOptions.ContactInfo), signature.ContactInfo);
				SetOption(signatureOptions, nameof(DigitalSignatureOptions.Location), signature.Location);
				SetOption(signatureOptions, nameof(DigitalSignatureOptions.Reason), signature.Reason);
				SetOption(signatureOptions, nameof(DigitalSignatureOptions.Rectangle), new XRect(0, 0, 0, 0));
				SetOption(signatureOptions, nameof(DigitalSignatureOptions.PageIndex), 0);
				DigitalSignatureHandler.ForDocument(_document, new NamedSigner(signature), signatureOptions);
			}
			_document.Save(path);
		}

		/// <summary>
		/// PDFsharp's .NET Standard build (which this is compiled against) declares the options init-only, its .NET 6+
		/// builds as plain setters: another method signature. Setting them by reflection works with whichever is loaded.
		/// </summary>
		private static void SetOption(DigitalSignatureOptions options, string name, object value)
		{
			typeof(DigitalSignatureOptions).GetProperty(name).SetValue(options, value);
		}

		/// <summary>PDFsharp's signer, under the signer name the signature gives (the certificate's own name otherwise).</summary>
		private class NamedSigner : IDigitalSigner
		{
			private readonly IDigitalSigner _signer;
			private readonly string _name;

			public NamedSigner(PdfSignature signature)
			{
				_signer = new PdfSharpDefaultSigner(signature.Certificate, PdfMessageDigestType.SHA256, null);
				_name = signature.Name;
			}

			public string CertificateName => string.IsNullOrEmpty(_name) ? _signer.CertificateName : _name;

			public Task<int> GetSignatureSizeAsync() => _signer.GetSignatureSizeAsync();

			public Task<byte[]> GetSignatureAsync(Stream stream) => _signer.GetSignatureAsync(stream);
		}
	}

	public class PdfFileAttachment
	{
		public string Description { get; set; }

		public string FileName { get; set; }

		public byte[] Data { get; set; }
	}

	public class PdfSaveOptions
	{
		public PdfSignature Signature { get; set; }
	}

	public class PdfSignature
	{
		internal X509Certificate2 Certificate { get; }

		public PdfSignature(X509Certificate2 certificate)
		{
			Certificate = certificate;
		}

		public string Location { get; set; }

		public string ContactInfo { get; set; }

		public string Reason { get; set; }

		public string Name { get; set; }
	}
}
