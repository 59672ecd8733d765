/*
 * Lookup tables for the calculator: an ambient temperature correction factor by insulation rating,
 * and an equipment ground size chosen from the load current.
 */
namespace ValteVex
{
    internal static class AmbientCorrectionFactor
    {
        public static double GetFactor(int t, double a)
        {
            // Ambient up to 30 gives 1.0, and the bands up to 40 and above 40 each give one factor
            // per rating. Any rating other than 75 or 90 uses the 60 °C value; 90 °C insulation at
            // 35 °C gives 0.91.
            if (a <= 30) return 1.0;
            if (a <= 40)
                return t == 90 ? 0.91 :
                       t == 75 ? 0.88 : 0.82;
            return t == 90 ? 0.82 :
                   t == 75 ? 0.75 : 0.58;
        }
    }

    internal class GroundSize
    {
        public double Max;
        public string CopperSize;
        public string AluminumSize;

        public string GetGroundLabel(string m) =>
            m == "CU" ? CopperSize : AluminumSize;
    }

    internal static class GroundDatabase
    {
        private static System.Collections.Generic.List<GroundSize> rows =
            new System.Collections.Generic.List<GroundSize>
        {
            new GroundSize{Max=100,CopperSize="8 AWG",AluminumSize="6 AWG"},
            new GroundSize{Max=200,CopperSize="6 AWG",AluminumSize="4 AWG"},
            new GroundSize{Max=400,CopperSize="3 AWG",AluminumSize="1 AWG"},
            new GroundSize{Max=600,CopperSize="1 AWG",AluminumSize="2/0 AWG"},
            new GroundSize{Max=1000,CopperSize="2/0 AWG",AluminumSize="4/0 AWG"},
            new GroundSize{Max=2000,CopperSize="250 Kcmil",AluminumSize="400 Kcmil"}
        };

        /// <summary>
        /// Returns the first row whose Max is at least the load, relying on ascending order, and
        /// the material plays no part. Example: 150 A gives 6 AWG copper or 4 AWG aluminium, and
        /// above 2000 A the result is null.
        /// </summary>
        public static GroundSize SelectGround(string m, double a) =>
            rows.Find(x => a <= x.Max);
    }
}
