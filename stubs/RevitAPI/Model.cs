// Stand-in for Revit's API (the model): written from what Sellario calls. A Document holds elements by id;
// as in Revit, the model changes only inside a started Transaction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory : long
    {
        OST_Lines = -2000051,
        OST_GenericModel = -2000151,
        OST_Views = -2000279,
        OST_ElectricalEquipment = -2001040,
        OST_Sheets = -2003100,
        OST_ConduitFitting = -2008128,
        OST_CableTray = -2008130,
        OST_Conduit = -2008132
    }

    public enum StorageType
    {
        None,
        Integer,
        Double,
        String,
        ElementId
    }

    public enum ViewType
    {
        FloorPlan,
        ThreeD,
        DrawingSheet
    }

    public class ElementId
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public long Value { get; }
        public int IntegerValue => (int)Value;

        public ElementId(long id)
        {
            Value = id;
        }

        public ElementId(BuiltInCategory category) : this((long)category)
        {
        }

        public override bool Equals(object obj) => obj is ElementId o && o.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
        public static bool operator ==(ElementId a, ElementId b) => Equals(a, b);
        public static bool operator !=(ElementId a, ElementId b) => !Equals(a, b);
    }

    public class Category
    {
        public ElementId Id { get; }
        public string Name { get; }

        internal Category(BuiltInCategory bic)
        {
            Id = new ElementId(bic);
            // The name is the enum name without its "OST_" prefix (OST_GenericModel gives
            // "GenericModel"), not the display name that Revit shows.
            Name = bic.ToString().Substring(4);
        }
    }

    public class Reference
    {
        public ElementId ElementId { get; }

        public Reference(Element element)
        {
            ElementId = element.Id;
        }
    }

    public class ElementSet
    {
    }

    public class Definition
    {
        public string Name { get; internal set; }
    }

    public class Parameter
    {
        readonly Element owner;
        object value;

        internal Parameter(Element owner, string name, StorageType storageType, object value, bool isReadOnly)
        {
            this.owner = owner;
            Definition = new Definition { Name = name };
            StorageType = storageType;
            this.value = value;
            IsReadOnly = isReadOnly;
        }

        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; }

        public string AsString() => StorageType == StorageType.String ? (string)value : null;
        public int AsInteger() => StorageType == StorageType.Integer ? (int)value : 0;
        public double AsDouble() => StorageType == StorageType.Double ? (double)value : 0;

        public bool Set(string v) => Store(StorageType.String, v);
        public bool Set(int v) => Store(StorageType.Integer, v);
        public bool Set(double v) => Store(StorageType.Double, v);
        public bool Set(ElementId v) => Store(StorageType.ElementId, v);

        bool Store(StorageType type, object v)
        {
            owner.Document.EnsureModifiable();
            if (IsReadOnly || type != StorageType) return false;
            value = v;
            return true;
        }

        /// <summary>
        /// Gives the stored value as text, whereas Revit's Parameter keeps the default type name.
        /// </summary>
        public override string ToString() => $"{value}";
    }

    public abstract class Location
    {
    }

    public class LocationCurve : Location
    {
        public Curve Curve { get; internal set; }
    }

    public class LocationPoint : Location
    {
        public XYZ Point { get; internal set; }
    }

    public class Element
    {
        readonly List<Parameter> parameters = new List<Parameter>();
        ElementId typeId = ElementId.InvalidElementId;

        /// <summary>Adds the element to the document (inside a transaction), under the next free id.</summary>
        public Element(Document document, BuiltInCategory? category)
        {
            // Unlike Revit, where elements come only from its creation methods, constructing any
            // subclass here adds it to the document; outside a started transaction this throws
            // before anything is registered.
            document.EnsureModifiable();
            Document = document;
            Category = category.HasValue ? new Category(category.Value) : null;
            Id = new ElementId(document.Register(this));
        }

        public Document Document { get; }
        public ElementId Id { get; }
        public Category Category { get; }
        public string Name { get; set; } = "";
        public Location Location { get; protected set; }
        public IEnumerable<Parameter> Parameters => parameters;

        public Parameter LookupParameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);

        /// <summary>Stand-in for binding a shared or project parameter to this element, with its value.</summary>
        public Parameter AddParameter(string name, object value, bool isReadOnly = false)
        {
            Document.EnsureModifiable();
            // The value's runtime type picks the storage type; anything that is not a string, int
            // or double, null included, is stored as an ElementId.
            StorageType type = value is string ? StorageType.String : value is int ? StorageType.Integer
                : value is double ? StorageType.Double : StorageType.ElementId;
            var p = new Parameter(this, name, type, value, isReadOnly);
            parameters.Add(p);
            return p;
        }

        public ElementId GetTypeId() => typeId;

        /// <summary>
        /// Unlike Revit, which checks the type and returns an id, this takes any id and returns
        /// nothing.
        /// </summary>
        public void ChangeTypeId(ElementId id)
        {
            Document.EnsureModifiable();
            typeId = id;
        }

        /// <summary>
        /// The view is ignored. The box spans only the location's end points or its point, with
        /// none of the element's own width that Revit's box includes, and an element without a
        /// location gives null.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => GetBounds();

        protected virtual BoundingBoxXYZ GetBounds()
        {
            if (Location is LocationCurve lc)
                return BoundingBoxXYZ.Around(lc.Curve.Tessellate());
            if (Location is LocationPoint lp)
                return BoundingBoxXYZ.Around(new[] { lp.Point });
            return null;
        }
    }

    public class ElementType : Element
    {
        public ElementType(Document document, BuiltInCategory category, string name) : base(document, category)
        {
            Name = name;
        }
    }

    public class CurveElement : Element
    {
        public CurveElement(Document document, Curve curve) : base(document, BuiltInCategory.OST_Lines)
        {
            Location = new LocationCurve { Curve = curve };
        }

        public Curve GeometryCurve => ((LocationCurve)Location).Curve;
    }

    public class ModelCurve : CurveElement
    {
        public ModelCurve(Document document, Curve curve) : base(document, curve)
        {
        }
    }

    public class SketchPlane : Element
    {
        readonly Plane plane;

        SketchPlane(Document document, Plane plane) : base(document, null)
        {
            this.plane = plane;
        }

        public Plane GetPlane() => plane;

        public static SketchPlane Create(Document document, Plane plane) => new SketchPlane(document, plane);
    }

    public class DirectShape : Element
    {
        List<GeometryObject> shape = new List<GeometryObject>();

        DirectShape(Document document, BuiltInCategory category) : base(document, category)
        {
        }

        public string ApplicationId { get; set; }
        public string ApplicationDataId { get; set; }

        /// <summary>
        /// Any category is accepted, whereas Revit rejects a category that a DirectShape may not
        /// use.
        /// </summary>
        public static DirectShape CreateElement(Document document, ElementId categoryId) =>
            new DirectShape(document, (BuiltInCategory)categoryId.Value);

        public void SetShape(IList<GeometryObject> geometry)
        {
            Document.EnsureModifiable();
            shape = geometry.ToList();
        }

        protected override BoundingBoxXYZ GetBounds()
        {
            var corners = shape.OfType<Solid>().SelectMany(s => s.Corners).ToList();
            return corners.Count == 0 ? null : BoundingBoxXYZ.Around(corners);
        }
    }

    public class View : Element
    {
        public View(Document document, ViewType viewType, string name)
            : base(document, viewType == ViewType.DrawingSheet ? BuiltInCategory.OST_Sheets : BuiltInCategory.OST_Views)
        {
            ViewType = viewType;
            Name = name;
        }

        public ViewType ViewType { get; }
    }

    public class ViewSheet : View
    {
        public ViewSheet(Document document, string sheetNumber, string name) : base(document, ViewType.DrawingSheet, name)
        {
            SheetNumber = sheetNumber;
        }

        public string SheetNumber { get; }
    }

    public class DWGExportOptions
    {
        public string SetupName { get; internal set; }

        public static IList<string> GetPredefinedSetupNames(Document document) => document.DwgSetups.ToList();

        public static DWGExportOptions GetPredefinedOptions(Document document, string setupName) =>
            document.DwgSetups.Contains(setupName) ? new DWGExportOptions { SetupName = setupName } : null;
    }

    public class PDFExportOptions
    {
        public string FileName { get; set; }
    }

    public class Transaction : IDisposable
    {
        readonly Document document;

        public Transaction(Document document, string name)
        {
            this.document = document;
        }

        public void Start()
        {
            if (document.OpenTransaction != null)
                throw new InvalidOperationException("A transaction is already started in this document.");
            document.OpenTransaction = this;
        }

        public void Commit()
        {
            if (document.OpenTransaction != this)
                throw new InvalidOperationException("The transaction has not been started.");
            document.OpenTransaction = null;
        }

        // Ending without Commit closes the transaction; the stand-in does not undo its changes.
        public void Dispose()
        {
            if (document.OpenTransaction == this)
                document.OpenTransaction = null;
        }
    }

    public class Document
    {
        readonly SortedDictionary<long, Element> elements = new SortedDictionary<long, Element>();
        long nextId = 1000;

        public Document(string title)
        {
            Title = title;
            Create = new Creation.Document(this);
        }

        public string Title { get; }
        public ApplicationServices.Application Application { get; } = new ApplicationServices.Application();
        /// <summary>
        /// This can be set here without a transaction, whereas Revit's Document only lets it be
        /// read.
        /// </summary>
        public View ActiveView { get; set; }
        public Creation.Document Create { get; }
        internal Transaction OpenTransaction { get; set; }
        internal List<string> DwgSetups { get; } = new List<string>();
        internal IEnumerable<Element> Elements => elements.Values;

        internal long Register(Element e)
        {
            // Unlike in Revit, ids run up from 1000 in creation order and are never reused, so a
            // model built the same way gives each element the same id every time.
            elements[nextId] = e;
            return nextId++;
        }

        internal void EnsureModifiable()
        {
            if (OpenTransaction == null)
                throw new Exceptions.ModificationOutsideTransactionException();
        }

        public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(Reference reference) => GetElement(reference.ElementId);

        /// <summary>Stand-in for a DWG export setup saved in the model.</summary>
        public void AddDWGExportSetup(string name)
        {
            EnsureModifiable();
            DwgSetups.Add(name);
        }

        // Revit's renderer is not rebuilt: each export writes a plain placeholder file per view.
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            foreach (ElementId id in views)
                WritePlaceholder(folder, views.Count == 1 ? name : name + "-" + GetElement(id).Name, ".dwg", id, options.SetupName);
            return true;
        }

        public bool Export(string folder, IList<ElementId> views, PDFExportOptions options)
        {
            foreach (ElementId id in views)
                WritePlaceholder(folder, options.FileName ?? GetElement(id).Name, ".pdf", id, "default PDF settings");
            return true;
        }

        void WritePlaceholder(string folder, string name, string extension, ElementId view, string settings)
        {
            File.WriteAllText(Path.Combine(folder, name + extension),
                $"Placeholder for {extension} export of view {view} \"{GetElement(view).Name}\" of {Title} ({settings}).\n");
        }
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element e);
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        readonly ICollection<ElementId> categories;

        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds)
        {
            categories = categoryIds;
        }

        internal override bool Passes(Element e) => e.Category != null && categories.Contains(e.Category.Id);
    }

    /// <summary>Every element of the stand-in model is visible in every view.</summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> items;

        /// <summary>
        /// An unfiltered collector gives every element, element types included, in id order; Revit
        /// throws when a collector is read before any filter is applied.
        /// </summary>
        public FilteredElementCollector(Document document)
        {
            items = document.Elements;
        }

        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category) =>
            Where(e => e.Category != null && e.Category.Id.Value == (long)category);

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);
        public IList<Element> ToElements() => items.ToList();

        FilteredElementCollector Where(Func<Element, bool> test)
        {
            items = items.Where(test).ToList();
            return this;
        }

        public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Document
    {
        readonly DB.Document document;

        internal Document(DB.Document document)
        {
            this.document = document;
        }

        /// <summary>As in Revit, the curve must lie in the sketch plane.</summary>
        public ModelCurve NewModelCurve(Curve curve, SketchPlane sketchPlane)
        {
            Plane plane = sketchPlane.GetPlane();
            if (curve.Tessellate().Any(p => Math.Abs((p - plane.Origin).DotProduct(plane.Normal)) > 1e-9))
                throw new ArgumentException("Curve must be in the plane.");
            return new ModelCurve(document, curve);
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        internal const double ShortCurveToleranceFeet = 0.00256;

        /// <summary>The shortest curve the model takes, in feet (about 0.8 mm).</summary>
        public double ShortCurveTolerance => ShortCurveToleranceFeet;
    }
}
