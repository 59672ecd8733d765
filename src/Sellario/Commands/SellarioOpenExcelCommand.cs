/*
 * Revit command that asks the Windows shell to open a fixed macro-enabled workbook path with
 * whatever program is associated with it, returning Succeeded once the launch call returns and
 * Failed if it throws.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Diagnostics;
using System.Windows.Forms;

namespace ValteVex
{
    [Transaction(TransactionMode.Manual)]
    public class SellarioOpenExcelCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            string excelPath =
                @"C:\ProgramData\Sellario\data\Sellario_Excel Cross checker.xlsm";

            try
            {
                // UseShellExecute must be true because the target is a document, not an
                // executable; the shell resolves which program opens it.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = excelPath,
                    UseShellExecute = true
                };

                Process.Start(psi);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any launch error, such as a missing file, is passed back through message for
                // Revit to report.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
