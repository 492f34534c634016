/*
 * Holds the options for placing a gem or circle on a surface, with attributes giving each option's
 * label, range and enabling flag. Setting CreateMode keeps IsGemMode and IsCircleMode in step, and
 * those flags and their combination are what the EnableIf names point to.
 */
using LorleLix.Common.Settings;

namespace LorleLix.Subcommands.GemOnSurface;

public class GemOnSurfaceSettings
{
    /// <summary>
    /// CreateGem and GirdleToSurface both equal 0, and the other pair both equal 1, so each pair is
    /// only meaningful within its own setting.
    /// </summary>
    public static int CreateGem = 0;
    public static int CreateCircle = 1;
    public static int GirdleToSurface = 0;
    public static int TableToSurface = 1;

    [SelectSetting("{GosCreateMode}", Values = ["{CreateGem}", "{GosCreateCircle}"])]
    public int CreateMode
    {
        get => createMode;
        // Both flags are rewritten on every set, so a value other than 0 or 1 leaves both false.
        set
        {
            createMode = value;
            IsGemMode = createMode == CreateGem;
            IsCircleMode = createMode == CreateCircle;
        }
    }

    private int createMode = GemOnSurfaceSettings.CreateGem;

    /// <summary>
    /// These defaults must match createMode's initial CreateGem, because the field initializer does
    /// not run the setter.
    /// </summary>
    public bool IsGemMode { get; set; } = true;
    public bool IsCircleMode { get; set; } = false;

    public bool IsGemOrCircleMode => IsGemMode || IsCircleMode;

    [BoolSetting("{GosPlaceGemOnCircle}", EnableIf = nameof(IsCircleMode))]
    public bool PlaceGemOnCircle { get; set; } = false;

    [DoubleSetting("{GosGemHeight}", MinValue = -5, MaxValue = 5, Precision = 2, EnableIf = nameof(IsGemOrCircleMode))]
    public double Height { get; set; } = 0;

    [SelectSetting("{GosPlacementMode}", Values = ["{GosGirdleToSurface}", "{GosTableToSurface}"], EnableIf = nameof(IsGemOrCircleMode))]
    public int PlacementMode { get; set; } = GirdleToSurface;

    [BoolSetting("{GosFlipGem}", EnableIf = nameof(IsGemOrCircleMode))]
    public bool FlipGem { get; set; } = false;

    [DoubleSetting("{GosOffsetRadius}", Precision = 2, MinValue = 0, MaxValue = 2, EnableIf = nameof(IsGemMode))]
    public double OffsetRadius { get; set; } = 0.1;

    [DoubleSetting("{GosGemDiameter}", MinValue = 0.5, MaxValue = 20, Precision = 2)]
    public double Diameter { get; set; } = 2;

    [BoolSetting("{GosCreateGirdle}", EnableIf = nameof(IsGemMode))]
    public bool CreateGirdle { get; set; } = false;

    [BoolSetting("{BlockMode}", EnableIf = nameof(IsGemMode))]
    public bool BlockMode { get; set; } = true;
}
