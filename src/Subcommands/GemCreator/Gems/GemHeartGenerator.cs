/*
 * Produces a heart-shaped faceted gem as a Rhino mesh plus a girdle curve. A kernel of vertices
 * and indexed faces is first requested from the native bridge. That request queries the sizes,
 * fills unmanaged buffers of that capacity, then copies the records back and checks them. If that
 * path fails or yields invalid data, a kernel is built from the coordinate and face tables held in
 * this class. The kernel is then turned into a cleaned, faceted mesh. The girdle is taken from the
 * mesh's longest naked edge or, failing that, from its widest horizontal section.
 */
using System;
using System.Collections.Generic;
using LorleLix.Common.Geometry;
using LorleLix.Licensing;
using LorleLix.Subcommands.GemCreator.Base;
using Rhino;
using Rhino.Geometry;

namespace LorleLix.Subcommands.GemCreator.Gems
{
	/// <summary>
	/// Implements both the gem generator and geometry creator contracts and holds no instance
	/// state, so every call regenerates the gem from scratch.
	/// </summary>
	internal class GemHeartGenerator : IGemGenerator, IGeometryCreator
	{
		/// <summary>
		/// Container for a gem's vertex list and face list; faces refer to vertices by their
		/// zero-based position in Vertices.
		/// </summary>
		private sealed class GemHeartKernel
		{
			public List<NativeGemVertex> Vertices { get; } = new List<NativeGemVertex>();
			/// <summary>
			/// Each face holds three or four indices; a negative D marks a triangle, as AddFace and
			/// BuildMeshFromKernel both assume.
			/// </summary>
			public List<NativeGemFace> Faces { get; } = new List<NativeGemFace>();
		}

		/// <summary>
		/// Reference size of the generated gem; CreateTransform divides requested sizes by these to
		/// get scale factors. The managed data spans X and Y from -3.28 to 3.28 (6.56) and Z from
		/// -2.688 to 1.252 (3.94), matching these values.
		/// </summary>
		public double DefaultLength => 6.56;
		public double DefaultWidth => 6.56;
		public double DefaultDepth => 3.94;

		public string GeometryName => "gem_heart";

		/// <summary>
		/// The mesh must exist before the girdle because the girdle is derived from that mesh's
		/// edges or sections.
		/// </summary>
		public GemModel GenerateGem()
		{
			Mesh gemMesh = BuildGemHeartMesh(ResolveGemHeartKernel());
			Curve girdle = BuildGemHeartGirdle(gemMesh);

			return new GemModel(gemMesh, girdle);
		}

		private static GemHeartKernel ResolveGemHeartKernel()
		{
			GemHeartKernel nativeKernel;
			// The native kernel is used when its build succeeds, otherwise the managed kernel is
			// built; either result then passes the validity check, which can still swap in the
			// managed kernel.
			return EnsureValidGemHeartKernel(
				TryBuildGemHeartKernelNative(out nativeKernel) ? nativeKernel : BuildGemHeartKernelManaged());
		}

		/// <summary>
		/// Returns the given kernel if it has vertices, faces, finite coordinates and in-range
		/// indices; otherwise returns a freshly built managed kernel.
		/// </summary>
		private static GemHeartKernel EnsureValidGemHeartKernel(GemHeartKernel kernel)
		{
			return IsKernelValid(kernel) ? kernel : BuildGemHeartKernelManaged();
		}

		private static Mesh BuildGemHeartMesh(GemHeartKernel kernel)
		{
			// Topology and vertex coordinates must come only from kernel.
			return BuildMeshFromKernel(kernel);
		}

		private static Curve BuildGemHeartGirdle(Mesh mesh)
		{
			// Runtime girdle must come only from computed mesh outline.
			return BuildGirdleCurveFromMesh(mesh);
		}

		private static GemHeartKernel BuildGemHeartKernelManaged()
		{
			return BuildManagedKernelFromExplicitData();
		}

		/// <summary>
		/// The vertex order must stay fixed, since faces store positions in the combined list
		/// rather than coordinates.
		/// </summary>
		private static GemHeartKernel BuildManagedKernelFromExplicitData()
		{
			GemHeartKernel kernel = new GemHeartKernel();
			AppendHeartVertices(kernel);
			AppendHeartFaces(kernel);
			return kernel;
		}

		/// <summary>
		/// Part1 fills indices 0 to 60 and Part2 fills 61 to 117, 118 vertices in all; inserting or
		/// moving a vertex shifts every later index and breaks the face tables.
		/// </summary>
		private static void AppendHeartVertices(GemHeartKernel kernel)
		{
			AppendHeartVerticesPart1(kernel);
			AppendHeartVerticesPart2(kernel);
		}

		private static void AppendHeartVerticesPart1(GemHeartKernel kernel)
		{
			// This first table holds the negative-X side and points on the X = 0 centre line; no
			// entry has positive X.
			AddVertex(kernel, 0.0000, 1.3280, -2.3160);
			AddVertex(kernel, 0.0000, 0.7710, -2.6880);
			AddVertex(kernel, -0.5310, 0.9400, -2.2670);
			AddVertex(kernel, -2.6350, 2.8190, 0.2080);
			AddVertex(kernel, -2.6440, 1.5440, 1.0740);
			AddVertex(kernel, -2.0620, 0.6480, 1.2520);
			AddVertex(kernel, -1.8320, -0.5130, 1.0740);
			AddVertex(kernel, -3.0000, 0.2780, 0.4080);
			AddVertex(kernel, -0.9390, -1.2090, 1.2520);
			AddVertex(kernel, -0.3200, -2.2290, 1.0740);
			AddVertex(kernel, -1.6870, -1.8670, 0.4080);
			AddVertex(kernel, -1.8400, 1.9050, 1.2520);
			AddVertex(kernel, -1.5230, 2.5190, 1.0740);
			AddVertex(kernel, 0.0000, 2.3160, 1.2520);
			AddVertex(kernel, -2.6350, 2.8190, 0.4080);
			AddVertex(kernel, -1.7690, 3.2440, 0.4080);
			AddVertex(kernel, -2.2300, 3.0880, 0.3530);
			AddVertex(kernel, -0.4810, 2.7720, 0.8500);
			AddVertex(kernel, -0.9630, 3.2290, 0.4470);
			AddVertex(kernel, -1.4460, 3.2800, 0.3850);
			AddVertex(kernel, -2.8620, 2.5840, 0.3740);
			AddVertex(kernel, -3.0330, 2.3070, 0.3570);
			AddVertex(kernel, -3.1800, 2.0100, 0.3730);
			AddVertex(kernel, -3.2590, 1.6900, 0.4080);
			AddVertex(kernel, -3.2800, 1.3420, 0.3700);
			AddVertex(kernel, -3.2240, 0.9780, 0.3580);
			AddVertex(kernel, -3.1260, 0.6240, 0.3950);
			AddVertex(kernel, 0.0000, 2.6540, 0.9560);
			AddVertex(kernel, -0.2370, 2.8760, 0.7620);
			AddVertex(kernel, -0.5080, 3.0550, 0.6050);
			AddVertex(kernel, -0.9630, 3.2290, 0.0810);
			AddVertex(kernel, -1.4460, 3.2800, 0.2070);
			AddVertex(kernel, -1.7690, 3.2440, 0.2080);
			AddVertex(kernel, -2.2300, 3.0880, 0.2710);
			AddVertex(kernel, -2.8540, 2.5780, 0.2290);
			AddVertex(kernel, -3.0330, 2.3070, 0.2520);
			AddVertex(kernel, -3.1800, 2.0100, 0.2390);
			AddVertex(kernel, -3.2590, 1.6900, 0.2080);
			AddVertex(kernel, -3.2800, 1.3420, 0.2430);
			AddVertex(kernel, -3.2240, 0.9780, 0.2530);
			AddVertex(kernel, -3.1260, 0.6240, 0.2220);
			AddVertex(kernel, -3.0000, 0.2780, 0.2080);
			AddVertex(kernel, -0.4640, 0.4630, -2.1570);
			AddVertex(kernel, 0.0000, 2.6540, -0.7330);
			AddVertex(kernel, -0.2370, 2.8760, -0.4360);
			AddVertex(kernel, -2.7920, -0.1980, 0.3850);
			AddVertex(kernel, -2.4760, -0.7870, 0.4080);
			AddVertex(kernel, -2.1060, -1.3450, 0.3780);
			AddVertex(kernel, -2.7920, -0.1980, 0.2320);
			AddVertex(kernel, -2.4760, -0.7870, 0.2080);
			AddVertex(kernel, -2.1060, -1.3450, 0.2380);
			AddVertex(kernel, -1.6870, -1.8670, 0.2080);
			AddVertex(kernel, -1.2220, -2.3490, 0.3780);
			AddVertex(kernel, -1.2220, -2.3490, 0.2370);
			AddVertex(kernel, -0.7150, -2.7850, 0.4080);
			AddVertex(kernel, -0.7150, -2.7850, 0.2080);
			AddVertex(kernel, -0.3010, -3.0870, 0.3960);
			AddVertex(kernel, -0.3010, -3.0870, 0.2190);
			AddVertex(kernel, 0.0000, -3.2800, 0.4080);
			AddVertex(kernel, 0.0000, -3.2800, 0.2080);
			AddVertex(kernel, 0.0000, 0.2140, -2.3340);
		}

		private static void AppendHeartVerticesPart2(GemHeartKernel kernel)
		{
			// Apart from its last four entries, every point here is a Part1 point with the same Y
			// and Z and X negated, giving the positive-X half.
			AddVertex(kernel, 0.5310, 0.9400, -2.2670);
			AddVertex(kernel, 2.6350, 2.8190, 0.2080);
			AddVertex(kernel, 2.6440, 1.5440, 1.0740);
			AddVertex(kernel, 2.0620, 0.6480, 1.2520);
			AddVertex(kernel, 1.8320, -0.5130, 1.0740);
			AddVertex(kernel, 3.0000, 0.2780, 0.4080);
			AddVertex(kernel, 0.9390, -1.2090, 1.2520);
			AddVertex(kernel, 0.3200, -2.2290, 1.0740);
			AddVertex(kernel, 1.6870, -1.8670, 0.4080);
			AddVertex(kernel, 1.8400, 1.9050, 1.2520);
			AddVertex(kernel, 1.5230, 2.5190, 1.0740);
			AddVertex(kernel, 2.6350, 2.8190, 0.4080);
			AddVertex(kernel, 1.7690, 3.2440, 0.4080);
			AddVertex(kernel, 2.2300, 3.0880, 0.3530);
			AddVertex(kernel, 0.4810, 2.7720, 0.8500);
			AddVertex(kernel, 0.9630, 3.2290, 0.4470);
			AddVertex(kernel, 1.4460, 3.2800, 0.3850);
			AddVertex(kernel, 2.8620, 2.5840, 0.3740);
			AddVertex(kernel, 3.0330, 2.3070, 0.3570);
			AddVertex(kernel, 3.1800, 2.0100, 0.3730);
			AddVertex(kernel, 3.2590, 1.6900, 0.4080);
			AddVertex(kernel, 3.2800, 1.3420, 0.3700);
			AddVertex(kernel, 3.2240, 0.9780, 0.3580);
			AddVertex(kernel, 3.1260, 0.6240, 0.3950);
			AddVertex(kernel, 0.2370, 2.8760, 0.7620);
			AddVertex(kernel, 0.5080, 3.0550, 0.6050);
			AddVertex(kernel, 0.9630, 3.2290, 0.0810);
			AddVertex(kernel, 1.4460, 3.2800, 0.2070);
			AddVertex(kernel, 1.7690, 3.2440, 0.2080);
			AddVertex(kernel, 2.2300, 3.0880, 0.2710);
			AddVertex(kernel, 2.8540, 2.5780, 0.2290);
			AddVertex(kernel, 3.0330, 2.3070, 0.2520);
			AddVertex(kernel, 3.1800, 2.0100, 0.2390);
			AddVertex(kernel, 3.2590, 1.6900, 0.2080);
			AddVertex(kernel, 3.2800, 1.3420, 0.2430);
			AddVertex(kernel, 3.2240, 0.9780, 0.2530);
			AddVertex(kernel, 3.1260, 0.6240, 0.2220);
			AddVertex(kernel, 3.0000, 0.2780, 0.2080);
			AddVertex(kernel, 0.4640, 0.4630, -2.1570);
			AddVertex(kernel, 0.2370, 2.8760, -0.4360);
			AddVertex(kernel, 2.7920, -0.1980, 0.3850);
			AddVertex(kernel, 2.4760, -0.7870, 0.4080);
			AddVertex(kernel, 2.1060, -1.3450, 0.3780);
			AddVertex(kernel, 2.7920, -0.1980, 0.2320);
			AddVertex(kernel, 2.4760, -0.7870, 0.2080);
			AddVertex(kernel, 2.1060, -1.3450, 0.2380);
			AddVertex(kernel, 1.6870, -1.8670, 0.2080);
			AddVertex(kernel, 1.2220, -2.3490, 0.3780);
			AddVertex(kernel, 1.2220, -2.3490, 0.2370);
			AddVertex(kernel, 0.7150, -2.7850, 0.4080);
			AddVertex(kernel, 0.7150, -2.7850, 0.2080);
			AddVertex(kernel, 0.3010, -3.0870, 0.3960);
			AddVertex(kernel, 0.3010, -3.0870, 0.2190);
			// Indices 114 and 115, centre-line points at the top height 1.252, are used only by
			// faces in AppendHeartFacesPart2.
			AddVertex(kernel, 0.0000, -1.9480, 1.2520);
			AddVertex(kernel, 0.0000, 0.5480, 1.2520);
			// Indices 116 and 117, a pair mirrored about X = 0, are likewise referenced only by
			// the last faces of Part2.
			AddVertex(kernel, -0.5080, 3.0550, -0.1870);
			AddVertex(kernel, 0.5080, 3.0550, -0.1870);
		}

		/// <summary>
		/// Faces index the full 118-vertex list; Part1 faces already refer to indices up to 99,
		/// which only the second vertex table supplies. This part adds 88 faces and Part2 adds 33,
		/// 121 in total.
		/// </summary>
		private static void AppendHeartFaces(GemHeartKernel kernel)
		{
			AppendHeartFacesPart1(kernel);
			AppendHeartFacesPart2(kernel);
		}

		private static void AppendHeartFacesPart1(GemHeartKernel kernel)
		{
			AddFace(kernel, 0, 1, 2, 3);
			AddFace(kernel, 4, 7, 6, 5);
			AddFace(kernel, 6, 10, 9, 8);
			AddFace(kernel, 5, 6, 8);
			AddFace(kernel, 11, 4, 5);
			AddFace(kernel, 12, 11, 13);
			AddFace(kernel, 12, 14, 4, 11);
			AddFace(kernel, 12, 15, 16, 14);
			AddFace(kernel, 12, 18, 19, 15);
			AddFace(kernel, 14, 20, 21, 4);
			AddFace(kernel, 21, 22, 23, 4);
			AddFace(kernel, 23, 24, 25, 4);
			AddFace(kernel, 25, 26, 7, 4);
			AddFace(kernel, 13, 17, 18, 12);
			AddFace(kernel, 13, 27, 28, 17);
			AddFace(kernel, 28, 29, 18, 17);
			AddFace(kernel, 18, 30, 31, 19);
			AddFace(kernel, 19, 31, 32, 15);
			AddFace(kernel, 15, 32, 33, 16);
			AddFace(kernel, 16, 33, 3, 14);
			AddFace(kernel, 3, 34, 20, 14);
			AddFace(kernel, 35, 21, 20, 34);
			AddFace(kernel, 35, 36, 22, 21);
			AddFace(kernel, 22, 36, 37, 23);
			AddFace(kernel, 23, 37, 38, 24);
			AddFace(kernel, 38, 39, 25, 24);
			AddFace(kernel, 25, 39, 40, 26);
			AddFace(kernel, 26, 40, 41, 7);
			AddFace(kernel, 0, 3, 33, 32);
			AddFace(kernel, 3, 2, 35, 34);
			AddFace(kernel, 35, 2, 37, 36);
			AddFace(kernel, 37, 2, 39, 38);
			AddFace(kernel, 1, 42, 41, 2);
			AddFace(kernel, 39, 2, 41, 40);
			AddFace(kernel, 30, 0, 32, 31);
			AddFace(kernel, 27, 43, 44, 28);
			AddFace(kernel, 7, 45, 46, 6);
			AddFace(kernel, 6, 46, 47, 10);
			AddFace(kernel, 7, 41, 48, 45);
			AddFace(kernel, 45, 48, 49, 46);
			AddFace(kernel, 46, 49, 50, 47);
			AddFace(kernel, 47, 50, 51, 10);
			AddFace(kernel, 10, 51, 53, 52);
			AddFace(kernel, 52, 53, 55, 54);
			AddFace(kernel, 54, 55, 57, 56);
			AddFace(kernel, 56, 57, 59, 58);
			AddFace(kernel, 9, 54, 56, 58);
			AddFace(kernel, 9, 10, 52, 54);
			AddFace(kernel, 1, 60, 51, 42);
			AddFace(kernel, 60, 59, 57, 55);
			AddFace(kernel, 55, 53, 51, 60);
			AddFace(kernel, 49, 42, 51, 50);
			AddFace(kernel, 41, 42, 49, 48);
			// From here on faces use indices 61 and above to build the positive-X half, with
			// shared centre-line indices such as 0, 1 and 13 stitching the halves together.
			AddFace(kernel, 0, 62, 61, 1);
			AddFace(kernel, 63, 64, 65, 66);
			AddFace(kernel, 65, 67, 68, 69);
			AddFace(kernel, 64, 67, 65);
			AddFace(kernel, 70, 64, 63);
			AddFace(kernel, 71, 13, 70);
			AddFace(kernel, 71, 70, 63, 72);
			AddFace(kernel, 71, 72, 74, 73);
			AddFace(kernel, 71, 73, 77, 76);
			AddFace(kernel, 72, 63, 79, 78);
			AddFace(kernel, 79, 63, 81, 80);
			AddFace(kernel, 81, 63, 83, 82);
			AddFace(kernel, 83, 63, 66, 84);
			AddFace(kernel, 13, 71, 76, 75);
			AddFace(kernel, 13, 75, 85, 27);
			AddFace(kernel, 85, 75, 76, 86);
			AddFace(kernel, 76, 77, 88, 87);
			AddFace(kernel, 77, 73, 89, 88);
			AddFace(kernel, 73, 74, 90, 89);
			AddFace(kernel, 74, 72, 62, 90);
			AddFace(kernel, 62, 72, 78, 91);
			AddFace(kernel, 92, 91, 78, 79);
			AddFace(kernel, 92, 79, 80, 93);
			AddFace(kernel, 80, 81, 94, 93);
			AddFace(kernel, 81, 82, 95, 94);
			AddFace(kernel, 95, 82, 83, 96);
			AddFace(kernel, 83, 84, 97, 96);
			AddFace(kernel, 84, 66, 98, 97);
			AddFace(kernel, 0, 89, 90, 62);
			AddFace(kernel, 62, 91, 92, 61);
			AddFace(kernel, 92, 93, 94, 61);
			AddFace(kernel, 94, 95, 96, 61);
			AddFace(kernel, 1, 61, 98, 99);
			AddFace(kernel, 96, 97, 98, 61);
			AddFace(kernel, 87, 88, 89, 0);
		}

		/// <summary>
		/// Closes the remaining regions, including the centre-line faces around indices 114 and 115
		/// and the faces that use 116 and 117.
		/// </summary>
		private static void AppendHeartFacesPart2(GemHeartKernel kernel)
		{
			AddFace(kernel, 27, 85, 100, 43);
			AddFace(kernel, 66, 65, 102, 101);
			AddFace(kernel, 65, 69, 103, 102);
			AddFace(kernel, 66, 101, 104, 98);
			AddFace(kernel, 101, 102, 105, 104);
			AddFace(kernel, 102, 103, 106, 105);
			AddFace(kernel, 103, 69, 107, 106);
			AddFace(kernel, 69, 108, 109, 107);
			AddFace(kernel, 108, 110, 111, 109);
			AddFace(kernel, 110, 112, 113, 111);
			AddFace(kernel, 112, 58, 59, 113);
			AddFace(kernel, 68, 58, 112, 110);
			AddFace(kernel, 68, 110, 108, 69);
			AddFace(kernel, 1, 99, 107, 60);
			AddFace(kernel, 60, 111, 113, 59);
			AddFace(kernel, 111, 60, 107, 109);
			AddFace(kernel, 105, 106, 107, 99);
			AddFace(kernel, 98, 104, 105, 99);
			AddFace(kernel, 58, 68, 114, 9);
			AddFace(kernel, 8, 9, 114);
			AddFace(kernel, 67, 114, 68);
			AddFace(kernel, 5, 115, 13, 11);
			AddFace(kernel, 64, 70, 13, 115);
			AddFace(kernel, 115, 5, 8, 114);
			AddFace(kernel, 115, 114, 67, 64);
			AddFace(kernel, 43, 0, 44);
			AddFace(kernel, 43, 100, 0);
			AddFace(kernel, 0, 30, 116, 44);
			AddFace(kernel, 0, 100, 117, 87);
			AddFace(kernel, 28, 44, 116, 29);
			AddFace(kernel, 85, 86, 117, 100);
			AddFace(kernel, 29, 116, 30, 18);
			AddFace(kernel, 86, 76, 87, 117);
		}

		/// <summary>
		/// Any exception thrown while sizing, building or copying is caught and reported as false,
		/// so ResolveGemHeartKernel falls back to the managed tables.
		/// </summary>
		private static bool TryBuildGemHeartKernelNative(out GemHeartKernel kernel)
		{
			kernel = null;
			try
			{
				int vertexCount;
				int faceCount;
				// Sizing comes first because the buffers below are allocated from these counts.
				if (!TryGetGemHeartNativeBuildSizes(out vertexCount, out faceCount))
				{
					return false;
				}

				return TryBuildGemHeartKernelNativeWithBuffers(vertexCount, faceCount, out kernel);
			}
			catch
			{
				// Native bridge call must remain non-fatal so managed fallback can be used safely.
				return false;
			}
		}

		private static bool TryGetGemHeartNativeBuildSizes(out int vertexCount, out int faceCount)
		{
			int girdlePointCount;
			int nativeResult =
				NativeBridge.NG_GetGemHeartKernelSizes(out vertexCount, out faceCount, out girdlePointCount);
			// Success needs a zero result code, at least one vertex and one face, and a
			// non-negative girdle count; the girdle count is otherwise ignored.
			return nativeResult == 0 && vertexCount > 0 && faceCount > 0 && girdlePointCount >= 0;
		}

		private static bool TryBuildGemHeartKernelNativeWithBuffers(
			int vertexCount,
			int faceCount,
			out GemHeartKernel kernel)
		{
			kernel = null;
			// Struct sizes come from the marshaller so offsets of i * size match the unmanaged
			// layout of each record.
			int vertexSize = System.Runtime.InteropServices.Marshal.SizeOf<NativeGemVertex>();
			int faceSize = System.Runtime.InteropServices.Marshal.SizeOf<NativeGemFace>();

			// Buffers are sized exactly to the counts reported earlier; the finally block frees
			// both on every exit path, including the early false returns.
			System.IntPtr vertexBuffer =
				System.Runtime.InteropServices.Marshal.AllocHGlobal(vertexSize * vertexCount);
			System.IntPtr faceBuffer =
				System.Runtime.InteropServices.Marshal.AllocHGlobal(faceSize * faceCount);
			try
			{
				int outVertexCount;
				int outFaceCount;
				int outGirdlePointCount;
				// The girdle buffer is passed as a null pointer with capacity 0, so only vertices
				// and faces are requested; the girdle is rebuilt later from the mesh.
				int buildResult = NativeBridge.NG_BuildGemHeartKernel(
					vertexBuffer,
					vertexCount,
					faceBuffer,
					faceCount,
					System.IntPtr.Zero,
					0,
					out outVertexCount,
					out outFaceCount,
					out outGirdlePointCount);
				// Reported counts must not exceed the allocated capacities, otherwise reading them
				// back would run past the buffers.
				if (!IsValidGemHeartNativeBuildOutput(
					buildResult,
					outVertexCount,
					outFaceCount,
					outGirdlePointCount,
					vertexCount,
					faceCount))
				{
					return false;
				}

				GemHeartKernel nativeKernel = new GemHeartKernel();
				if (!TryMarshalGemHeartNativeVertices(nativeKernel, vertexBuffer, vertexSize, outVertexCount))
				{
					return false;
				}
				// Face indices are not range-checked here; that happens afterwards in
				// IsKernelValid.
				MarshalGemHeartNativeFaces(nativeKernel, faceBuffer, faceSize, outFaceCount);

				kernel = nativeKernel;
				return true;
			}
			finally
			{
				System.Runtime.InteropServices.Marshal.FreeHGlobal(vertexBuffer);
				System.Runtime.InteropServices.Marshal.FreeHGlobal(faceBuffer);
			}
		}

		private static bool IsValidGemHeartNativeBuildOutput(
			int buildResult,
			int outVertexCount,
			int outFaceCount,
			int outGirdlePointCount,
			int maxVertexCount,
			int maxFaceCount)
		{
			return buildResult == 0 &&
			       outVertexCount > 0 &&
			       outFaceCount > 0 &&
			       outGirdlePointCount >= 0 &&
			       outVertexCount <= maxVertexCount &&
			       outFaceCount <= maxFaceCount;
		}

		private static bool TryMarshalGemHeartNativeVertices(
			GemHeartKernel nativeKernel,
			System.IntPtr vertexBuffer,
			int vertexSize,
			int outVertexCount)
		{
			for (int i = 0; i < outVertexCount; i++)
			{
				NativeGemVertex vertex = System.Runtime.InteropServices.Marshal
					.PtrToStructure<NativeGemVertex>(System.IntPtr.Add(vertexBuffer, i * vertexSize));
				// A single NaN or infinite coordinate rejects the whole native kernel, leading to
				// the managed fallback.
				if (!IsFinite(vertex.X) || !IsFinite(vertex.Y) || !IsFinite(vertex.Z))
				{
					return false;
				}

				nativeKernel.Vertices.Add(vertex);
			}

			return true;
		}

		private static void MarshalGemHeartNativeFaces(
			GemHeartKernel nativeKernel,
			System.IntPtr faceBuffer,
			int faceSize,
			int outFaceCount)
		{
			for (int i = 0; i < outFaceCount; i++)
			{
				NativeGemFace face = System.Runtime.InteropServices.Marshal
					.PtrToStructure<NativeGemFace>(System.IntPtr.Add(faceBuffer, i * faceSize));
				nativeKernel.Faces.Add(face);
			}
		}

		/// <summary>
		/// Vertices are added in kernel order, so face indices map directly onto mesh vertex
		/// indices before any cleanup runs.
		/// </summary>
		private static Mesh BuildMeshFromKernel(GemHeartKernel kernel)
		{
			Mesh mesh = new Mesh();
			// Double-precision storage keeps the coordinates as given instead of rounding them to
			// single precision.
			mesh.Vertices.UseDoublePrecisionVertices = true;

			for (int i = 0; i < kernel.Vertices.Count; i++)
			{
				NativeGemVertex vertex = kernel.Vertices[i];
				mesh.Vertices.Add(vertex.X, vertex.Y, vertex.Z);
			}

			for (int i = 0; i < kernel.Faces.Count; i++)
			{
				NativeGemFace face = kernel.Faces[i];
				// A negative D is the triangle marker set by the three-index AddFace.
				if (face.D < 0)
				{
					mesh.Faces.AddFace(face.A, face.B, face.C);
				}
				else
				{
					mesh.Faces.AddFace(face.A, face.B, face.C, face.D);
				}
			}

			// Cleanup runs before normals: identical vertices are merged, unreferenced ones
			// removed and collapsed faces dropped, so later steps work on a welded surface.
			mesh.Vertices.CombineIdentical(true, true);
			mesh.Vertices.CullUnused();
			mesh.Faces.CullDegenerateFaces();
			// Splits vertices along every edge where faces meet at more than 0.001 radians, so
			// each facet gets its own vertices and flat shading instead of normals smoothed across
			// facet edges.
			mesh.Unweld(0.001, false);
			mesh.UnifyNormals();
			// Coplanar faces within 0.001 tolerance are grouped into ngons, so a planar facet made
			// of several triangles or quads is treated as one polygon.
			mesh.Ngons.AddPlanarNgons(0.001);
			mesh.FaceNormals.ComputeFaceNormals();
			mesh.Normals.ComputeNormals();
			// Compact runs last so that vertices or faces left unused by earlier steps are dropped
			// from the returned mesh.
			mesh.Compact();

			return mesh;
		}

		/// <summary>
		/// Prefers an open boundary of the mesh; when the mesh has none, the plane-section search
		/// is used instead.
		/// </summary>
		private static Curve BuildGirdleCurveFromMesh(Mesh mesh)
		{
			Curve girdle = null;
			Polyline[] nakedEdges = mesh.GetNakedEdges();

			if (nakedEdges != null && nakedEdges.Length > 0)
			{
				// With several naked boundaries the longest polyline wins; for example, lengths
				// 2.1 and 19.4 pick the 19.4 loop.
				Polyline bestEdge = System.Linq.Enumerable.First(
					System.Linq.Enumerable.OrderByDescending(nakedEdges, x => x.Length));
				girdle = new PolylineCurve(bestEdge);
			}
			else
			{
				girdle = CreateGirdleFromMeshSections(mesh);
			}

			return girdle;
		}

		/// <summary>
		/// All three checks must pass; the structure check runs first so the loops never see a null
		/// kernel.
		/// </summary>
		private static bool IsKernelValid(GemHeartKernel kernel)
		{
			return HasValidKernelStructure(kernel) &&
			       HasOnlyFiniteHeartVertices(kernel) &&
			       HasValidHeartFaceIndices(kernel);
		}

		private static bool HasValidKernelStructure(GemHeartKernel kernel)
		{
			return kernel != null && kernel.Vertices.Count > 0 && kernel.Faces.Count > 0;
		}

		private static bool HasOnlyFiniteHeartVertices(GemHeartKernel kernel)
		{
			for (int vertexIndex = 0; vertexIndex < kernel.Vertices.Count; vertexIndex++)
			{
				NativeGemVertex vertex = kernel.Vertices[vertexIndex];
				if (!IsFinite(vertex.X) || !IsFinite(vertex.Y) || !IsFinite(vertex.Z))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Each of A, B and C must lie in 0 to Count - 1; with 118 vertices, 117 passes and 118
		/// fails.
		/// </summary>
		private static bool HasValidHeartFaceIndices(GemHeartKernel kernel)
		{
			for (int faceIndex = 0; faceIndex < kernel.Faces.Count; faceIndex++)
			{
				NativeGemFace face = kernel.Faces[faceIndex];
				if (!IsValidVertexIndex(face.A, kernel.Vertices.Count) ||
				    !IsValidVertexIndex(face.B, kernel.Vertices.Count) ||
				    !IsValidVertexIndex(face.C, kernel.Vertices.Count))
				{
					return false;
				}

				// Any negative D, not just -1, is accepted here as a triangle, matching the D < 0
				// test in BuildMeshFromKernel.
				if (face.D >= 0 && !IsValidVertexIndex(face.D, kernel.Vertices.Count))
				{
					return false;
				}
			}

			return true;
		}

		private static bool IsValidVertexIndex(int index, int vertexCount)
		{
			return index >= 0 && index < vertexCount;
		}

		/// <summary>
		/// Rejects NaN and both infinities.
		/// </summary>
		private static bool IsFinite(double value)
		{
			return !double.IsNaN(value) && !double.IsInfinity(value);
		}

		private static void AddVertex(GemHeartKernel kernel, double x, double y, double z)
		{
			kernel.Vertices.Add(new NativeGemVertex
			{
				X = x,
				Y = y,
				Z = z
			});
		}

		/// <summary>
		/// D = -1 marks the face as a triangle for validation and mesh building.
		/// </summary>
		private static void AddFace(GemHeartKernel kernel, int a, int b, int c)
		{
			kernel.Faces.Add(new NativeGemFace
			{
				A = a,
				B = b,
				C = c,
				D = -1
			});
		}

		private static void AddFace(GemHeartKernel kernel, int a, int b, int c, int d)
		{
			kernel.Faces.Add(new NativeGemFace
			{
				A = a,
				B = b,
				C = c,
				D = d
			});
		}

		/// <summary>
		/// Requested sizes become scale factors relative to the defaults, passed in the order
		/// width, length, depth. For example, length 8, width 6.56 and depth 3.94 give 1.0, about
		/// 1.2195 and 1.0.
		/// </summary>
		public Transform CreateTransform(
			Vector3d center,
			Vector3d up,
			double length,
			double width,
			double depth)
		{
			return GemTransform.Create(
				center,
				up,
				width / DefaultWidth,
				length / DefaultLength,
				depth / DefaultDepth);
		}

		/// <summary>
		/// Each call regenerates the gem and returns the mesh first and the girdle second.
		/// </summary>
		public GeometryBase[] CreateGeometry(RhinoDoc doc)
		{
			GemModel model = GenerateGem();
			return new GeometryBase[] { model.Mesh, model.Girdle };
		}

		/// <summary>
		/// Samples 321 horizontal planes evenly from the bottom to the top of the mesh bounds and
		/// keeps the section with the largest enclosed area; if no usable section is found, it
		/// returns a circle.
		/// </summary>
		private static Curve CreateGirdleFromMeshSections(Mesh mesh)
		{
			BoundingBox boundingBox = mesh.GetBoundingBox(true);
			double minZ = boundingBox.Min.Z;
			double maxZ = boundingBox.Max.Z;

			Polyline bestOutline = new Polyline();
			bool foundCandidate = false;
			double bestMaxArea = 0.0;
			double bestMaxLength = 0.0;

			// Step indices 0 and 320 give the exact bottom and top heights; with the managed
			// data's Z span of 3.94, planes are about 0.0123 apart.
			for (int stepIndex = 0; stepIndex <= 320; stepIndex++)
			{
				double t = stepIndex / 320.0;
				double z = minZ + (maxZ - minZ) * t;
				Plane plane = new Plane(new Point3d(0.0, 0.0, z), Vector3d.ZAxis);

				Polyline[] intersections = Rhino.Geometry.Intersect.Intersection.MeshPlane(mesh, plane);
				if (intersections == null || intersections.Length == 0)
				{
					continue;
				}

				for (int intersectionIndex = 0;
				     intersectionIndex < intersections.Length;
				     intersectionIndex++)
				{
					Polyline outline = intersections[intersectionIndex];
					// Fewer than three points cannot enclose an area and are skipped.
					if (outline.Count < 3)
					{
						continue;
					}

					PolylineCurve candidateCurve = new PolylineCurve(outline);
					// Open sections are closed within 0.001 so area properties can be computed;
					// only this measuring copy is closed, while the stored outline stays as
					// intersected.
					if (!candidateCurve.IsClosed)
					{
						candidateCurve.MakeClosed(0.001);
					}

					double outlineLength = candidateCurve.GetLength();
					double outlineArea = 0.0;
					// A null result leaves the area at 0, so such a section can win only while the
					// best area is still near zero and its length is larger.
					AreaMassProperties areaProperties = AreaMassProperties.Compute(candidateCurve);
					if (areaProperties != null)
					{
						outlineArea = System.Math.Abs(areaProperties.Area);
						areaProperties.Dispose();
					}

					// Areas within 1e-9 count as a tie, broken by the longer perimeter; for
					// example, two areas of 25.0 with lengths 18 and 19 keep the 19 one.
					if (outlineArea > bestMaxArea ||
					    (System.Math.Abs(outlineArea - bestMaxArea) < 1e-9 &&
					     outlineLength > bestMaxLength))
					{
						bestMaxArea = outlineArea;
						bestMaxLength = outlineLength;
						bestOutline = outline;
						foundCandidate = true;
					}
				}
			}

			// Count >= 3 is already ensured when a candidate is stored, so this mainly catches the
			// case of no candidate at all.
			if (foundCandidate && bestOutline.Count >= 3)
			{
				return new PolylineCurve(bestOutline);
			}

			// Half the larger bounding-box extent.
			double radius = System.Math.Max(
				boundingBox.Max.X - boundingBox.Min.X,
				boundingBox.Max.Y - boundingBox.Min.Y) * 0.5;

			// For the managed data both X and Y span 6.56, giving a radius of 3.28 on the world XY
			// plane at Z = 0.
			return new Circle(Plane.WorldXY, radius).ToNurbsCurve();
		}
	}
}
