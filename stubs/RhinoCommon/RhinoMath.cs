// Stand-in for the CAD host's SDK: RhinoMath and the unit systems.
namespace Rhino
{
    public static class RhinoMath
    {
        public const double ZeroTolerance = 2.3283064365386963E-10;
        internal const double UnsetValue = -1.23432101234321E+308;

        internal static bool IsValidDouble(double x) => x != UnsetValue && double.IsFinite(x);

        public static double UnitScale(UnitSystem from, UnitSystem to) => MetersPerUnit(from) / MetersPerUnit(to);

        private static double MetersPerUnit(UnitSystem unit) => unit switch
        {
            UnitSystem.Millimeters => 0.001,
            UnitSystem.Centimeters => 0.01,
            _ => 1.0,
        };
    }

    public enum UnitSystem
    {
        None = 0,
        Millimeters = 2,
        Centimeters = 3,
    }
}
