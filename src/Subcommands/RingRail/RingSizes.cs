/*
 * Holds ring size tables per country and turns a size, given as a number or as text such as "2
 * 1/4", into a ring radius. RingSizeDictionary stores each table as size → measurement.
 * RingMeasurementKind says whether that measurement is a diameter or a circumference, and
 * GetCircleRadius halves a diameter or divides a circumference by 2π. Text sizes are parsed at
 * construction and again at lookup by the same parser, so a display text maps back to its key.
 * RingSizes.Sizes is the static set of tables that the dialog lists by country name.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace LorleLix.Subcommands.RingRail
{
    /// <summary>
    /// リングのサイズ計測種別。直径か円周か。
    /// </summary>
    public enum RingMeasurementKind
    {
        Diameter,
        Circumference
    }

    /// <summary>
    /// リングのサイズと半径を紐づける辞書
    /// </summary>
    public class RingSizeDictionary
    {
        /// <summary>
        /// Decides whether GetCircleRadius treats stored values as diameters or circumferences.
        /// </summary>
        private readonly RingMeasurementKind measurementKind;
        private readonly IDictionary<double, double> dict;//リングサイズ | 半径
        private readonly IList<string> sizeDisplayTexts;//リングサイズの文字列、昇順

        public IEnumerable<double> Sizes => dict.Keys;

        /// <summary>
        /// Lists sizes in the order the source dictionary enumerates them; the dialog shows these
        /// texts and later passes them to GetCircleRadius(string).
        /// </summary>
        public IEnumerable<string> SizeDisplayTexts => sizeDisplayTexts;

        // サイズをdoubleで指定する場合
        public RingSizeDictionary(RingMeasurementKind measurementKind, IDictionary<double, double> dict)
        {
            this.measurementKind = measurementKind;
            this.dict = dict;//既にdouble化しているので変換不要
            // Invariant culture writes "1.5" with a dot regardless of the system locale, so
            // ParseRingSize can read it back.
            this.sizeDisplayTexts = dict.Keys.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
        }

        // サイズを文字列から変換する場合
        public RingSizeDictionary(RingMeasurementKind measurementKind, IDictionary<string, double> dict)
        {
            this.measurementKind = measurementKind;
            this.dict = new Dictionary<double, double>();
            this.sizeDisplayTexts = new List<string>();

            // Each text key is parsed to its numeric size while the original text is kept for
            // display; if two texts parse to the same number, the later value overwrites the
            // earlier one but both texts stay listed.
            foreach (KeyValuePair<string, double> kvp in dict)
            {
                var value = ParseRingSize(kvp.Key);
                this.dict[value] = kvp.Value;
                this.sizeDisplayTexts.Add(kvp.Key);
            }
        }

        /// <summary>
        /// リングのサイズから半径を取得
        /// </summary>
        public double GetCircleRadius(double ringSize)
        {
            // Throws KeyNotFoundException when the size is not in the table.
            double measureValue = dict[ringSize];
            if(measurementKind == RingMeasurementKind.Diameter)
            {
                // Diameter d gives radius d / 2, e.g. Japan size 10 → 16.0 → 8.0.
                return measureValue / 2.0;
            }
            else if(measurementKind == RingMeasurementKind.Circumference)
            {
                // Circumference c gives radius c / (2π), e.g. US "2 1/4" → 42.30 → about 6.732.
                return measureValue / Math.PI / 2.0;
            }

            // Reached only for an enum value outside the two named kinds.
            throw new ArgumentException("Invalid measurement kind");
        }

        /// <summary>
        /// リングのサイズから半径を取得
        /// </summary>
        public double GetCircleRadius(string ringSizeText)
        {
            // Uses the same parser as the text-keyed constructor, so "2 1/4" becomes 2.25 and
            // matches the stored key.
            double ringSize = ParseRingSize(ringSizeText);
            return GetCircleRadius(ringSize);
        }

        // リングサイズの文字列をdoubleに変換
        // いまいち汎用性のないコードだがリングサイズ専用なら十分
        private static double ParseRingSize(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                throw new FormatException("Ring size is empty.");

            // 全角スペース → 半角スペース（整数＋分数）
            var normalized = text.Trim().Replace('　', ' ');

            // 整数＋分数の形式（例: "1 1/2"）
            if (normalized.Contains(" "))
            {
                // For "1 1/2" this gives "1" and "1/2" and returns 1 + 0.5 = 1.5; any other part
                // count falls through to the checks below, where the inner spaces make parsing
                // throw FormatException.
                var parts = normalized.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                {
                    var whole = ParseDouble(parts[0]);
                    var fraction = ParseFraction(parts[1]);
                    return whole + fraction;
                }
            }

            // "1/2" のような分数単体
            if (normalized.Contains("/"))
            {
                return ParseFraction(normalized);
            }

            // 単純な数値（小数やEも対応）
            return ParseDouble(normalized);
        }

        private static double ParseFraction(string text)
        {
            // Requires exactly one slash, e.g. "3/4" → 0.75; "1/2/3" yields three parts and is
            // rejected.
            var parts = text.Split('/', StringSplitOptions.None);
            if (parts.Length != 2)
                throw new FormatException("Invalid fraction format: " + text);

            double numerator = ParseDouble(parts[0]);
            double denominator = ParseDouble(parts[1]);

            // No nonzero double has a magnitude below double.Epsilon, so this catches only a zero
            // denominator.
            if (Math.Abs(denominator) < double.Epsilon)
                throw new DivideByZeroException("Fraction denominator cannot be zero.");

            return numerator / denominator;
        }

        private static double ParseDouble(string text)
        {
            // Float allows surrounding whitespace, a sign, a decimal point and an exponent;
            // invariant culture fixes the decimal separator to a dot, and bad text throws
            // FormatException.
            return double.Parse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The table set is built once, when the class is first used, and every dialog shares it; its
    /// enumeration order sets the order of the country list.
    /// </summary>
    public static class RingSizes
    {
        // 日本：1～30号、直径(.5号あり)
        // US：2~13号、円周(クォーターサイズ)
        public static readonly IDictionary<string, RingSizeDictionary> Sizes = new Dictionary<string, RingSizeDictionary>{
            {"日本", new RingSizeDictionary(RingMeasurementKind.Diameter, new Dictionary<double, double>{
                                            {1, 13}, {1.5, 13.2}, {2, 13.4}, {2.5, 13.5}, {3, 13.7}, {3.5, 13.9}, {4, 14.0},
                    {4.5, 14.2}, {5, 14.4}, {5.5, 14.5}, {6, 14.7}, {6.5, 14.9}, {7, 15.0}, {7.5, 15.2}, {8, 15.4}, {8.5, 15.5},
                    {9, 15.7}, {9.5, 15.9}, {10, 16.0}, {10.5, 16.2}, {11, 16.4}, {11.5, 16.5}, {12, 16.7}, {12.5, 16.9}, {13, 17.0},
                    {13.5, 17.2}, {14, 17.4}, {14.5, 17.5}, {15, 17.7}, {15.5, 17.9}, {16, 18.0}, {16.5, 18.2}, {17, 18.4}, {17.5, 18.5},
                    {18, 18.7}, {18.5, 18.9}, {19, 19.0}, {19.5, 19.2}, {20, 19.4}, {20.5, 19.5}, {21, 19.7}, {21.5, 19.9}, {22, 20.0},
                    {22.5, 20.2}, {23, 20.4}, {23.5, 20.5}, {24, 20.7}, {24.5, 20.9}, {25, 21.0}, {25.5, 21.2}, {26, 21.4}, {26.5, 21.5},
                    {27, 21.7}, {27.5, 21.9}, {28, 22.0}, {28.5, 22.2}, {29, 22.4}, {29.5, 22.5}, {30, 22.7}})},
                     
            {"US", new RingSizeDictionary(RingMeasurementKind.Circumference, new Dictionary<string, double>{
                {"2", 41.70}, {"2 1/4", 42.30}, {"2 1/2", 42.90}, {"2 3/4", 43.60}, {"3", 44.20}, {"3 1/4", 44.80}, {"3 1/2", 45.50},
                {"3 3/4", 46.10}, {"4", 46.70}, {"4 1/4", 47.40}, {"4 1/2", 48.00}, {"4 3/4", 48.60}, {"5", 49.30}, {"5 1/4", 49.90},
                {"5 1/2", 50.50}, {"5 3/4", 51.20}, {"6", 51.80}, {"6 1/4", 52.40}, {"6 1/2", 53.10}, {"6 3/4", 53.70}, {"7", 54.40},
                {"7 1/4", 55.00}, {"7 1/2", 55.60}, {"7 3/4", 56.30}, {"8", 56.90}, {"8 1/4", 57.50}, {"8 1/2", 58.20}, {"8 3/4", 58.80},
                {"9", 59.50}, {"9 1/4", 60.10}, {"9 1/2", 60.70}, {"9 3/4", 61.40}, {"10", 62.00}, {"10 1/4", 62.60}, {"10 1/2", 63.30},
                {"10 3/4", 63.90}, {"11", 64.60}, {"11 1/4", 65.20}, {"11 1/2", 65.80}, {"11 3/4", 66.50}, {"12", 67.10}, {"12 1/4", 67.70},
                {"12 1/2", 68.40}, {"12 3/4", 69.00}, {"13", 69.70}})},
        };
    }
}
