// Stand-in replacement for DevExpress (XtraPrinting) written for PeldeLia from its callers: PeldeLia passes the
// default PDF export options and sets none of them.
namespace DevExpress.XtraPrinting
{
	public class PdfExportOptions
	{
	}
}
