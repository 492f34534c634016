/*
 * Declares the managed entry points into the NativeGuard native library: licence validation,
 * device identity, and gem, prong and curve geometry. It also declares the blittable structs and
 * the result enum that cross that boundary. Every import returns an int status and hands results
 * back through out parameters or caller-supplied buffers. The mesh kernels come in pairs: a
 * Get…Sizes call reports counts, and the matching Build… call takes one capacity per buffer and
 * reports how many items it wrote. Pointer parameters are raw nint addresses, so callers own that
 * memory and must keep it fixed in place until each call returns.
 */
namespace LorleLix.Licensing;

using System.Runtime.InteropServices;
using System.Text;

internal static class NativeBridge
{
    /// <summary>
    /// The runtime's native loader resolves this base name by trying platform-specific prefixes and
    /// extensions. Every import in the class binds to this one library.
    /// </summary>
    private const string DllName = "NativeGuard";

    /// <summary>
    /// Cdecl means the caller clears the stack after the call. It has to match how the native
    /// exports were built, or the stack is left unbalanced after every call through these imports.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_Ping();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_GetVersion();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_SelfCheck();

    /// <summary>
    /// The marshaller gives native code a UTF-16 buffer sized from the builder's capacity and
    /// copies the text back afterwards. The builder's Capacity must therefore be at least bufLen,
    /// or native writes can run past the buffer.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    internal static extern int NG_GetDeviceId([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder buf, int bufLen);

    /// <summary>
    /// Each byte array is passed as a pointer to its contents with no terminator. The two length
    /// arguments must be the exact byte counts of the encoded text. The validation outcome comes
    /// back in outResultCode, separate from the function's own return value.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_ValidateLicenseText(
        byte[] licenseTextUtf8,
        int licenseTextLen,
        byte[] publicKeyPemUtf8,
        int publicKeyPemLen,
        out int outResultCode);

    /// <summary>
    /// The same buffer rule as NG_GetDeviceId applies, but the text is marshalled as single-byte
    /// ANSI characters. outBufferLen must not exceed the builder's capacity.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    internal static extern int NG_GetLastLicenseDiagnostics(
        [Out, MarshalAs(UnmanagedType.LPStr)] StringBuilder outBufferUtf8,
        int outBufferLen);

    /// <summary>
    /// flipGem is marshalled as a single byte because of I1, not as the default four-byte Windows
    /// BOOL. circleData and existingGemData are handed over as raw addresses, each followed by its
    /// element count, and their memory must stay pinned or unmanaged until the call returns. The
    /// three outputs come back as separate x, y, z doubles: base centre, placed centre and placed
    /// normal.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_EvaluateGemPlacement(
        double sourceX,
        double sourceY,
        double sourceZ,
        double baseNormalX,
        double baseNormalY,
        double baseNormalZ,
        double diameter,
        double height,
        int placementMode,
        [MarshalAs(UnmanagedType.I1)] bool flipGem,
        double snapDistance,
        double nonOverlapTolerance,
        nint circleData,
        int circleCount,
        nint existingGemData,
        int existingGemCount,
        out int snappedCircleIndex,
        out double outBaseCenterX,
        out double outBaseCenterY,
        out double outBaseCenterZ,
        out double outPlacedCenterX,
        out double outPlacedCenterY,
        out double outPlacedCenterZ,
        out double outPlacedNormalX,
        out double outPlacedNormalY,
        out double outPlacedNormalZ);

    /// <summary>
    /// acceptedCapacity tells native code how many entries the acceptedIndices buffer can hold.
    /// acceptedCount returns how many entries it reports. Unlike the single placement call, this
    /// one takes no snap distance and returns no positions.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_EvaluateGemBatchPlacement(
        nint candidateCircleData,
        int candidateCircleCount,
        nint existingGemData,
        int existingGemCount,
        double defaultHeight,
        int placementMode,
        [MarshalAs(UnmanagedType.I1)] bool flipGem,
        double nonOverlapTolerance,
        nint acceptedIndices,
        int acceptedCapacity,
        out int acceptedCount);

    /// <summary>
    /// Returns four counts, one for each of the four buffers that NG_BuildGemOnSurfaceRoundKernel
    /// fills. Those counts can be used to size the buffers before the build call.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_GetGemOnSurfaceRoundKernelSizes(
        out int vertexCount,
        out int faceCount,
        out int ngonVertexIndexCount,
        out int ngonFaceIndexCount);

    /// <summary>
    /// Each buffer is paired with its capacity. The four out counts report what was actually
    /// written, which can be fewer than the capacities passed in.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_BuildGemOnSurfaceRoundKernel(
        nint outVertices,
        int vertexCapacity,
        nint outFaces,
        int faceCapacity,
        nint outNgonVertexIndices,
        int ngonVertexIndexCapacity,
        nint outNgonFaceIndices,
        int ngonFaceIndexCapacity,
        out int outVertexCount,
        out int outFaceCount,
        out int outNgonVertexIndexCount,
        out int outNgonFaceIndexCount);

    /// <summary>
    /// Both sampleData and outPoints are raw buffers. outCapacity bounds how many points native
    /// code may write, and outCount returns the number produced. refinePasses is an int count,
    /// while all the radius and threshold arguments are doubles.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_EvaluateShapeKeepRebuildPoints(
        nint sampleData,
        int sampleCount,
        double domainMin,
        double domainMax,
        double cornerThreshold,
        double refineResolution,
        int refinePasses,
        double decimateRadiusT,
        double decimateRadiusS,
        nint outPoints,
        int outCapacity,
        out int outCount);

    /// <summary>
    /// The vertex and normal buffers carry separate counts. The bounding box is passed as six
    /// scalars rather than as a struct. The inferred results return through ten out doubles: a
    /// three-part origin, a three-part normal, then diameter, height and the two depths.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_InferGemFromMesh(
        nint vertexData,
        int vertexCount,
        nint normalData,
        int normalCount,
        double bboxMinX,
        double bboxMinY,
        double bboxMinZ,
        double bboxMaxX,
        double bboxMaxY,
        double bboxMaxZ,
        out double outOriginX,
        out double outOriginY,
        out double outOriginZ,
        out double outNormalX,
        out double outNormalY,
        out double outNormalZ,
        out double outDiameter,
        out double outHeight,
        out double outDepthUp,
        out double outDepthDown);

    /// <summary>
    /// The settings struct is passed by value, so its five doubles are copied into the native call
    /// in field declaration order.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_BuildProngProfile(
        NativeProngSettings settings,
        nint outPoints,
        int capacity,
        out int outCount);


    /// <summary>
    /// Every gem shape from here on follows the same pair: a sizes query for vertex, face and
    /// girdle-point counts, then a build call. The build call takes a capacity for each of its
    /// three buffers and returns the three counts written.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_GetGemRoundKernelSizes(
        out int vertexCount,
        out int faceCount,
        out int girdlePointCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_BuildGemRoundKernel(
        nint outVertices,
        int vertexCapacity,
        nint outFaces,
        int faceCapacity,
        nint outGirdlePoints,
        int girdlePointCapacity,
        out int outVertexCount,
        out int outFaceCount,
        out int outGirdlePointCount);

    /// <summary>
    /// The oval pair has the same signatures as the round pair; only the exported names differ.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_GetGemOvalKernelSizes(
        out int vertexCount,
        out int faceCount,
        out int girdlePointCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_BuildGemOvalKernel(
        nint outVertices,
        int vertexCapacity,
        nint outFaces,
        int faceCapacity,
        nint outGirdlePoints,
        int girdlePointCapacity,
        out int outVertexCount,
        out int outFaceCount,
        out int outGirdlePointCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_GetGemPearshapeKernelSizes(
        out int vertexCount,
        out int faceCount,
        out int girdlePointCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_BuildGemPearshapeKernel(
        nint outVertices,
        int vertexCapacity,
        nint outFaces,
        int faceCapacity,
        nint outGirdlePoints,
        int girdlePointCapacity,
        out int outVertexCount,
        out int outFaceCount,
        out int outGirdlePointCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_GetGemMarquiseKernelSizes(
        out int vertexCount,
        out int faceCount,
        out int girdlePointCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_BuildGemMarquiseKernel(
        nint outVertices,
        int vertexCapacity,
        nint outFaces,
        int faceCapacity,
        nint outGirdlePoints,
        int girdlePointCapacity,
        out int outVertexCount,
        out int outFaceCount,
        out int outGirdlePointCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_GetGemEmeraldKernelSizes(
        out int vertexCount,
        out int faceCount,
        out int girdlePointCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_BuildGemEmeraldKernel(
        nint outVertices,
        int vertexCapacity,
        nint outFaces,
        int faceCapacity,
        nint outGirdlePoints,
        int girdlePointCapacity,
        out int outVertexCount,
        out int outFaceCount,
        out int outGirdlePointCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_GetGemPrincessKernelSizes(
        out int vertexCount,
        out int faceCount,
        out int girdlePointCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_BuildGemPrincessKernel(
        nint outVertices,
        int vertexCapacity,
        nint outFaces,
        int faceCapacity,
        nint outGirdlePoints,
        int girdlePointCapacity,
        out int outVertexCount,
        out int outFaceCount,
        out int outGirdlePointCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_GetGemRadiantSquareKernelSizes(
        out int vertexCount,
        out int faceCount,
        out int girdlePointCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_BuildGemRadiantSquareKernel(
        nint outVertices,
        int vertexCapacity,
        nint outFaces,
        int faceCapacity,
        nint outGirdlePoints,
        int girdlePointCapacity,
        out int outVertexCount,
        out int outFaceCount,
        out int outGirdlePointCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_GetGemCushionSquareKernelSizes(
        out int vertexCount,
        out int faceCount,
        out int girdlePointCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_BuildGemCushionSquareKernel(
        nint outVertices,
        int vertexCapacity,
        nint outFaces,
        int faceCapacity,
        nint outGirdlePoints,
        int girdlePointCapacity,
        out int outVertexCount,
        out int outFaceCount,
        out int outGirdlePointCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_GetGemCushionKernelSizes(
        out int vertexCount,
        out int faceCount,
        out int girdlePointCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_BuildGemCushionKernel(
        nint outVertices,
        int vertexCapacity,
        nint outFaces,
        int faceCapacity,
        nint outGirdlePoints,
        int girdlePointCapacity,
        out int outVertexCount,
        out int outFaceCount,
        out int outGirdlePointCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_GetGemTrilliantKernelSizes(
        out int vertexCount,
        out int faceCount,
        out int girdlePointCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_BuildGemTrilliantKernel(
        nint outVertices,
        int vertexCapacity,
        nint outFaces,
        int faceCapacity,
        nint outGirdlePoints,
        int girdlePointCapacity,
        out int outVertexCount,
        out int outFaceCount,
        out int outGirdlePointCount);

    /// <summary>
    /// The heart pair keeps the same parameter order as every other shape, so callers can share the
    /// sizing-then-building code across all of them.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_GetGemHeartKernelSizes(
        out int vertexCount,
        out int faceCount,
        out int girdlePointCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NG_BuildGemHeartKernel(
        nint outVertices,
        int vertexCapacity,
        nint outFaces,
        int faceCapacity,
        nint outGirdlePoints,
        int girdlePointCapacity,
        out int outVertexCount,
        out int outFaceCount,
        out int outGirdlePointCount);
}

/// <summary>
/// Members carry explicit values, so reordering them leaves each name tied to the same integer.
/// </summary>
internal enum NativeLicenseValidationResult
{
    Success = 0,
    InvalidText = 1,
    ParseFailed = 2,
    MissingField = 3,
    InvalidSignature = 4,
    DeviceMismatch = 5,
    NotSupported = 6,
    /// <summary>
    /// This value sits apart from the contiguous range 0 to 6.
    /// </summary>
    NativeInternalError = 100
}

/// <summary>
/// Like every struct below, this one uses C#'s default sequential layout with only blittable
/// fields. The field order is the memory layout native code reads, so reordering fields silently
/// swaps values. Three doubles make 24 bytes per element.
/// </summary>
internal struct NativeMeshNormal
{
    public double X;
    public double Y;
    public double Z;
}

internal struct NativeMeshVertex
{
    public double X;
    public double Y;
    public double Z;
}

/// <summary>
/// Five doubles make 40 bytes, passed by value into NG_BuildProngProfile.
/// </summary>
internal struct NativeProngSettings
{
    public double VerticalOffset;
    public double CapHeight;
    public double Diameter;
    public double TopLength;
    public double BottomLength;
}

/// <summary>
/// Two doubles make 16 bytes per profile point.
/// </summary>
internal struct NativeProngProfilePoint
{
    public double OffsetZ;
    public double Radius;
}

internal struct NativeGemVertex
{
    public double X;
    public double Y;
    public double Z;
}

/// <summary>
/// Four int indices make 16 bytes per face, against 24 bytes for each vertex.
/// </summary>
internal struct NativeGemFace
{
    public int A;
    public int B;
    public int C;
    public int D;
}

internal struct NativeGemPoint
{
    public double X;
    public double Y;
    public double Z;
}

/// <summary>
/// Four doubles plus one int come to 36 bytes of fields. Default alignment pads each element to 40
/// bytes, so a buffer for n points needs 40 × n bytes.
/// </summary>
internal struct NativeRebuildPoint
{
    public double T;
    public double PointX;
    public double PointY;
    public double PointZ;
    public int Kind;
}

/// <summary>
/// Ten doubles make 80 bytes per sample.
/// </summary>
internal struct NativeCurveSample
{
    public double T;
    public double PointX;
    public double PointY;
    public double PointZ;
    public double TangentX;
    public double TangentY;
    public double TangentZ;
    public double CurvatureX;
    public double CurvatureY;
    public double CurvatureZ;
}

/// <summary>
/// Seven doubles make 56 bytes per circle.
/// </summary>
internal struct NativePlacementCircle
{
    public double CenterX;
    public double CenterY;
    public double CenterZ;
    public double NormalX;
    public double NormalY;
    public double NormalZ;
    public double Diameter;
}

/// <summary>
/// The extra OffsetRadius makes 64 bytes per element. Circle and gem buffers therefore cannot share
/// an element size.
/// </summary>
internal struct NativePlacementGem
{
    public double CenterX;
    public double CenterY;
    public double CenterZ;
    public double NormalX;
    public double NormalY;
    public double NormalZ;
    public double Diameter;
    public double OffsetRadius;
}
