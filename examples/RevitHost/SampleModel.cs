/*
 * Builds an in-memory document inside one transaction: a 3D active view, four model lines
 * outlining a 10 m by 8 m rectangle, three conduits, two cable trays, two panels, two sheets and
 * two DWG export setups. Conduits a and b are chained through a two-connector fitting and share
 * raceway number RD1, while c (RD2) stands alone. Every raceway gets Raceway No, Serial No and an
 * empty Noise Rating, and the conduits also get empty Area Code, From ID and To ID. All positions
 * are given in metres through M.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace RevitHost
{
    /// <summary>The small model the host opens: a 10 m x 8 m room, raceways, panels, sheets and DWG setups.</summary>
    public static class SampleModel
    {
        /// <summary>
        /// Scales metres to Revit's internal feet: M(10, 0, 0) is about 32.81 ft along x.
        /// </summary>
        static XYZ M(double x, double y, double z) =>
            new XYZ(x, y, z) * UnitUtils.ConvertToInternalUnits(1, UnitTypeId.Meters);

        public static Document Build()
        {
            var doc = new Document("Sample model");
            using (var t = new Transaction(doc, "Sample model"))
            {
                t.Start();
                doc.ActiveView = new View(doc, ViewType.ThreeD, "{3D}");

                XYZ[] room = { M(0, 0, 0), M(10, 0, 0), M(10, 8, 0), M(0, 8, 0) };
                // The modulo closes the outline: at i = 3 it joins room[3] back to room[0].
                for (int i = 0; i < 4; i++)
                    new ModelCurve(doc, Line.CreateBound(room[i], room[(i + 1) % 4]));

                var conduitType = new ElementType(doc, BuiltInCategory.OST_Conduit, "Rigid Steel Conduit");
                // Two inches is 2/12, about 0.167 ft; the 12-inch tray width below is exactly 1
                // ft.
                double diameter = UnitUtils.ConvertToInternalUnits(2, UnitTypeId.Inches);
                var a = Raceway(new Conduit(doc, Line.CreateBound(M(1, 1, 3), M(4, 1, 3)), diameter), "RD1", "");
                var fitting = new FamilyInstance(doc, BuiltInCategory.OST_ConduitFitting, M(4, 1, 3), 2);
                var b = Raceway(new Conduit(doc, Line.CreateBound(M(4, 1, 3), M(4, 4, 3)), diameter), "RD1", "");
                var c = Raceway(new Conduit(doc, Line.CreateBound(M(6.5, 1, 3), M(8.5, 1, 3)), diameter), "RD2", "007");
                // Connector 1 of a meets connector 0 of the fitting at (4, 1, 3), and the
                // fitting's connector 1 meets connector 0 of b.
                a.ConnectorManager.Lookup(1).ConnectTo(fitting.MEPModel.ConnectorManager.Lookup(0));
                fitting.MEPModel.ConnectorManager.Lookup(1).ConnectTo(b.ConnectorManager.Lookup(0));
                foreach (var conduit in new[] { a, b, c })
                {
                    conduit.ChangeTypeId(conduitType.Id);
                    conduit.AddParameter("Area Code", "");
                    conduit.AddParameter("From ID", "");
                    conduit.AddParameter("To ID", "");
                }

                double width = UnitUtils.ConvertToInternalUnits(12, UnitTypeId.Inches);
                Raceway(new CableTray(doc, Line.CreateBound(M(4, 5, 3), M(9, 5, 3)), width), "TR1", "");
                Raceway(new CableTray(doc, Line.CreateBound(M(9.5, 2.5, 3), M(9.5, 7.5, 3)), width), "TR2", "");

                Panel(doc, M(1, 1, 1), "MDB-01");
                Panel(doc, M(9, 7, 1), "LP-02");

                new ViewSheet(doc, "E-101", "Lighting Layout");
                new ViewSheet(doc, "E-102", "Power Layout");
                doc.AddDWGExportSetup("Sellario DWG");
                doc.AddDWGExportSetup("Consultant AutoCAD 2018");
                t.Commit();
            }
            return doc;
        }

        /// <summary>
        /// Returns its argument with the type it was given, so callers keep Conduit or CableTray
        /// access.
        /// </summary>
        static T Raceway<T>(T raceway, string racewayNo, string serialNo) where T : Element
        {
            raceway.AddParameter("Raceway No", racewayNo);
            raceway.AddParameter("Serial No", serialNo);
            raceway.AddParameter("Noise Rating", "");
            return raceway;
        }

        static void Panel(Document doc, XYZ point, string name)
        {
            var panel = new FamilyInstance(doc, BuiltInCategory.OST_ElectricalEquipment, point) { Name = name };
            panel.AddParameter("Panel Name", name);
        }
    }
}
