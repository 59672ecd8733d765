/*
 * Restricts an interactive Revit pick to elements in the Conduit category. AllowReference returns
 * false, so only whole-element picks of conduits pass.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace ValteVex
{
    internal class ConduitSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            if (elem == null) return false;
            if (elem.Category == null) return false;
            return elem.Category.Id.Value == (long)BuiltInCategory.OST_Conduit;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            return false;
        }
    }
}
