/*
 * One conductor table row; GetBaseAmpacity maps a temperature up to 60 to Amp60, up to 75 to
 * Amp75, and anything higher to Amp90.
 */
namespace ValteVex
{
    internal class CableSize
    {
        public string Material;
        public string Size;

        public double Amp60;
        public double Amp75;
        public double Amp90;

        public double CircularMils;

        public double GetBaseAmpacity(int t)
        {
            if (t <= 60) return Amp60;
            if (t <= 75) return Amp75;
            return Amp90;
        }
    }
}
