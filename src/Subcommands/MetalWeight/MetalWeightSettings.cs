/*
 * Holds the constants that shape the metal weight dialog: the spacer width between columns, the
 * range, step, precision and default of each specific gravity stepper, and the ordered material
 * list. Empty entries in Materials become blank separator rows rather than input rows.
 */
namespace LorleLix.Subcommands.MetalWeight;

/// <summary>
///     メタルウェイトダイアログに表示する材質一覧の定数
/// 
///     ● Materials:
///       表示する材質名の並び（空文字は空行を意味します）
/// </summary>
public class MetalWeightSettings
{
    public const int SpacerWidth = 24; // ラベル間のスペース幅

    public const double SpecificGravityMin = 0.0;
    public const double SpecificGravityMax = 100.0;
    public const int SpecificGravityDecimalPlaces = 1;
    public const double SpecificGravityIncrement = 0.1;
    /// <summary>
    /// With a default of 0, every weight shows 0.00 until a gravity is entered, and Reset returns
    /// the steppers to this value.
    /// </summary>
    public const double SpecificGravityDefault = 0.0;

    /// <summary>
    ///     表示する材質名
    ///     
    ///     値がある場合はラベルと入力行が並びます。
    ///     空の文字列("")がある場合は、その箇所に空行が入ります。
    /// </summary>
    public static readonly string[] Materials =
    [
        "Silver950",
        "Silver925",
        "",                 // ← 空行
        "K18 YellowGold",
        "K18 PinkGold",
        "K18 WhiteGold",
        "K14 YellowGold",
        "K14 PinkGold",
        "K14 WhiteGold",
        "K10 YellowGold",
        "K10 PinkGold",
        "K10 WhiteGold",
        "",                 // ← 空行
        "K9 YellowGold",
        "",                 // ← 空行
        "Platinum 950",
        "Platinum 900",
        "Platinum 850"
    ];
}
