/*
 * Collects every sheet, then shows three dialogs in order (export options, sheet picker, export
 * folder) and returns Cancelled if any is dismissed or no sheet is picked. Each picked sheet is
 * then exported as DWG and/or PDF under the name "number - name", and only exports that report
 * success are listed in the closing message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ValteVex
{
    [Transaction(TransactionMode.Manual)]
    public class SheetExportCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;

            // Sheets are ordered as strings, not numbers: "E-1000" comes before "E-101".
            List<ViewSheet> sheets = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .OrderBy(s => s.SheetNumber)
                .ToList();

            // The options form stays undisposed until the loop ends, because its choices are read
            // there.
            using (ExportOptionsForm options = new ExportOptionsForm(doc))
            {
                if (options.ShowDialog() != DialogResult.OK)
                    return Result.Cancelled;

                List<ViewSheet> picked;
                using (SheetPickerForm picker = new SheetPickerForm(sheets))
                {
                    if (picker.ShowDialog() != DialogResult.OK || picker.SelectedSheets.Count == 0)
                        return Result.Cancelled;
                    picked = picker.SelectedSheets;
                }

                string folder;
                using (FolderBrowserDialog fbd = new FolderBrowserDialog { Description = "Select export folder" })
                {
                    if (fbd.ShowDialog() != DialogResult.OK)
                        return Result.Cancelled;
                    folder = fbd.SelectedPath;
                }

                List<string> written = new List<string>();
                foreach (ViewSheet sheet in picked)
                {
                    string name = sheet.SheetNumber + " - " + sheet.Name;
                    List<ElementId> ids = new List<ElementId> { sheet.Id };

                    // DWG needs both the CAD choice and a chosen setup; a false return is left out
                    // of the list without notice.
                    if (options.ExportCAD && options.DwgOptions != null && doc.Export(folder, name, ids, options.DwgOptions))
                        written.Add(name + ".dwg");

                    if (options.ExportPDF && doc.Export(folder, ids, new PDFExportOptions { FileName = name }))
                        written.Add(name + ".pdf");
                }

                TaskDialog.Show("Sellario Export", "Exported to " + folder + ":\n" + string.Join("\n", written));
            }

            // Returns Succeeded even when no file was written.
            return Result.Succeeded;
        }
    }
}
