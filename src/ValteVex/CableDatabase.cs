/*
 * Holds a static, in-memory table of copper and aluminium conductor sizes with their ampacities in
 * 60, 75 and 90 °C columns and their circular-mil areas, and answers lookups against it. Init must
 * run before FindSize or FindMinimum, because the list is only created there. Each row's area is
 * computed as the row is added, either from the AWG dictionary or by parsing the number in front
 * of "Kcmil".
 */
using System.Collections.Generic;
using System.Linq;

namespace ValteVex
{
    internal static class CableDatabase
    {
        /// <summary>
        /// Set before the list is filled, so a second Init call returns at once and the table is
        /// never built twice.
        /// </summary>
        private static bool init = false;
        private static List<CableSize> sizes;

        public static void Init()
        {
            if (init) return;
            init = true;

            sizes = new List<CableSize>();

            // Arguments are the size label followed by the 60, 75 and 90 °C ampacities, in
            // ascending size order. A label must be in AwgToCm or contain "Kcmil" to get a
            // non-zero area.
            AddCu("12 AWG", 20, 25, 30);
            AddCu("10 AWG", 30, 35, 40);
            AddCu("8 AWG", 40, 50, 55);
            AddCu("6 AWG", 55, 65, 75);
            AddCu("4 AWG", 70, 85, 95);
            AddCu("3 AWG", 85, 100, 115);
            AddCu("2 AWG", 95, 115, 130);
            AddCu("1 AWG", 110, 130, 145);
            AddCu("1/0 AWG", 125, 150, 170);
            AddCu("2/0 AWG", 145, 175, 195);
            AddCu("3/0 AWG", 165, 200, 225);
            AddCu("4/0 AWG", 195, 230, 260);
            AddCu("250 Kcmil", 215, 255, 290);
            AddCu("300 Kcmil", 240, 285, 320);
            AddCu("350 Kcmil", 260, 310, 350);
            AddCu("400 Kcmil", 280, 335, 380);
            AddCu("500 Kcmil", 320, 380, 430);
            AddCu("600 Kcmil", 350, 420, 475);
            AddCu("700 Kcmil", 385, 460, 520);
            AddCu("750 Kcmil", 400, 475, 535);

            AddAl("12 AWG", 15, 20, 25);
            AddAl("10 AWG", 25, 30, 35);
            AddAl("8 AWG", 35, 40, 45);
            AddAl("6 AWG", 40, 50, 55);
            AddAl("4 AWG", 55, 65, 75);
            AddAl("3 AWG", 65, 75, 85);
            AddAl("2 AWG", 75, 90, 100);
            AddAl("1 AWG", 85, 100, 115);
            AddAl("1/0 AWG", 100, 120, 135);
            AddAl("2/0 AWG", 115, 135, 150);
            AddAl("3/0 AWG", 130, 155, 175);
            AddAl("4/0 AWG", 150, 180, 205);
            AddAl("250 Kcmil", 170, 205, 230);
            AddAl("300 Kcmil", 195, 230, 260);
            AddAl("350 Kcmil", 210, 250, 280);
            AddAl("400 Kcmil", 225, 270, 305);
            AddAl("500 Kcmil", 260, 310, 350);
            AddAl("600 Kcmil", 285, 340, 385);
            AddAl("700 Kcmil", 315, 375, 425);
            AddAl("750 Kcmil", 320, 385, 435);
        }

        /// <summary>
        /// Case-insensitive map from AWG labels to circular mils. Kcmil sizes are not listed here
        /// and are handled by parsing in CM.
        /// </summary>
        private static readonly Dictionary<string, double> AwgToCm =
            new Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase)
            {
                { "12 AWG", 6530 },
                { "10 AWG", 10380 },
                { "8 AWG", 16510 },
                { "6 AWG", 26240 },
                { "4 AWG", 41740 },
                { "3 AWG", 52620 },
                { "2 AWG", 66360 },
                { "1 AWG", 83690 },
                { "1/0 AWG", 105600 },
                { "2/0 AWG", 133100 },
                { "3/0 AWG", 167800 },
                { "4/0 AWG", 211600 }
            };

        private static double CM(string size)
        {
            // Kcmil -> CM conversion
            if (AwgToCm.ContainsKey(size))
                return AwgToCm[size];

            // Example: "250 Kcmil" becomes "250" after the replace and trim, giving 250000. Labels
            // found in neither form fall through to 0, and the form then skips the voltage drop.
            if (size.Contains("Kcmil"))
                return double.Parse(
                    size.Replace("Kcmil", "").Trim()) * 1000.0;

            return 0;
        }

        private static void AddCu(string s,
            double a60, double a75, double a90)
        {
            sizes.Add(new CableSize
            {
                Material = "CU",
                Size = s,
                Amp60 = a60,
                Amp75 = a75,
                Amp90 = a90,
                CircularMils = CM(s)
            });
        }

        private static void AddAl(string s,
            double a60, double a75, double a90)
        {
            sizes.Add(new CableSize
            {
                Material = "AL",
                Size = s,
                Amp60 = a60,
                Amp75 = a75,
                Amp90 = a90,
                CircularMils = CM(s)
            });
        }

        /// <summary>
        /// Exact, case-sensitive match on both the material ("CU" or "AL") and the size label.
        /// Returns null when no row matches.
        /// </summary>
        public static CableSize FindSize(string m, string s)
        {
            return sizes.Find(x =>
                x.Material == m && x.Size == s);
        }

        /// <summary>
        /// Picks the row of material m with the smallest ampacity, in the column chosen by t, that
        /// still carries a. Example: "CU", 75, 120 skips 2 AWG (115) and returns 1 AWG (130). If no
        /// row is large enough, First throws InvalidOperationException.
        /// </summary>
        public static CableSize FindMinimum(string m,
            int t, double a)
        {
            return sizes
                .FindAll(x => x.Material == m &&
                    x.GetBaseAmpacity(t) >= a)
                .OrderBy(x => x.GetBaseAmpacity(t))
                .First();
        }
    }
}
