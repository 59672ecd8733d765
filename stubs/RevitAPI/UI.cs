// Stand-in for Revit's API (attributes, UI, selection, exceptions): written from what Sellario calls.
// TaskDialog writes "title: message" to standard output; picks are the elements the host was told the user picks.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual,
        ReadOnly
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
        }
    }
}

namespace Autodesk.Revit.Exceptions
{
    /// <summary>Thrown when the user cancels a pick (Esc).</summary>
    public class OperationCanceledException : Exception
    {
        public OperationCanceledException(string message) : base(message)
        {
        }
    }

    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException()
            : base("Attempt to modify the model outside of transaction.")
        {
        }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        public UIApplication(UIDocument activeUIDocument)
        {
            ActiveUIDocument = activeUIDocument;
        }

        public UIDocument ActiveUIDocument { get; }
    }

    public class UIDocument
    {
        /// <param name="picks">The elements the user will pick when a command asks for a pick, in order.</param>
        public UIDocument(Document document, IEnumerable<ElementId> picks)
        {
            Document = document;
            Selection = new Selection.Selection(document, picks);
        }

        public Document Document { get; }
        public Selection.Selection Selection { get; }

        /// <summary>
        /// This stub does nothing, whereas Revit shows the elements and zooms to them in a view.
        /// </summary>
        public void ShowElements(ICollection<ElementId> elementIds)
        {
        }
    }

    public static class TaskDialog
    {
        public static void Show(string title, string mainInstruction) => Console.WriteLine($"{title}: {mainInstruction}");
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType
    {
        Element
    }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        readonly Document document;
        readonly List<ElementId> picks;
        ICollection<ElementId> selected = new List<ElementId>();

        internal Selection(Document document, IEnumerable<ElementId> picks)
        {
            this.document = document;
            this.picks = picks.ToList();
        }

        public ICollection<ElementId> GetElementIds() => selected.ToList();

        public void SetElementIds(ICollection<ElementId> elementIds) => selected = elementIds.ToList();

        public Reference PickObject(ObjectType objectType, ISelectionFilter filter, string statusPrompt) =>
            PickObjects(objectType, filter, statusPrompt)[0];

        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) =>
            PickObjects(objectType, null, statusPrompt);

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter filter, string statusPrompt)
        {
            // Every scripted pick that exists and passes AllowElement is returned at once, with no
            // waiting for the user. When none match, this throws as if the user had pressed Esc,
            // and PickObject keeps only the first match.
            var refs = picks.Select(document.GetElement)
                .Where(e => e != null && (filter == null || filter.AllowElement(e)))
                .Select(e => new Reference(e))
                .ToList();
            if (refs.Count == 0)
                throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
            return refs;
        }
    }
}
