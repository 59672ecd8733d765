/*
 * A Revit command that checks activation first, then lets the user pick elements and wraps the
 * conduits among them in one concrete-like box solid. Execute runs the activation check and hands
 * off to Run. Run gathers the picked conduits and opens the transaction. CreateEncasement does the
 * geometry: it merges the conduit bounding boxes and trims the box at both ends of the run's
 * longer horizontal axis. It pads the box across the run and vertically, extrudes the resulting
 * rectangle upward and stores it as a Generic Model DirectShape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Sellario.License;

namespace ValteVex
{
    [Transaction(TransactionMode.Manual)]
    public class ConduitConcreteEncasement : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // 🔐 License check before main logic
            if (!Sellario.License.LicenseManager.IsActivated())
            {
                // The activation dialog is modal, and the status is checked again after it closes,
                // so a successful activation continues straight into Run in the same invocation.
                using (var form = new Sellario.License.ActivationForm())
                    form.ShowDialog();

                if (!Sellario.License.LicenseManager.IsActivated())
                    return Result.Cancelled;
            }

            return Run(commandData);
        }

        internal Result Run(ExternalCommandData commandData)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            IList<Reference> selRefs;
            try
            {
                // PickObjects throws when the user cancels the pick, and this catch turns that or
                // any other failure into a quiet Cancelled result.
                selRefs = uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    "Select conduits to encase"
                );
            }
            catch
            {
                return Result.Cancelled;
            }

            // Picked elements that are not conduits are dropped silently, so a mixed selection
            // still works as long as one conduit is among it.
            var conduits = selRefs
                .Select(r => doc.GetElement(r))
                .OfType<Conduit>()
                .ToList();

            if (conduits.Count == 0)
            {
                TaskDialog.Show("Error", "No conduits selected.");
                return Result.Cancelled;
            }

            using (Transaction trans =
                new Transaction(doc, "Concrete Encasement"))
            {
                // With TransactionMode.Manual every model change needs a started transaction, and
                // if CreateEncasement throws, leaving the using block without Commit discards its
                // changes.
                trans.Start();

                CreateEncasement(doc, conduits);

                trans.Commit();
            }

            TaskDialog.Show(
                "Success",
                "Concrete encasement created successfully.");

            return Result.Succeeded;
        }

        private void CreateEncasement(
            Document doc,
            List<Conduit> conduits)
        {
            // Revit stores lengths in feet, so 3 in becomes 0.25 ft of padding and 6 in becomes
            // 0.5 ft trimmed from each end of the run.
            double offsetXY = UnitUtils.ConvertToInternalUnits(
                3, UnitTypeId.Inches);

            double inset = UnitUtils.ConvertToInternalUnits(
                6, UnitTypeId.Inches);

            BoundingBoxXYZ bbox = null;

            // Create combined bounding box
            foreach (Conduit c in conduits)
            {
                // A null view asks for the model-space box, and elements with no geometry return
                // null, which are skipped.
                BoundingBoxXYZ bb = c.get_BoundingBox(null);
                if (bb == null) continue;

                // The first usable box seeds the union, and each later box widens it by taking
                // per-axis minima and maxima.
                if (bbox == null)
                {
                    bbox = new BoundingBoxXYZ
                    {
                        Min = bb.Min,
                        Max = bb.Max
                    };
                }
                else
                {
                    bbox.Min = new XYZ(
                        Math.Min(bbox.Min.X, bb.Min.X),
                        Math.Min(bbox.Min.Y, bb.Min.Y),
                        Math.Min(bbox.Min.Z, bb.Min.Z));

                    bbox.Max = new XYZ(
                        Math.Max(bbox.Max.X, bb.Max.X),
                        Math.Max(bbox.Max.Y, bb.Max.Y),
                        Math.Max(bbox.Max.Z, bb.Max.Z));
                }
            }

            // When no conduit had a box, nothing is created, yet the transaction still commits and
            // Run reports success.
            if (bbox == null) return;

            // Determine horizontal direction
            double width = bbox.Max.X - bbox.Min.X;
            double height = bbox.Max.Y - bbox.Min.Y;

            // The larger XY extent is taken as the run direction, and ties count as X. Example: a
            // run 10 ft along X and 2 ft across gives a 9 ft long box, 2.5 ft wide and 0.5 ft
            // taller than the conduits.
            if (width >= height)
            {
                // Runs along X
                bbox.Min = new XYZ(
                    bbox.Min.X + inset,
                    bbox.Min.Y - offsetXY,
                    bbox.Min.Z - offsetXY);

                bbox.Max = new XYZ(
                    bbox.Max.X - inset,
                    bbox.Max.Y + offsetXY,
                    bbox.Max.Z + offsetXY);
            }
            else
            {
                // Runs along Y
                bbox.Min = new XYZ(
                    bbox.Min.X - offsetXY,
                    bbox.Min.Y + inset,
                    bbox.Min.Z - offsetXY);

                bbox.Max = new XYZ(
                    bbox.Max.X + offsetXY,
                    bbox.Max.Y - inset,
                    bbox.Max.Z + offsetXY);
            }

            // Rectangle profile
            List<Curve> edges = new List<Curve>
            {
                Line.CreateBound(
                    new XYZ(bbox.Min.X, bbox.Min.Y, bbox.Min.Z),
                    new XYZ(bbox.Max.X, bbox.Min.Y, bbox.Min.Z)),

                Line.CreateBound(
                    new XYZ(bbox.Max.X, bbox.Min.Y, bbox.Min.Z),
                    new XYZ(bbox.Max.X, bbox.Max.Y, bbox.Min.Z)),

                Line.CreateBound(
                    new XYZ(bbox.Max.X, bbox.Max.Y, bbox.Min.Z),
                    new XYZ(bbox.Min.X, bbox.Max.Y, bbox.Min.Z)),

                Line.CreateBound(
                    new XYZ(bbox.Min.X, bbox.Max.Y, bbox.Min.Z),
                    new XYZ(bbox.Min.X, bbox.Min.Y, bbox.Min.Z))
            };

            // The rectangle lies at Min.Z, so extruding along +Z by the box height fills the box
            // from Min.Z to Max.Z.
            Solid encSolid =
                GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { CurveLoop.Create(edges) },
                    XYZ.BasisZ,
                    bbox.Max.Z - bbox.Min.Z);

            DirectShape ds =
                DirectShape.CreateElement(
                    doc,
                    new ElementId(
                        BuiltInCategory.OST_GenericModel));

            // The application id and a fresh GUID tag the shape, so every run's encasement gets a
            // distinct data id.
            ds.ApplicationId = "ConduitEncasement";
            ds.ApplicationDataId =
                Guid.NewGuid().ToString();

            ds.SetShape(new List<GeometryObject> { encSolid });
        }
    }
}
