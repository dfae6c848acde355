// Stand-in replacement for DevExpress written for PeldeLia: the one font its PDF pages are drawn in.
// PDFsharp needs a font resolver to embed a TrueType font; this one takes a sans-serif face of the system
// (Arial on Windows, Liberation Sans or DejaVu Sans elsewhere), in regular or bold.
using System;
using System.IO;
using System.Linq;
using PdfSharp.Fonts;

namespace DevExpress.Pdf
{
	internal class StandInFonts : IFontResolver
	{
		public const string Family = "StandInSans";

		private static readonly object Lock = new object();

		private static readonly string[] Regular =
		{
			@"%WINDIR%\Fonts\arial.ttf",
			"/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf",
			"/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
			"/usr/share/fonts/TTF/DejaVuSans.ttf",
			"/Library/Fonts/Arial.ttf"
		};

		private static readonly string[] Bold =
		{
			@"%WINDIR%\Fonts\arialbd.ttf",
			"/usr/share/fonts/truetype/liberation/LiberationSans-Bold.ttf",
			"/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf",
			"/usr/share/fonts/TTF/DejaVuSans-Bold.ttf",
			"/Library/Fonts/Arial Bold.ttf"
		};

		/// <summary>Installs the resolver unless the program has set one of its own.</summary>
		public static void Install()
		{
			lock (Lock)
			{
				if (GlobalFontSettings.FontResolver == null)
					GlobalFontSettings.FontResolver = new StandInFonts();
			}
		}

		public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
		{
			return new FontResolverInfo(isBold && Find(Bold) != null ? "StandInSans-Bold" : "StandInSans-Regular");
		}

		public byte[] GetFont(string faceName)
		{
			string path = faceName.EndsWith("-Bold") ? Find(Bold) : null;
			path = path ?? Find(Regular);
			if (path == null)
				throw new FileNotFoundException("No TrueType font found for PDF output (Arial, Liberation Sans or DejaVu Sans)");
			return File.ReadAllBytes(path);
		}

		private static string Find(string[] candidates)
		{
			return candidates.Select(Environment.ExpandEnvironmentVariables).FirstOrDefault(File.Exists);
		}
	}
}
