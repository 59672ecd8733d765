/*
 * Revit command that loads the conductor table and then shows the calculator modally. Init must
 * come first because the form's lookups read that table, and the command returns Succeeded however
 * the dialog closes.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Forms;

namespace ValteVex
{
    [Transaction(TransactionMode.Manual)]
    public class CableSizeCalculatorCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            CableDatabase.Init();

            using (CableSizeForm form = new CableSizeForm())
            {
                form.ShowDialog();
            }

            return Result.Succeeded;
        }
    }
}
