/*
 * A read-only Revit command that validates the license and then asks for a raceway number. It
 * collects the conduit and cable tray instances visible in the active view and keeps those whose
 * text parameter of that name matches the number. Both sides pass through NormalizeId before
 * comparison, so spacing, punctuation and case do not matter. The matches become the current
 * selection, the view is shown around them, and a dialog reports the count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Sellario.License;
using System.Windows.Forms;

namespace ValteVex
{
    /// <summary>
    /// External command: select all Conduit / Cable Tray instances
    /// that have Parameter "Raceway No" == text typed by user, in ACTIVE VIEW.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class SelectRacewayByNumberCommand : IExternalCommand
    {
        private const string RacewayParamName = "Raceway No";

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // 🔐 License check first
            DateTime expiryDate;
            // Only the NotActivated status gets an activation dialog and a second check. Expired,
            // offline-expired and other statuses show a message and cancel.
            LicenseManager.LicenseStatus licenseStatus = LicenseManager.ValidateLicense(out expiryDate);

            if (licenseStatus != LicenseManager.LicenseStatus.Valid)
            {
                if (licenseStatus == LicenseManager.LicenseStatus.NotActivated)
                {
                    using (ActivationForm form = new ActivationForm())
                        form.ShowDialog();

                    licenseStatus = LicenseManager.ValidateLicense(out expiryDate);
                    if (licenseStatus != LicenseManager.LicenseStatus.Valid)
                        return Result.Cancelled;
                }
                else
                {
                    string msg =
                        licenseStatus == LicenseManager.LicenseStatus.Expired
                        ? "License expired. Please renew your license."
                        : licenseStatus == LicenseManager.LicenseStatus.OfflineExpired
                            ? "Offline usage limit exceeded.\nPlease connect to the internet to revalidate."
                            : "License not valid.";

                    TaskDialog.Show("License", msg);
                    return Result.Cancelled;
                }
            }

            return Run(commandData);
        }

        internal Result Run(ExternalCommandData commandData)
        {
            // The null-conditional chain reports a missing document instead of throwing.
            UIDocument uiDoc = commandData?.Application?.ActiveUIDocument;
            if (uiDoc == null)
            {
                TaskDialog.Show("Select Raceway", "No active document.");
                return Result.Failed;
            }

            Document doc = uiDoc.Document;

            // ACTIVE VIEW ONLY
            Autodesk.Revit.DB.View activeView = doc.ActiveView;
            if (activeView == null)
            {
                TaskDialog.Show("Select Raceway", "No active view.");
                return Result.Failed;
            }

            // ---------- Ask user ----------
            string typedInput = AskForRacewayNo();
            // Null means the dialog was cancelled or closed. Empty text is not null and is handled
            // after normalization.
            if (typedInput == null)
                return Result.Cancelled;

            // Example: " rw-12 a " normalizes to "RW12A". Input made only of punctuation
            // normalizes to empty and stops here.
            string targetId = NormalizeId(typedInput);
            if (string.IsNullOrWhiteSpace(targetId))
            {
                TaskDialog.Show("Select Raceway", "Raceway No is empty.");
                return Result.Cancelled;
            }

            // ---------- Categories: Conduit + Cable Tray ----------
            var catList = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_Conduit,
                BuiltInCategory.OST_CableTray
            };

            List<ElementId> categoryIds = catList
                .Select(c => new ElementId(c))
                .ToList();

            var multiCatFilter =
                new ElementMulticategoryFilter(categoryIds);

            // Passing the view id limits the collector to elements visible in that view, and the
            // type filter drops element types that share these categories.
            IList<Element> candidates =
                new FilteredElementCollector(doc, activeView.Id)
                    .WherePasses(multiCatFilter)
                    .WhereElementIsNotElementType()
                    .ToElements();

            var matched = new List<ElementId>();

            foreach (var e in candidates)
            {
                // The lookup is by parameter name, and elements without such a parameter are
                // skipped.
                var param = e.LookupParameter(RacewayParamName);
                if (param == null)
                    continue;

                // Must be text param
                if (param.StorageType != StorageType.String)
                    continue;

                string valueStr = param.AsString();
                if (string.IsNullOrWhiteSpace(valueStr))
                    continue;

                string normalizedValue = NormalizeId(valueStr);

                // Because both values are normalized, "RW-12", "rw 12" and "RW12" all match one
                // another.
                if (string.Equals(
                        normalizedValue,
                        targetId,
                        StringComparison.OrdinalIgnoreCase))
                {
                    matched.Add(e.Id);
                }
            }

            // Finding nothing still returns Succeeded, because the search itself ran without
            // error.
            if (matched.Count == 0)
            {
                TaskDialog.Show(
                    "Select Raceway",
                    $"No Conduit or Cable Tray elements with \"{RacewayParamName}\" = \"{typedInput}\" found in the active view.");
                return Result.Succeeded;
            }

            // Select + show
            uiDoc.Selection.SetElementIds(matched);
            uiDoc.ShowElements(matched);

            TaskDialog.Show(
                "Select Raceway",
                $"Selected {matched.Count} element(s) with \"{RacewayParamName}\" = \"{typedInput}\" in the active view.");

            return Result.Succeeded;
        }

        /// <summary>
        /// Simple WinForms input to avoid extra UI-framework dependencies.
        /// </summary>
        private string AskForRacewayNo()
        {
            using (var frm = new RacewayInputForm())
            {
                var dr = frm.ShowDialog(); // dialog result
                if (dr == DialogResult.OK)
                {
                    // The dialog text is trimmed, so whitespace-only input comes back as an empty
                    // string rather than null.
                    return frm.RacewayNoText?.Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// Remove spaces and all non-alphanumeric characters, convert to upper-case.
        /// </summary>
        private string NormalizeId(string s)
        {
            // Null or whitespace-only input gives an empty string, which Run treats as no raceway
            // number.
            if (string.IsNullOrWhiteSpace(s))
                return "";

            s = s.Trim().ToUpperInvariant();

            var chars = new List<char>(s.Length);
            foreach (char c in s)
            {
                // char.IsLetterOrDigit accepts Unicode letters and digits, not only ASCII. The
                // earlier ToUpperInvariant keeps case folding the same whatever the user's
                // culture.
                if (char.IsLetterOrDigit(c))
                    chars.Add(c);
            }

            return new string(chars.ToArray());
        }
    }
}
