// Stand-in for Revit's API (MEP: conduits, cable trays, fittings, connectors): written from what Sellario calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Connector
    {
        readonly ConnectorSet refs = new ConnectorSet();

        internal Connector(Element owner)
        {
            Owner = owner;
        }

        public Element Owner { get; }
        public ConnectorSet AllRefs => refs;

        public void ConnectTo(Connector other)
        {
            Owner.Document.EnsureModifiable();
            refs.Insert(other);
            other.refs.Insert(this);
        }
    }

    public class ConnectorSet : IEnumerable
    {
        readonly List<Connector> items = new List<Connector>();

        public void Insert(Connector c) => items.Add(c);
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class ConnectorManager
    {
        internal ConnectorManager(Element owner, int count)
        {
            for (int i = 0; i < count; i++)
                Connectors.Insert(new Connector(owner));
        }

        public ConnectorSet Connectors { get; } = new ConnectorSet();

        public Connector Lookup(int index) => Connectors.Cast<Connector>().ElementAt(index);
    }

    /// <summary>A straight run with a connector at each end; its bounding box is its centre line grown by half its size.</summary>
    public abstract class MEPCurve : Element
    {
        readonly double size;

        protected MEPCurve(Document document, BuiltInCategory category, Line line, double size) : base(document, category)
        {
            this.size = size;
            Location = new LocationCurve { Curve = line };
            ConnectorManager = new ConnectorManager(this, 2);
        }

        public ConnectorManager ConnectorManager { get; }

        protected override BoundingBoxXYZ GetBounds() =>
            BoundingBoxXYZ.Around(((LocationCurve)Location).Curve.Tessellate(), size / 2);
    }

    public class MEPModel
    {
        internal MEPModel(ConnectorManager connectorManager)
        {
            ConnectorManager = connectorManager;
        }

        public ConnectorManager ConnectorManager { get; }
    }

    /// <summary>A placed family: equipment, or a fitting with connectors.</summary>
    public class FamilyInstance : Element
    {
        /// <summary>
        /// This stub builds instances with a public constructor at a point, optionally with
        /// connectors; Revit's FamilyInstance has no public constructor and is placed through the
        /// document's creation methods.
        /// </summary>
        public FamilyInstance(Document document, BuiltInCategory category, XYZ point, int connectorCount = 0)
            : base(document, category)
        {
            Location = new LocationPoint { Point = point };
            if (connectorCount > 0)
                MEPModel = new MEPModel(new ConnectorManager(this, connectorCount));
        }

        public MEPModel MEPModel { get; }
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class Conduit : MEPCurve
    {
        /// <summary>
        /// Revit makes conduits with Conduit.Create from a type and a level, not with a public
        /// constructor taking a diameter as here; cable trays likewise.
        /// </summary>
        public Conduit(Document document, Line line, double diameter)
            : base(document, BuiltInCategory.OST_Conduit, line, diameter)
        {
        }
    }

    public class CableTray : MEPCurve
    {
        public CableTray(Document document, Line line, double width)
            : base(document, BuiltInCategory.OST_CableTray, line, width)
        {
        }
    }
}
