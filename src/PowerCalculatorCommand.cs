/*
 * Shows the power calculator dialog modally, ignores how it closed, and always returns Succeeded
 * without reading or changing the document.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ValteVex
{
    [Transaction(TransactionMode.Manual)]
    public class PowerCalculatorCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            using (PowerCalculatorForm form = new PowerCalculatorForm())
            {
                form.ShowDialog();
            }

            return Result.Succeeded;
        }
    }
}
