/*
 * Bundles a PDF, CSV and XLS exporter with a template path so that they can be passed around as
 * one object.
 */
using System;

namespace GarvoNia.PeldeLia.nVisionDataViewer
{
  public class ExportHolder
  {
    public Export.ExportPDF _pdf;
    public Export.ExportCSV _csv;
    public Export.ExportXLS _xls;
    public String _path;

    public ExportHolder(Export.ExportPDF exportpdf, Export.ExportCSV exportcsv, Export.ExportXLS exportxls, String templatePath)
    {
      _pdf = exportpdf;
      _csv = exportcsv;
      _xls = exportxls;
      _path = templatePath;
    }
  }
}
