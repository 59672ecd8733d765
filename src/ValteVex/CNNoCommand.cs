/*
 * Tags a picked conduit, or the whole connected conduit run, with an area code, a noise rating, a
 * serial number and From/To IDs. Execute checks the license and hands off to Run only when the
 * license is valid. Run picks a conduit, walks its connectors through conduits and fittings to
 * collect the network, reads existing values to prefill CNNoDialog, and writes the dialog's values
 * inside one transaction. A serial already present on the network is reused; otherwise the next
 * number is computed from every conduit in the project. The last chosen mode is kept in a static
 * field for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Exceptions;
using Sellario.License;

#nullable enable

namespace ValteVex
{
    /// <summary>
    /// Manual mode lets Run open and commit its own Transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CNNoCommand : IExternalCommand
    {
        // Parameter names (account for trailing spaces)
        private const string AreaParamName = "Area Code";
        private const string NoiseParamName = "Noise Rating";
        private const string SerialParamName = "Serial No";
        private const string FromIdParamName = "From ID";
        private const string ToIdParamName = "To ID";

        // store last used mode for the session so dialog defaults remember EM/EX
        private static string _lastMode = "EM";

        /// <summary>
        /// Entry point that Revit calls. It returns Cancelled for every license state other than
        /// Valid, except NotActivated, which gets one chance to activate.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // ---------------------------
            // LICENSE GUARD
            // ---------------------------
            DateTime expiryDate;
            var licenseStatus = LicenseManager.ValidateLicense(out expiryDate);
            if (licenseStatus != LicenseManager.LicenseStatus.Valid)
            {
                // Handle each licensing state directly; on successful activation we proceed.
                switch (licenseStatus)
                {
                    // Shows the activation form modally, then validates once more. Only a Valid
                    // result falls through to Run, so closing the form without activating cancels
                    // the command.
                    case LicenseManager.LicenseStatus.NotActivated:
                        // User can activate now
                        using (var form = new ActivationForm())
                        {
                            form.ShowDialog();
                        }

                        // Re-validate once right after activation
                        licenseStatus = LicenseManager.ValidateLicense(out expiryDate);
                        if (licenseStatus != LicenseManager.LicenseStatus.Valid)
                        {
                            return Result.Cancelled;
                        }
                        break;

                    case LicenseManager.LicenseStatus.Expired:
                        TaskDialog.Show("License", "License expired. Please renew your license.");
                        return Result.Cancelled;

                    case LicenseManager.LicenseStatus.OfflineExpired:
                        TaskDialog.Show("License", "Offline usage limit exceeded.\nPlease connect to the internet to revalidate.");
                        return Result.Cancelled;

                    default:
                        TaskDialog.Show("License", "License not valid.");
                        return Result.Cancelled;
                }
            }

            return Run(commandData);
        }

        internal Result Run(ExternalCommandData commandData)
        {
            // Null-conditional access turns a missing application or a missing open document into
            // a Failed result instead of an exception.
            var uidoc = commandData?.Application?.ActiveUIDocument;
            if (uidoc == null)
            {
                TaskDialog.Show("CN_no", "No active Revit document.");
                return Result.Failed;
            }

            var doc = uidoc.Document;

            // --- Pick a conduit ---
            Reference pickedRef;
            try
            {
                // The filter admits only conduits, so the pick starts from a conduit. Pressing Esc
                // throws OperationCanceledException, which maps to Cancelled.
                pickedRef = uidoc.Selection.PickObject(ObjectType.Element, new ConduitSelectionFilter(), "Select a conduit (network) to tag");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }

            if (pickedRef == null)
            {
                TaskDialog.Show("CN_no", "No conduit selected.");
                return Result.Cancelled;
            }

            Element pickedElem = doc.GetElement(pickedRef);
            if (pickedElem == null)
            {
                TaskDialog.Show("CN_no", "Selected element not found.");
                return Result.Failed;
            }

            // Find connected conduit network (BFS) — over conduits AND fittings.
            var connected = FindConnectedNetworkIncludingFittings(doc, pickedElem);
            if (connected == null || connected.Count == 0)
            {
                TaskDialog.Show("CN_no", "No connected conduits found.");
                return Result.Cancelled;
            }

            // Select only conduit elements (Conduit category = -2008132)
            var conduitElements = connected.Where(e => e.Category != null && e.Category.Id.Value == (long)BuiltInCategory.OST_Conduit).Distinct().ToList();
            if (conduitElements.Count == 0)
            {
                TaskDialog.Show("CN_no", "No conduit elements found in the selected network.");
                return Result.Cancelled;
            }

            // --- Find existing serial number present on any element (instance or type) ---
            string? existingSerial = null;
            // Takes the first non-blank serial in traversal order, checking the instance before
            // its type. It reads string or integer storage only and ignores read errors. If
            // segments hold different serials, the one closest to the picked conduit in
            // breadth-first order wins.
            foreach (var el in conduitElements)
            {
                Parameter p = el.LookupParameter(SerialParamName) ?? GetParameterFromTypeSafe(doc, el, SerialParamName);
                if (p == null) continue;
                string v = null;
                try
                {
                    if (p.StorageType == StorageType.String) v = p.AsString();
                    else if (p.StorageType == StorageType.Integer) v = p.AsInteger().ToString();
                }
                catch { }
                if (!string.IsNullOrWhiteSpace(v))
                {
                    existingSerial = v.Trim();
                    break;
                }
            }

            // Suggested serial: if existing serial found, prefill it (we'll not auto-increment)
            string suggestedSerial = existingSerial ?? ComputeNextSerialNumber(doc);

            // Determine whether addin will treat this as "existing" so UI shows red label
            bool existingFound = existingSerial != null;

            // --- Attempt to read uniform values of other parameters across the network to prefill ---
            string uniformArea = GetUniformParameterValue(conduitElements, doc, AreaParamName);
            string uniformNoise = GetUniformParameterValue(conduitElements, doc, NoiseParamName);

            // FromID & ToID: prefill from values shared across the network
            string fromIdVal = GetUniformParameterValue(conduitElements, doc, FromIdParamName);
            string toIdVal = GetUniformParameterValue(conduitElements, doc, ToIdParamName);
            // GetUniformParameterValue returns "<multiple values>" when segments disagree. From/To
            // blank that sentinel here, while area and noise pass it through and the dialog blanks
            // it. The sentinel text must match in this method, in GetUniformParameterValue and in
            // CNNoDialog.
            string fromPrefill = (fromIdVal == "<multiple values>") ? "" : fromIdVal;
            string toPrefill = (toIdVal == "<multiple values>") ? "" : toIdVal;

            // Show dialog: pass suggested serial - defaultMode = last used
            using (var dlg = new CNNoDialog(
                suggestedSerial: suggestedSerial,
                existingFound: existingFound,
                areaPrefill: uniformArea,
                noisePrefill: uniformNoise,
                fromId: fromPrefill,
                toId: toPrefill,
                defaultModeIsEM: _lastMode == "EM"))
            {
                var dr = dlg.ShowDialog();
                if (dr != DialogResult.OK)
                    return Result.Cancelled;

                string mode = dlg.SelectedMode; // "EM" or "EX"
                // Stored only after OK, so a cancelled dialog keeps the previous default.
                _lastMode = mode; // remember for next time

                // Read values from dialog
                string areaCode = dlg.AreaCode?.Trim() ?? "";
                string noiseRating = dlg.NoiseRating?.Trim() ?? "";
                // In EM mode the dialog makes this box read-only, so the serial written is the
                // suggested one (existing or computed).
                string serial = dlg.SerialNo?.Trim() ?? "";
                string fromId = dlg.FromID?.Trim() ?? "";
                string toId = dlg.ToID?.Trim() ?? "";

                // Validate
                if (string.IsNullOrEmpty(serial))
                {
                    // Whitespace-only input was trimmed to empty above, so it is rejected too.
                    TaskDialog.Show("CN_no", "Serial No cannot be empty.");
                    return Result.Cancelled;
                }

                // If EM (entire loop) change behaviour:
                List<Element> targets;
                // EM writes to every conduit segment found. EX writes only to the picked conduit,
                // even though the prefills came from the whole network.
                if (mode == "EM")
                {
                    // apply to entire loop (all conduit elements found)
                    targets = conduitElements;
                }
                else // EX (single conduit) -
                {
                    // single: only the picked element
                    targets = new List<Element> { pickedElem };
                }

                // Write parameters
                int successCount = 0;
                // Counts are per parameter lookup, not per element: one element missing all three
                // always-written parameters adds three.
                int nullParamCount = 0;
                int readonlyCount = 0;

                // One transaction covers every element. It is committed even when some writes
                // fail, so partial results are kept and only reported.
                using (var t = new Transaction(doc, "Assign CN_no parameters"))
                {
                    t.Start();
                    foreach (var el in targets)
                    {
                        bool wroteAny = false;

                        // Area Code
                        Parameter pArea = GetParameterInstanceOrType(doc, el, AreaParamName);
                        // When a parameter is found on the type rather than the instance, writing
                        // it changes every instance of that type.
                        if (pArea == null) { nullParamCount++; }
                        else if (pArea.IsReadOnly) { readonlyCount++; }
                        else { wroteAny |= TrySetParameter(pArea, areaCode); }

                        // Noise Rating
                        Parameter pNoise = GetParameterInstanceOrType(doc, el, NoiseParamName);
                        if (pNoise == null) { nullParamCount++; }
                        else if (pNoise.IsReadOnly) { readonlyCount++; }
                        else { wroteAny |= TrySetParameter(pNoise, noiseRating); }

                        // Serial No — always write for targets (assign the serial to them)
                        Parameter pSerial = GetParameterInstanceOrType(doc, el, SerialParamName);
                        if (pSerial == null) { nullParamCount++; }
                        else if (pSerial.IsReadOnly) { readonlyCount++; }
                        else { wroteAny |= TrySetParameter(pSerial, serial); }

                        // From ID
                        if (!string.IsNullOrEmpty(fromId))
                        {
                            // Area and noise are written even when empty, which clears string
                            // parameters. From and To are looked up and written only when the
                            // dialog text is non-empty, so blank fields leave existing values.
                            Parameter pFromId = GetParameterInstanceOrType(doc, el, FromIdParamName);
                            if (pFromId == null) { nullParamCount++; }
                            else if (pFromId.IsReadOnly) { readonlyCount++; }
                            else { wroteAny |= TrySetParameter(pFromId, fromId); }
                        }

                        // To ID
                        if (!string.IsNullOrEmpty(toId))
                        {
                            Parameter pToId = GetParameterInstanceOrType(doc, el, ToIdParamName);
                            if (pToId == null) { nullParamCount++; }
                            else if (pToId.IsReadOnly) { readonlyCount++; }
                            else { wroteAny |= TrySetParameter(pToId, toId); }
                        }

                        // An element counts as a success if at least one set call reported true,
                        // even if its other parameters were missing or read-only.
                        if (wroteAny) successCount++;
                    }
                    t.Commit();
                }

                string resultMsg = $"Mode: {mode}\nAssigned values to {successCount} conduit element(s).\n";
                if (nullParamCount > 0) resultMsg += $"{nullParamCount} parameter lookups returned null (parameter not found on element and/or type).\n";
                if (readonlyCount > 0) resultMsg += $"{readonlyCount} parameters were read-only and could not be set.\n";
                TaskDialog.Show("CN_no", resultMsg);
            }

            return Result.Succeeded;
        }

        // --- Utility: check whether all elements in a collection share the same param value ---
        private static string GetUniformParameterValue(IEnumerable<Element> elems, Document doc, string paramName)
        {
            // The set is case-insensitive, so "A1" and "a1" count as one value and the first
            // spelling seen is returned. Elements without the parameter, with blank values, or
            // whose read throws are skipped, and ElementId storage is not read. A result of ""
            // means no element had a value. Doubles use the invariant culture, so 1.5 reads as
            // "1.5" on any system.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in elems)
            {
                var inst = e.LookupParameter(paramName) ?? (e.Document != null ? e.Document.GetElement(e.GetTypeId())?.LookupParameter(paramName) : null);
                if (inst == null) continue;
                try
                {
                    string val = null;
                    if (inst.StorageType == StorageType.String) val = inst.AsString();
                    else if (inst.StorageType == StorageType.Integer) val = inst.AsInteger().ToString();
                    else if (inst.StorageType == StorageType.Double) val = inst.AsDouble().ToString(CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(val)) set.Add(val.Trim());
                }
                catch { }
            }
            if (set.Count == 0) return "";
            if (set.Count == 1) return set.First();
            return "<multiple values>";
        }

        // Return parameter from instance first, otherwise from its type instance (or null)
        // If the param exists on the instance, returns that. Otherwise tries element type.
        private Parameter GetParameterInstanceOrType(Document doc, Element el, string paramName)
        {
            // Uses the same type fallback as GetParameterFromTypeSafe, plus a guard for an empty
            // name. An element without a type (InvalidElementId) yields null.
            if (el == null || doc == null || string.IsNullOrEmpty(paramName)) return null;
            Parameter p = el.LookupParameter(paramName);
            if (p != null) return p;
            ElementId typeId = el.GetTypeId();
            if (typeId == null || typeId == ElementId.InvalidElementId) return null;
            Element typeElem = doc.GetElement(typeId);
            return typeElem?.LookupParameter(paramName);
        }

        // Try to set a string parameter respecting storage type; true when the value was set.
        private bool TrySetParameter(Parameter p, string value)
        {
            // Returns false without throwing for null or read-only parameters and for text that
            // does not parse. Any exception from Set is swallowed and also reported as false.
            if (p == null) return false;
            if (p.IsReadOnly) return false;
            bool set = false;
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        set = p.Set(value ?? "");
                        break;

                    case StorageType.Integer:
                        // set only a whole number; other text leaves the value as it is
                        int ip;
                        // Empty text does not parse, so an integer parameter keeps its value when
                        // the field is blank.
                        if (int.TryParse(value, out ip))
                            set = p.Set(ip);
                        break;

                    case StorageType.Double:
                        double dv;
                        // The current culture is tried first. Under a culture such as de-DE, "1.5"
                        // fails the Float parse because no thousands separator is allowed, then
                        // succeeds against the invariant culture as 1.5. The number is stored as
                        // given, in Revit internal units.
                        if (double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out dv)) set = p.Set(dv);
                        else if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out dv)) set = p.Set(dv);
                        break;

                    case StorageType.ElementId:
                        // If the user-supplied value looks like an integer id, try to set it as ElementId
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            long idVal;
                            // A numeric string is treated as a raw element id; non-numeric text
                            // leaves the parameter unchanged.
                            if (long.TryParse(value, out idVal))
                            {
                                set = p.Set(new ElementId(idVal));
                            }
                            else
                            {
                                int intVal;
                                if (int.TryParse(value, out intVal))
                                {
                                    set = p.Set(new ElementId((long)intVal));
                                }
                            }
                        }
                        break;

                    default:
                        // nothing sensible to set for unknown storage
                        break;
                }
            }
            catch
            {
                // Setting failed (type mismatch or readonly) - swallow exception per flow, reported as not set
            }
            return set;
        }

        // Compute next serial by scanning existing Serial No values across project instance elements.
        private string ComputeNextSerialNumber(Document doc)
        {
            // Returns only digits. The largest number and the widest run are taken separately from
            // the trailing digit runs of all conduit instance serials. Example: "CN-007" and "A12"
            // give a maximum of 12 and a width of 3, so the result is "013". With no digits found
            // it returns "1".
            if (doc == null) return "1";

            var numbers = new List<string>();

            // Scans every conduit instance in the project, not just the picked network, so the
            // result exceeds the trailing number of any serial on any conduit.
            var collector = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Conduit)
                .WhereElementIsNotElementType();

            foreach (var el in collector)
            {
                Parameter p = el.LookupParameter(SerialParamName) ?? GetParameterFromTypeSafe(doc, el, SerialParamName);
                if (p == null) continue;
                string s = null;
                if (p.StorageType == StorageType.String) s = p.AsString();
                else if (p.StorageType == StorageType.Integer) s = p.AsInteger().ToString();
                if (!string.IsNullOrEmpty(s)) numbers.Add(s);
            }

            int maxNum = 0;
            int maxDigits = 0;
            var regex = new System.Text.RegularExpressions.Regex(@"(\d+)$");
            foreach (var v in numbers)
            {
                var m = regex.Match(v ?? "");
                int num;
                // Digit runs too large for int fail TryParse and are ignored.
                if (m.Success && int.TryParse(m.Groups[1].Value, out num))
                {
                    if (num > maxNum) maxNum = num;
                    if (m.Groups[1].Value.Length > maxDigits) maxDigits = m.Groups[1].Value.Length;
                }
            }

            int next = maxNum + 1;

            // Padding never truncates: when next has more digits than maxDigits, such as 999 going
            // to 1000 with width 3, it is returned in full.
            if (maxDigits > 0)
                return next.ToString().PadLeft(maxDigits, '0');
            else
                return next.ToString();
        }

        /// <summary>
        /// Returns the named parameter from the element's type, or null when the element has no
        /// valid type or the type lacks that parameter.
        /// </summary>
        private Parameter GetParameterFromTypeSafe(Document doc, Element el, string paramName)
        {
            if (doc == null || el == null) return null;
            ElementId typeId = el.GetTypeId();
            if (typeId == null || typeId == ElementId.InvalidElementId) return null;
            Element typeElem = doc.GetElement(typeId);
            return typeElem?.LookupParameter(paramName);
        }

        // BFS traversal - follows connectors from the picked element; accepts Conduit and ConduitFitting (including through fittings)
        private List<Element> FindConnectedNetworkIncludingFittings(Document doc, Element startEl)
        {
            // Breadth-first, so result order follows distance in connections from the start
            // element. The start element is always included, whatever its category.
            var result = new List<Element>();
            if (startEl == null || doc == null) return result;

            var queue = new Queue<Element>();
            // Ids are marked visited when enqueued, not when dequeued, so an element reachable
            // through several connectors is queued only once.
            var visitedIds = new HashSet<long>();

            queue.Enqueue(startEl);
            visitedIds.Add(startEl.Id.Value);

            while (queue.Count > 0)
            {
                Element curr = queue.Dequeue();
                result.Add(curr);

                ConnectorManager cm = null;
                // Conduits expose connectors as MEPCurve, and fittings expose them as family
                // instances through MEPModel. Any other element contributes no neighbours.
                var mepCurve = curr as MEPCurve;
                if (mepCurve != null)
                {
                    cm = mepCurve.ConnectorManager;
                }
                else
                {
                    var fi = curr as FamilyInstance;
                    if (fi != null && fi.MEPModel != null)
                        cm = fi.MEPModel.ConnectorManager;
                }

                if (cm == null) continue;

                foreach (Connector conn in cm.Connectors)
                {
                    // An exception for one connector skips the rest of its refs, and the loop
                    // moves on to the next connector.
                    try
                    {
                        // AllRefs lists the connectors joined to this one. Only owners in the
                        // conduit or conduit-fitting category are followed, so the walk stops at
                        // elements of any other category.
                        var refs = conn.AllRefs;
                        if (refs == null) { continue; }
                        foreach (Connector refConn in refs)
                        {
                            if (refConn == null) { continue; }
                            var owner = refConn.Owner;
                            if (owner == null) { continue; }
                            if (owner.Category == null) { continue; }

                            long catId = owner.Category.Id.Value;
                            bool isConduit = (catId == (long)BuiltInCategory.OST_Conduit);
                            bool isFitting = (catId == (long)BuiltInCategory.OST_ConduitFitting);

                            if (!isConduit && !isFitting) { continue; }

                            long ownerId = owner.Id.Value;
                            if (visitedIds.Contains(ownerId)) { continue; }

                            visitedIds.Add(ownerId);
                            queue.Enqueue(owner);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return result.Distinct().ToList();
        }
    }
}
