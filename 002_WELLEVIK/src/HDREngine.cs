/*
 * Declares the managed entry points into the native HDR-Engine library. Every member is a static
 * extern import, so the class holds no state and each call goes straight to native code. Native
 * objects travel as raw pointers to the structs declared in d.cs. Most creators take the address
 * of a caller's pointer (StructHDR**, BufferHDR**, NativeAligner**), so the library can write the
 * new object's address back, and the paired Delete calls take that same address. Most work calls
 * also take a cores count, which is handed unchanged to the native side.
 */
using System;
using System.Runtime.InteropServices;

namespace WELLEVIK
{
	/// <summary>
	/// No import sets CallingConvention or EntryPoint, so each one uses the platform default
	/// convention (stdcall on 32-bit Windows) and binds to a native export spelled like the C#
	/// method name.
	/// </summary>
	public class HDREngine
	{
		/// <summary>
		/// No CharSet is given, so fileName is marshaled as an ANSI string, and characters outside
		/// the system code page are replaced; the Unicode-marked imports further down do not have
		/// this limit.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static extern IntPtr GetExposureFromExrFile(string fileName, int scale);

		[DllImport("HDR-Engine")]
		public static extern IntPtr GetExposureFromHdrFile(string fileName, int scale);

		/// <summary>
		/// The parameter is a float* rather than an IntPtr, so a caller holding an IntPtr must
		/// convert it, e.g. (float*)ptr.ToPointer(), inside an unsafe context.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static extern unsafe void FreeMemory(float* pointer);

		/// <summary>
		/// The four bool arguments use default bool marshaling as 4-byte Win32 BOOLs, so the native
		/// parameters must be int-sized. The StructHDR** lets the library store the new struct's
		/// address in the caller's variable, and DeleteHDR receives that same address.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static unsafe extern void NewHDR(int width, int height, int left, int right, int top, int bottom, bool hdr, bool raw, bool single, bool panorama, StructHDR** str, int cores);

		/// <summary>
		/// The source is a single BufferHDR* but the target is StructHDR**, so callers pass the
		/// buffer pointer itself and the address of their StructHDR pointer.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static unsafe extern void CreateHDR(BufferHDR* buffer, int width, int height, StructHDR** str, int cores);

		/// <summary>
		/// Same shape as CreateHDR, except that the source is an IntPtr instead of a typed
		/// BufferHDR pointer.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static unsafe extern void CreateHDRFromFile(IntPtr buffer, int width, int height, StructHDR** str, int cores);

		[DllImport("HDR-Engine")]
		public static unsafe extern void DeleteHDR(StructHDR** str);

		[DllImport("HDR-Engine")]
		public static unsafe extern void NewImage16(Image16* image);

		[DllImport("HDR-Engine")]
		public static unsafe extern void DeleteImage16(Image16* image);

		/// <summary>
		/// TiffImage holds nothing but a UInt16* frame pointer, so its size must be supplied here.
		/// It is passed by pointer, so the caller's struct can be written in place.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static unsafe extern void CreateTiffImage(TiffImage* image, System.Int32 width, System.Int32 height);

		[DllImport("HDR-Engine")]
		public static unsafe extern void GetTiffFrame1(BufferHDR* buffer, TiffImage* image);

		/// <summary>
		/// Differs from GetTiffFrame1 only by the watermark pointer and strideW, which belong to
		/// the watermark and not to the frame.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static unsafe extern void GetTiffFrameW1(BufferHDR* buffer, TiffImage* image, byte* watermark, int strideW);

		[DllImport("HDR-Engine")]
		public static unsafe extern void GetTiffFrame2(BufferHDR* buffer, TiffImage* image);

		[DllImport("HDR-Engine")]
		public static unsafe extern void GetTiffFrame3(BufferHDR* buffer, TiffImage* image);

		[DllImport("HDR-Engine")]
		public static unsafe extern void SetTiffFrame1(TiffImage* image, BufferHDR* buffer);

		[DllImport("HDR-Engine")]
		public static unsafe extern void SetTiffFrame2(TiffImage* image, BufferHDR* buffer);

		[DllImport("HDR-Engine")]
		public static unsafe extern void SetTiffFrame3(TiffImage* image, BufferHDR* buffer);

		[DllImport("HDR-Engine")]
		public static unsafe extern void CopyTiffImage(TiffImage* image, BufferRGB* buffer);

		/// <summary>
		/// Both the source and the destination sizes are required because TiffImage itself records
		/// no width or height.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static unsafe extern void ResizeTiffImage(TiffImage* image, System.Int32 srcWidth, System.Int32 srcHeight, System.Int32 dstWidth, System.Int32 dstHeight);

		[DllImport("HDR-Engine")]
		public static unsafe extern void DeleteTiffImage(TiffImage* image);

		/// <summary>
		/// The BufferHDR** receives the new buffer's address; DeleteBufferHDR takes the address of
		/// that same variable.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static unsafe extern void NewBufferHDR(BufferHDR** buffer, int width, int height);

		[DllImport("HDR-Engine")]
		public static unsafe extern void NewBufferRGB(BufferRGB** buffer, int width, int height);

		[DllImport("HDR-Engine")]
		public static unsafe extern void DeleteBufferHDR(BufferHDR** buffer);

		[DllImport("HDR-Engine")]
		public static unsafe extern void DeleteBufferRGB(BufferRGB** buffer);

		/// <summary>
		/// Step1 and Step2 each exist twice, here with BufferRGB** and again further down with
		/// IntPtr. The compiler picks an overload by argument type, and both overloads bind to the
		/// same native export name.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static unsafe extern void Step1(StructHDR** str, BufferRGB** input);

		[DllImport("HDR-Engine")]
		public static unsafe extern void Step2(StructHDR** str, BufferRGB** input);

		[DllImport("HDR-Engine")]
		public static unsafe extern void Step3(StructHDR** str);

		/// <summary>
		/// px, py, sx and sy are output pointers, so the caller passes the addresses of local ints,
		/// e.g. &amp;px. The resize and rescale flags are marshaled as 4-byte BOOLs.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static unsafe extern void UpdatePosition(StructHDR** str, int posX, int posY, int sizeX, int sizeY, float scale, BufferHDR** buffer, int* px, int* py, int* sx, int* sy, bool resize, bool rescale, int cores);

		/// <summary>
		/// ImageParameters is passed by value, so the whole struct is copied on each call (192
		/// bytes on 64-bit: 30 floats, 8 flag bytes and 8 table pointers). Only the addresses of
		/// the tables are copied, not the tables they point to.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static unsafe extern void UpdateParameters(BufferHDR** buffer, ImageParameters parameters, int cores);

		[DllImport("HDR-Engine")]
		public static unsafe extern void UpdateBitmap(BufferHDR** buffer, byte* bitmap, int stride, int cores);

		/// <summary>
		/// Source and destination each carry their own stride, so bitmaps that share width and
		/// height but differ in row padding can be copied with a single call.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static unsafe extern void CopyBitmap(byte* srcBitmap, int srcStride, byte* dstBitmap, int dstStride, int width, int height, int cores);

		[DllImport("HDR-Engine")]
		public static unsafe extern void ReadBitmap8(BufferRGB** buffer, byte* bitmap, int stride, int cores);

		[DllImport("HDR-Engine")]
		public static unsafe extern void WriteBitmap8(BufferHDR** buffer, byte* bitmap, int stride, int cores);

		[DllImport("HDR-Engine")]
		public static unsafe extern void WriteBitmapW8(BufferHDR** buffer, byte* bitmap, int stride, byte* watermark, int strideW, int cores);

		[DllImport("HDR-Engine")]
		public static unsafe extern void CreateThumbnail(BufferHDR** srcBuffer, int srcWidth, int srcHeight, BufferHDR** dstBuffer, int dstWidth, int dstHeight, int cores);

		/// <summary>
		/// histogram is a caller-provided ColorRGB array passed as a bare pointer; no length
		/// travels with it.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static unsafe extern void UpdateHistogram(BufferHDR** buffer, int sx, int sy, ColorRGB* histogram, int cores);

		/// <summary>
		/// The library writes the address of a StatusOperation into the caller's pointer. Because
		/// that struct's fields are volatile, a loop reading Counter or Abort through the pointer
		/// sees each new value rather than a cached one.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static unsafe extern void GetStatusPointer(StatusOperation** status);

		[DllImport("HDR-Engine")]
		public static unsafe extern void CreateAligner(NativeAligner** aligner, int width, int height, int cores);

		[DllImport("HDR-Engine")]
		public static unsafe extern void DeleteAligner(NativeAligner** aligner);

		/// <summary>
		/// Average writes a float through its last argument, while Alignment takes a float by
		/// value, so the value that Average produces can be passed to Alignment on the same
		/// aligner.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static unsafe extern void Average(NativeAligner** aligner, byte* bitmap, int stride, float* average);

		[DllImport("HDR-Engine")]
		public static unsafe extern void Alignment(NativeAligner** aligner, byte* bitmap, int stride, float average);

		[DllImport("HDR-Engine")]
		public static unsafe extern void IncreaseSaturation(byte* bitmap, int sx, int sy, int stride, int cores);

		/// <summary>
		/// r, g and b are outputs, so the caller passes the addresses of three float variables.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static unsafe extern void GetWhiteColor(BufferHDR** buffer, int x, int y, float* r, float* g, float* b);

		/// <summary>
		/// Only the last three pointers are outputs; the nine floats before them are inputs passed
		/// by value.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static unsafe extern void GetColor(BufferHDR** buffer, int x, int y, float wr, float wg, float wb, float lwr, float lwg, float lwb, float hue, float lhue, float* r, float* g, float* b);

		/// <summary>
		/// The charset is stated here as ANSI, while the two static-buffer calls below use Unicode.
		/// key is a managed byte[] that is pinned and passed as a pointer to its first element for
		/// the duration of the call, and no length is passed with it.
		/// </summary>
		[DllImport("HDR-Engine", CharSet = CharSet.Ansi)]
		public static extern void InitStaticBuffer(string name, byte[] key);

		[DllImport("HDR-Engine", CharSet = CharSet.Unicode)]
		public static extern void CreateStaticBuffers(string fileName, int cores);

		[DllImport("HDR-Engine", CharSet = CharSet.Unicode)]
		public static extern void OpenStaticBuffers(string fileName);

		/// <summary>
		/// The byte** receives a pointer written by the library; the signature gives no size for
		/// the buffer.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static unsafe extern void GetIccBuffer(byte** buffer);

		[DllImport("HDR-Engine")]
		public static unsafe extern void GetIccBuffer2(byte** buffer);

		/// <summary>
		/// Two untyped buffers, each with its own width and height, go into one UnsafeImage, which
		/// likewise holds two image pointers.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static unsafe extern void LoaderCreateImage16(void* buffer1, System.Int32 width1, System.Int32 height1, void* buffer2, System.Int32 width2, System.Int32 height2, UnsafeImage* image);

		/// <summary>
		/// Unlike the other loader constructors, this one takes no width or height.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static unsafe extern void LoaderCreateImage32(IntPtr buffer, UnsafeImage* image);

		[DllImport("HDR-Engine")]
		public static unsafe extern void LoaderCreateImageBgr24(IntPtr buffer, System.Int32 width, System.Int32 height, UnsafeImage* image);

		[DllImport("HDR-Engine")]
		public static unsafe extern void LoaderCreateImageBgr32(IntPtr buffer, System.Int32 width, System.Int32 height, UnsafeImage* image);

		[DllImport("HDR-Engine")]
		public static unsafe extern void LoaderCreateImageRgb24(IntPtr buffer, System.Int32 width, System.Int32 height, UnsafeImage* image);

		[DllImport("HDR-Engine")]
		public static unsafe extern void LoaderCreateImageRgb48(IntPtr buffer, System.Int32 width, System.Int32 height, UnsafeImage* image);

		[DllImport("HDR-Engine")]
		public static unsafe extern void LoaderCreateImageRgb64(IntPtr buffer, System.Int32 width, System.Int32 height, UnsafeImage* image);

		[DllImport("HDR-Engine")]
		public static unsafe extern void LoaderCreateImageRgb128(IntPtr buffer, System.Int32 width, System.Int32 height, UnsafeImage* image);

		[DllImport("HDR-Engine")]
		public static unsafe extern void LoaderCreateOtherImage(IntPtr bitmap, System.Int32 sx, System.Int32 sy, System.Int32 stride, UnsafeImage* image);

		[DllImport("HDR-Engine")]
		public static unsafe extern void Step1(StructHDR** str, IntPtr input);

		[DllImport("HDR-Engine")]
		public static unsafe extern void Step2(StructHDR** str, IntPtr input);

		/// <summary>
		/// The six LoaderCopyImage calls share one shape: the image, an int index and a file name
		/// marshaled as UTF-16.
		/// </summary>
		[DllImport("HDR-Engine", CharSet = CharSet.Unicode)]
		public static unsafe extern void LoaderCopyImage(UnsafeImage* image, int selecteImage, string fileName);

		[DllImport("HDR-Engine", CharSet = CharSet.Unicode)]
		public static unsafe extern void LoaderCopyImageFrom(UnsafeImage* image, int selecteImage, string fileName);

		[DllImport("HDR-Engine", CharSet = CharSet.Unicode)]
		public static unsafe extern void LoaderCopyImageUS(UnsafeImage* image, int selecteImage, string fileName);

		[DllImport("HDR-Engine", CharSet = CharSet.Unicode)]
		public static unsafe extern void LoaderCopyImageFromUS(UnsafeImage* image, int selecteImage, string fileName);

		[DllImport("HDR-Engine", CharSet = CharSet.Unicode)]
		public static unsafe extern void LoaderCopyImageY(UnsafeImage* image, int selecteImage, string fileName);

		[DllImport("HDR-Engine", CharSet = CharSet.Unicode)]
		public static unsafe extern void LoaderCopyImageYFrom(UnsafeImage* image, int selecteImage, string fileName);

		[DllImport("HDR-Engine")]
		public static unsafe extern void LoaderResizeImage(UnsafeImage* image, int scale);

		/// <summary>
		/// Coordinates is passed by pointer, so the call can both read and write the caller's
		/// struct.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static unsafe extern void LoaderRotateImage(UnsafeImage* image, Coordinates* coordinates);

		/// <summary>
		/// Returns an IntPtr, the same type that CloseHDRFile and CopyHDRFile take.
		/// </summary>
		[DllImport("HDR-Engine", CharSet = CharSet.Unicode)]
		public static extern IntPtr CreateHDRFile(string fileName, int width, int height);

		[DllImport("HDR-Engine", CharSet = CharSet.Unicode)]
		public static extern IntPtr OpenHDRFile(string fileName, int width, int height);

		[DllImport("HDR-Engine")]
		public static extern void CloseHDRFile(IntPtr buffer);

		[DllImport("HDR-Engine")]
		public static extern void CopyHDRFile(IntPtr source, IntPtr destination);

		[DllImport("HDR-Engine")]
		public static unsafe extern void RotateHDR(StructHDR** str, int rotate, int cores);

		[DllImport("HDR-Engine")]
		public static unsafe extern void Align(IntPtr buffer1, IntPtr buffer2, Coordinates* coordinates, int cores);

		[DllImport("HDR-Engine")]
		public static extern void Deghosting(IntPtr buffer1, IntPtr buffer2, int cores);

		[DllImport("HDR-Engine")]
		public static extern void ConvertColorProfile16(IntPtr image, int width, int height, IntPtr buffer, int cores);

		[DllImport("HDR-Engine")]
		public static extern void FillICCBuffer(IntPtr buffer, int cores);

		/// <summary>
		/// Unlike most buffer calls, this pair takes BufferHDR* rather than BufferHDR**, so callers
		/// pass the pointer itself instead of its address.
		/// </summary>
		[DllImport("HDR-Engine")]
		public static unsafe extern void GetBRIVAVIKData(BufferHDR* buffer, byte* data, int block, int cores);

		[DllImport("HDR-Engine")]
		public static unsafe extern void SetBRIVAVIKData(BufferHDR* buffer, byte* data, int block, int cores);

		[DllImport("HDR-Engine")]
		public static extern void SetCorrectValue(float value);
	}
}
