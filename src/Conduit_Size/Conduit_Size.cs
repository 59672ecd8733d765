/*
 * Holds fixed sizing tables: usable fill areas for each conduit size by material (rigid, PVC 80,
 * PVC 40, embedded), and tray widths with their maximum areas. Callers pick a conduit table with a
 * material string, or get the embedded table, and then read its entries. The embedded areas are
 * computed from the nominal diameter when the class is first used. Each accessor returns the
 * shared static list itself, so a caller that changes that list changes it for every later caller.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Sellario.License;

namespace ValteVex
{
    internal static class ConduitData
    {
        // --- Exposed (RGS) ---
        private static readonly List<ConduitSize> RGS = new List<ConduitSize>
{
    new ConduitSize { Name = "3/4\"",   UsableAreaFor3Plus = 0.22 },
    new ConduitSize { Name = "1\"",     UsableAreaFor3Plus = 0.36 },
    new ConduitSize { Name = "1 1/2\"", UsableAreaFor3Plus = 0.83 },
    new ConduitSize { Name = "2\"",     UsableAreaFor3Plus = 1.36 },
    new ConduitSize { Name = "2 1/2\"", UsableAreaFor3Plus = 1.95 },
    new ConduitSize { Name = "3\"",     UsableAreaFor3Plus = 3.00 },
    new ConduitSize { Name = "4\"",     UsableAreaFor3Plus = 5.15 }
};

        // PVC 80
        private static readonly List<ConduitSize> PVC80 = new List<ConduitSize>
{
    new ConduitSize { Name = "3/4\"",   UsableAreaFor3Plus = 0.16 },
    new ConduitSize { Name = "1\"",     UsableAreaFor3Plus = 0.28 },
    new ConduitSize { Name = "1 1/2\"", UsableAreaFor3Plus = 0.68 },
    new ConduitSize { Name = "2\"",     UsableAreaFor3Plus = 1.15 },
    new ConduitSize { Name = "2 1/2\"", UsableAreaFor3Plus = 1.65 },
    new ConduitSize { Name = "3\"",     UsableAreaFor3Plus = 2.58 },
    new ConduitSize { Name = "4\"",     UsableAreaFor3Plus = 4.50 }
};

        // PVC 40
        private static readonly List<ConduitSize> PVC40 = new List<ConduitSize>
{
    new ConduitSize { Name = "3/4\"",   UsableAreaFor3Plus = 0.20 },
    new ConduitSize { Name = "1\"",     UsableAreaFor3Plus = 0.33 },
    new ConduitSize { Name = "1 1/2\"", UsableAreaFor3Plus = 0.79 },
    new ConduitSize { Name = "2\"",     UsableAreaFor3Plus = 1.32 },
    new ConduitSize { Name = "2 1/2\"", UsableAreaFor3Plus = 1.88 },
    new ConduitSize { Name = "3\"",     UsableAreaFor3Plus = 2.91 },
    new ConduitSize { Name = "4\"",     UsableAreaFor3Plus = 5.02 }
};


        // --- Embedded ---
        private static readonly List<ConduitSize> Embedded = new List<ConduitSize>
{
    // Nominal size, UsableAreaFor3Plus = full inside area × 0.40
    MakeEmbedded("2\"", 2.0),
    MakeEmbedded("4\"", 4.0),
    MakeEmbedded("6\"", 6.0)
};
        /// <summary>
        /// Treats the nominal size as the inside diameter in inches. For 2.0: π × 2 × 2 / 4 ≈ 3.142
        /// in², and times 0.40 that gives about 1.257 in² usable.
        /// </summary>
        private static ConduitSize MakeEmbedded(string name, double diaIn)
        {
            double insideArea = Math.PI * diaIn * diaIn / 4.0; // in²
            double usable = insideArea * 0.40; // 40 % rule
            return new ConduitSize { Name = name, UsableAreaFor3Plus = usable };
        }

        // --- Accessors ---
        public static List<ConduitSize> GetExposedConduits(string material)
        {
            // Order matters: a string holding both "Rigid" and "80" maps to the rigid table.
            // Matching is case-sensitive, any other text (including an empty string) falls through
            // to PVC 40, and a null material throws.
            if (material.Contains("Rigid"))
                return RGS;
            else if (material.Contains("80"))
                return PVC80;
            else
                return PVC40; // default fallback
        }

        /// <summary>
        /// Returns the fixed 2, 4 and 6 inch list built by MakeEmbedded; no material choice applies
        /// here.
        /// </summary>
        public static List<ConduitSize> GetEmbeddedConduits()
        {
            return Embedded;
        }
    }

    /// <summary>
    /// One cable-tray width paired with its MaxArea value.
    /// </summary>
    internal class TraySize
    {
        public int WidthInches;
        public double MaxArea;
    }

    internal static class TrayData
    {
        /// <summary>
        /// Listed in ascending width, from 6 to 36 inches.
        /// </summary>
        public static readonly List<TraySize> Trays = new List<TraySize>
        {
            new TraySize { WidthInches = 6, MaxArea = 7 },
            new TraySize { WidthInches = 9, MaxArea = 10.5 },
            new TraySize { WidthInches = 12, MaxArea = 14 },
            new TraySize { WidthInches = 18, MaxArea = 21 },
            new TraySize { WidthInches = 24, MaxArea = 28 },
            new TraySize { WidthInches = 30, MaxArea = 36 },
            new TraySize { WidthInches = 36, MaxArea = 42 }
        };
    }
}
