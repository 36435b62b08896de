/*
 * Declares the data shapes used with the HDR-Engine imports. Its structs rely on C#'s default
 * sequential layout, so field order and size follow native memory, and reordering or adding fields
 * changes the offsets the library reads. Alongside them are enums, two delegates and a progress
 * interface for the managed side. Pointer fields hold raw native addresses, so reading them
 * requires unsafe code.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;

namespace WELLEVIK
{
    public delegate bool AbortCallback();
    public delegate void Callback();

    [Serializable]
    public enum OperationStatus
    {
        /// <summary>
        /// Success, Successfully and OK share the value 0, and Fail, Break and Error share 1.
        /// OperationStatus.Break == OperationStatus.Error is therefore true, and ToString on a
        /// value of 1 may return any of those three names.
        /// </summary>
        OK = 0,
        Error = 1,
        Success = OK,
        Successfully = OK,
        Fail = Error,
        Break = Error
    }

    public struct StatusOperation
    {
        /// <summary>
        /// Five ints, 20 bytes in all; volatile makes every access a fresh memory read or write.
        /// </summary>
        public volatile int Counter;
        public volatile int ErrorCode;
        public volatile int Abort;
        public volatile int Registered;
        public volatile int Version;
    }

    [Serializable]
    public struct Coordinates
    {
        /// <summary>
        /// Eight values for four X/Y points, then the four edge values. The field order is the
        /// memory layout seen through the Coordinates pointer.
        /// </summary>
        public int X1;
        public int Y1;
        public int X2;
        public int Y2;
        public int X3;
        public int Y3;
        public int X4;
        public int Y4;
        public int Left;
        public int Right;
        public int Top;
        public int Bottom;
    }

    public struct NativeAligner
    {
        public int Width;
        public int Height;
        public int Left;
        public int Right;
        public int Top;
        public int Bottom;
        /// <summary>
        /// These private fields exist only to keep the struct's size and offsets in step with the
        /// native aligner; C# code cannot read them.
        /// </summary>
        private unsafe BufferC* _Image1;
        private unsafe BufferC* _Image2;
        private float Average1;
        private float Average2;
        private int _Cores;
    }

    public struct BufferC
    {
        /// <summary>
        /// Data has two levels of indirection, so an element is reached as Data[i][j]. BufferY uses
        /// the same shape with float.
        /// </summary>
        public unsafe byte** Data;
        public int Width;
        public int Height;
        public int Stride;
    }

    public struct BufferY
    {
        public unsafe float** Data;
        public int Width;
        public int Height;
        public int Stride;
    }

    [Serializable]
    public enum SelectedImage { First = 0, Second = 1, Default = First, Over = Second }

    [Serializable]
    public enum ImageType : int { JPEG = 0, TIFF8 = 1, TIFF16 = 2, BRIVAVIK = 3, BRIVAVIK_JPEG = 4, BRIVAVIK_TIFF8 = 5, BRIVAVIK_TIFF16 = 6, Undefined = 7, PNG = 8, TIFF = 9, RAW = 10, EXR = 11, HDR = 12, Other = 13, Bitmap = 14, Jpeg = JPEG, Tiff8 = TIFF8, Tiff16 = TIFF16 }

    [Serializable]
    public enum ImageType2 : int { JPEG = 0, TIFF = 1, RAW = 2, HDR = 3, BRIVAVIK = 4 }

    /// <summary>
    /// Zero, One and Two are aliases for 0, 1 and 2, so they compare equal to Single, Multiple and
    /// Undefined.
    /// </summary>
    [Serializable]
    public enum RAWType : int { Single = 0, Multiple = 1, Undefined = 2, Zero = Single, One = Multiple, Two = Undefined }

    /// <summary>
    /// Members start at 1, so default(Rotate) is 0, which names no member.
    /// </summary>
    [Serializable]
    public enum Rotate : int { Laft = 1, Right = 2 }

    [Serializable]
    public enum ColorSpace : int { sRGB = 0, AdobeRGB = 1, ProPhoto = 2, SRGB = sRGB, WideGamutRGB = ProPhoto }

    /// <summary>
    /// Values 0 to 17 are distinct commands, and the names on the following lines are aliases. For
    /// example, LoadImage equals Load (2) and Quit equals Exit (15), so a switch can list only one
    /// name per value without a duplicate-case error.
    /// </summary>
    [Serializable]
    public enum LoaderCommand : int { Align = 0, Undefined = 1, Load = 2, Save = 3, Crop = 4, Resize = 5, Rotate = 6, CopyImage = 7, CopyImageF = 8, CopyImageUS = 9, CopyImageFUS = 10, CopyImageY = 11, CopyImageYF = 12, GetHDRImage = 13, GenerateHDR = 14, Exit = 15, FreeMemory = 16, Ping = 17,
        LoadImage = Load, ResizeImage = Resize, RotateImage = Rotate, CopyImageTo = CopyImage, CopyImageFrom = CopyImageF, CopyImageToUS = CopyImageUS,
        CopyImageFromUS = CopyImageFUS, CopyImageYTo = CopyImageY, CopyImageYFrom = CopyImageYF, Quit = Exit }

    /// <summary>
    /// Dispose is declared here instead of inheriting IDisposable, so an IProgress can't be used in
    /// a using statement unless the implementing type also implements IDisposable.
    /// </summary>
    public interface IProgress
    {
        void Init(string label, int max);
        void SetValue(int value);
        void SetValue(string label, int maxValue, int value);
        void Increase();
        bool Show();
        void Hide();
        void Close(bool result);
        event EventHandler Cancel;
        void Dispose();
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct UnsafeImage
    {
        /// <summary>
        /// With Pack = 4 on 64-bit, the two pointers sit at offsets 0 and 8, BitsCount at 16, Width
        /// at 20 and Average2 at 32, for a total of 36 bytes. On 32-bit the total is 28.
        /// </summary>
        private unsafe void* Image1;
        private unsafe void* Image2;
        private int BitsCount;
        public int Width;
        public int Height;
        public float Average1;
        public float Average2;
    }

    public struct ColorRGB
    {
        /// <summary>
        /// Three floats with no padding, 12 bytes; this is the element type of BufferRGB and of the
        /// histogram array that UpdateHistogram takes.
        /// </summary>
        public float R;
        public float G;
        public float B;

        public ColorRGB(float r, float g, float b)
        {
            R = r;
            G = g;
            B = b;
        }
    }

    /// <summary>
    /// Named only by the NewImage16 and DeleteImage16 imports, which nothing calls; it has no
    /// members of its own here.
    /// </summary>
    public struct Image16
    {
    }

    public struct BufferRGB
    {
        public unsafe ColorRGB** Data;

        public int Width;
        public int Height;
        public int Stride;
    }

    public struct BufferHDR
    {
        /// <summary>
        /// On 64-bit, Ptr and Data take 16 bytes and HandlesCount 4, so Width starts at offset 20.
        /// </summary>
        public unsafe void* Ptr;
        public unsafe PointHDR** Data;
        public int HandlesCount;
        public int Width;
        public int Height;
        public int Stride;
    }

    public struct StructHDR
    {
        /// <summary>
        /// The nine ints take 36 bytes. On 64-bit, default packing aligns the first pointer,
        /// Buffer, to offset 40, while on 32-bit it starts at 36.
        /// </summary>
        public int Width;
        public int Height;
        public int CWidth;
        public int CHeight;
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
        public int Cores;
        public unsafe BufferHDR* Buffer;
        public unsafe BufferHDR* CBuffer;
        public unsafe BufferHDR* TBuffer;
        public unsafe void* Engine;
        public byte HDR;
        public byte T1;
        public byte T2;
        public byte T3;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct TiffImage
	{
        /// <summary>
        /// Only the frame pointer is stored, with no size, which is why CreateTiffImage and
        /// ResizeTiffImage take their dimensions separately.
        /// </summary>
        public unsafe UInt16* Frame;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ImageParameters
    {
        /// <summary>
        /// The thirty floats fill 120 bytes and the eight flag bytes bring the total to 128, so the
        /// table pointers start on an 8-byte boundary, and Pack = 4 does not shift them on 64-bit.
        /// </summary>
        public float Brightness;
        public float LightsBrightness;
        public float Microdetails;
        public float LightsMicrodetails;
        public float Contrast;
        public float Gamma;
        public float HighlightProtection;
        public float ShadowProtection;
        public float HighlightDetails;
        public float Microcontrast;
        public float Black;
        public float MidtoneContrast;
        public float ColorSaturation;
        public float ColorLightsSaturation;
        public float ColorHue;
        public float ColorLightsHue;
        public float ColorWarmth;
        public float ColorLightsWarmth;
        public float WhiteBalanceR;
        public float WhiteBalanceG;
        public float WhiteBalanceB;
        public float LightsWhiteBalanceR;
        public float LightsWhiteBalanceG;
        public float LightsWhiteBalanceB;
        public float NoiseReductionLuminance;
        public float NoiseReductionChrominance;
        public float UnsharpMaskIntensity;
        public float UnsharpMaskRadius;
        public float GaussianBlurIntensity;
        public float GaussianBlurRadius;
        public byte Light;
        public byte Color;
        public byte NoiseReduction;
        public byte UnsharpMask;
        public byte GaussianBlur;
        public byte Original;
        public byte T1;
        public byte T2;
        public unsafe float* BrightnessTable;
        public unsafe float* MicrodetailsTable;
        public unsafe float* SaturationTable;
        public unsafe float* HueTable;
        public unsafe float* LightsBrightnessTable;
        public unsafe float* LightsMicrodetailsTable;
        public unsafe float* LightsSaturationTable;
        public unsafe float* LightsHueTable;
    }

    internal struct ExifTagItem
    {
        /// <summary>
        /// It holds managed strings, so unlike the structs above it is not blittable, and none of
        /// the HDREngine imports take it.
        /// </summary>
        public string group;
        public string name;
        public string value;
    }
}
