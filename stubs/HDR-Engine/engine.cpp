// HDR-Engine stand-in.
//
// The product's native image engine (merging, tone mapping, rendering) is not in the repository
// and can't be had, so it is not rebuilt here. This is a plain stand-in for it: each export that
// the C# code calls (002_WELLEVIK/src/HDREngine.cs) does the simplest real work that its name and
// callers ask for, on the data it is given, with the structs of d.cs and Data.cs.
//
// Formats that the C# side leaves open, chosen here and kept on both sides of each pair of calls:
// - UnsafeImage.Image1/Image2: RGB, three floats a pixel, 0..1 for 8- and 16-bit images, as read
//   for .hdr/.exr.
// - A map buffer file (MapBuffer, LoaderCopyImage*): two ints (width, height), then the pixels:
//   three floats a pixel (CopyImage), three 16-bit values (US) or one float of luminance (Y).
// - PointHDR: Y is the 16-bit luma of the tone-mapped image, U and V its chroma centred on 128 as
//   PointHDR.GetR/GetG/GetB read them, OY its luma as merged, M its local detail (centred on
//   32768); R, G, B are the pixel after the last UpdateParameters (16-bit), A is unused.
// - The shared HDR file: two ints (width, height), then the PointHDR pixels.
// - .brivavik blocks: two PointHDR fields a pixel; GetBRIVAVIKData numbers its blocks 2 to 7 and
//   SetBRIVAVIKData 1 to 6, as HDRManager's CompressionJob and DecompressionWorker call them.
// - The colour conversions: a 33x33x33 grid of RGB48 colours, red slowest, blue fastest.
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <math.h>
#include <stdio.h>
#include <fcntl.h>
#include <unistd.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <algorithm>
#include <string>
#include <vector>
#include <stb/stb_image.h>
#include <tinyexr.h>

#define EXPORT extern "C" __attribute__((visibility("default")))

enum { StandInVersion = 1, Grid = 33, GammaTableSize = 4096, DetailRadius = 8 };

#pragma pack(push, 4)
struct UnsafeImage { float* Image1; float* Image2; int BitsCount; int Width; int Height; float Average1; float Average2; };
struct ImageParameters
{
    float Brightness, LightsBrightness, Microdetails, LightsMicrodetails, Contrast, Gamma, HighlightProtection,
        ShadowProtection, HighlightDetails, Microcontrast, Black, MidtoneContrast, ColorSaturation, ColorLightsSaturation,
        ColorHue, ColorLightsHue, ColorWarmth, ColorLightsWarmth, WhiteBalanceR, WhiteBalanceG, WhiteBalanceB,
        LightsWhiteBalanceR, LightsWhiteBalanceG, LightsWhiteBalanceB, NoiseReductionLuminance, NoiseReductionChrominance,
        UnsharpMaskIntensity, UnsharpMaskRadius, GaussianBlurIntensity, GaussianBlurRadius;
    uint8_t Light, Color, NoiseReduction, UnsharpMask, GaussianBlur, Original, T1, T2;
    float *BrightnessTable, *MicrodetailsTable, *SaturationTable, *HueTable, *LightsBrightnessTable,
        *LightsMicrodetailsTable, *LightsSaturationTable, *LightsHueTable;
};
struct TiffImage { uint16_t* Frame; };
#pragma pack(pop)

struct StatusOperation { volatile int Counter, ErrorCode, Abort, Registered, Version; };
struct Coordinates { int X1, Y1, X2, Y2, X3, Y3, X4, Y4, Left, Right, Top, Bottom; };
struct PointHDR { uint16_t Y, NY, OY, ONY, M, LM, U, V, R, G, B, A; };
struct BufferHDR { void* Ptr; PointHDR** Data; int HandlesCount, Width, Height, Stride; };
struct StructHDR
{
    int Width, Height, CWidth, CHeight, Left, Top, Right, Bottom, Cores;
    BufferHDR *Buffer, *CBuffer, *TBuffer;
    void* Engine;
    uint8_t HDR, T1, T2, T3;
};
struct BufferC { uint8_t** Data; int Width, Height, Stride; };
struct NativeAligner { int Width, Height, Left, Right, Top, Bottom; BufferC *_Image1, *_Image2; float Average1, Average2; int _Cores; };

// How 8- and 16-bit values were encoded: a power curve, with a straight toe of slope Toe below
// Knee where Toe is not zero (dcraw's -g); Offset joins the two.
struct Curve { float Power, Toe, Knee, Offset; };

// The merge in progress: the curve of its inputs (Encoded is 0 for linear ones), the luminance of
// the exposure before (-1 where it isn't well exposed), each exposure's scale, and the weighted
// sums of radiance.
struct Merge
{
    int Single, Encoded, Step2Count;
    Curve Input;
    std::vector<float> Previous, Scales, Sum, Weight;
};

struct Aligner { NativeAligner Public; std::vector<float> Reference; };
struct HDRFile { uint8_t* Map; size_t Size; int Created; std::string Path; };
struct Exposure { int Width, Height; float Data[1]; };

static StatusOperation Status = { 0, 0, 0, 0, StandInVersion };
static uint16_t IccBuffer[Grid * Grid * Grid * 3], IccBuffer2[Grid * Grid * Grid * 3];
static float* GammaTable = 0;

// ---------------------------------------------------------------------------------------------
// Helpers

static inline float Clamp(float v, float lo, float hi) { return v < lo ? lo : (v > hi ? hi : v); }
static inline float Luma(float r, float g, float b) { return 0.299f * r + 0.587f * g + 0.114f * b; }
static inline uint16_t To16(float v) { return (uint16_t)(Clamp(v, 0, 1) * 65535.0f + 0.5f); }

// A CharSet.Unicode string from the C# side (UTF-16) as UTF-8.
static std::string Utf8(const uint16_t* s)
{
    std::string out;
    for (; s && *s; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) out += (char)c;
        else if (c < 0x800) { out += (char)(0xC0 | (c >> 6)); out += (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out += (char)(0xE0 | (c >> 12)); out += (char)(0x80 | ((c >> 6) & 0x3F)); out += (char)(0x80 | (c & 0x3F)); }
        else { out += (char)(0xF0 | (c >> 18)); out += (char)(0x80 | ((c >> 12) & 0x3F)); out += (char)(0x80 | ((c >> 6) & 0x3F)); out += (char)(0x80 | (c & 0x3F)); }
    }
    return out;
}

// A name without a folder lives in the temporary folder, as a named mapping would on Windows.
static std::string TempPath(const std::string& name)
{
    if (name.find('/') != std::string::npos) return name;
    const char* dir = getenv("TMPDIR");
    return std::string(dir && *dir ? dir : "/tmp") + "/" + name;
}

// Maps a whole file, making it size bytes long first when size is not zero.
static uint8_t* MapFile(const std::string& path, size_t* size, bool create)
{
    int fd = open(path.c_str(), create ? O_RDWR | O_CREAT : O_RDWR, 0600);
    if (fd < 0) return 0;
    struct stat st;
    if (create && ftruncate(fd, (off_t)*size) != 0) { close(fd); return 0; }
    if (fstat(fd, &st) != 0 || st.st_size == 0) { close(fd); return 0; }
    *size = (size_t)st.st_size;
    void* map = mmap(0, *size, PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
    close(fd);
    return map == MAP_FAILED ? 0 : (uint8_t*)map;
}

static BufferHDR* NewBuffer(int width, int height)
{
    BufferHDR* buffer = (BufferHDR*)calloc(1, sizeof(BufferHDR));
    buffer->Width = width;
    buffer->Height = height;
    buffer->Stride = width * (int)sizeof(PointHDR);
    buffer->HandlesCount = 1;
    buffer->Ptr = calloc((size_t)width * height, sizeof(PointHDR));
    buffer->Data = (PointHDR**)malloc(sizeof(PointHDR*) * (height > 0 ? height : 1));
    for (int y = 0; y < height; y++) buffer->Data[y] = (PointHDR*)buffer->Ptr + (size_t)y * width;
    return buffer;
}

static void FreeBuffer(BufferHDR* buffer)
{
    if (!buffer) return;
    free(buffer->Ptr);
    free(buffer->Data);
    free(buffer);
}

static BufferHDR* CopyBuffer(const BufferHDR* source, int width, int height)
{
    BufferHDR* buffer = NewBuffer(width, height);
    for (int y = 0; y < height && y < source->Height; y++)
        memcpy(buffer->Data[y], source->Data[y], sizeof(PointHDR) * std::min(width, source->Width));
    return buffer;
}

// The RGB (0..1) that a PointHDR's Y, U and V stand for.
static void BaseColor(const PointHDR& p, float* rgb)
{
    float y = p.Y, u = 256.0f * p.U - 32768.0f, v = 256.0f * p.V - 32768.0f;
    rgb[0] = Clamp((y + 1.402f * u) / 65535.0f, 0, 1);
    rgb[1] = Clamp((y - 0.34414f * v - 0.71414f * u) / 65535.0f, 0, 1);
    rgb[2] = Clamp((y + 1.772f * v) / 65535.0f, 0, 1);
}

static void SetColor(PointHDR& p, const float* rgb)
{
    float y = Luma(rgb[0], rgb[1], rgb[2]) * 65535.0f;
    p.Y = (uint16_t)Clamp(y + 0.5f, 0, 65535);
    p.U = (uint16_t)Clamp(128.0f + (rgb[0] * 65535.0f - y) / (1.402f * 256.0f) + 0.5f, 0, 255);
    p.V = (uint16_t)Clamp(128.0f + (rgb[2] * 65535.0f - y) / (1.772f * 256.0f) + 0.5f, 0, 255);
    p.R = To16(rgb[0]);
    p.G = To16(rgb[1]);
    p.B = To16(rgb[2]);
}

static void FillGrid(uint16_t* grid)
{
    for (int r = 0, n = 0; r < Grid; r++)
        for (int g = 0; g < Grid; g++)
            for (int b = 0; b < Grid; b++, n += 3)
            {
                grid[n] = (uint16_t)(r * 65535 / (Grid - 1));
                grid[n + 1] = (uint16_t)(g * 65535 / (Grid - 1));
                grid[n + 2] = (uint16_t)(b * 65535 / (Grid - 1));
            }
}

__attribute__((constructor)) static void Init()
{
    FillGrid(IccBuffer);
    FillGrid(IccBuffer2);
}

// A 16-bit colour through a conversion grid, interpolated between its eight nearest entries.
static void Convert(const uint16_t* grid, const uint16_t* in, float* out)
{
    float f[3];
    int i[3];
    for (int c = 0; c < 3; c++)
    {
        float x = in[c] * (Grid - 1) / 65535.0f;
        i[c] = std::min((int)x, Grid - 2);
        f[c] = x - i[c];
    }
    for (int c = 0; c < 3; c++)
    {
        float v = 0;
        for (int corner = 0; corner < 8; corner++)
        {
            int dr = corner >> 2, dg = (corner >> 1) & 1, db = corner & 1;
            float w = (dr ? f[0] : 1 - f[0]) * (dg ? f[1] : 1 - f[1]) * (db ? f[2] : 1 - f[2]);
            v += w * grid[(((i[0] + dr) * Grid + i[1] + dg) * Grid + i[2] + db) * 3 + c];
        }
        out[c] = v;
    }
}

static void Gamma()
{
    if (GammaTable) return;
    float* table = (float*)malloc(sizeof(float) * GammaTableSize);
    for (int i = 0; i < GammaTableSize; i++) table[i] = powf(i / (float)(GammaTableSize - 1), 1 / 2.2f);
    GammaTable = table;
}

static inline float Encode(float v)
{
    float x = Clamp(v, 0, 1) * (GammaTableSize - 1);
    int i = std::min((int)x, GammaTableSize - 2);
    return GammaTable[i] + (GammaTable[i + 1] - GammaTable[i]) * (x - i);
}

// ---------------------------------------------------------------------------------------------
// Status and static buffers

EXPORT void GetStatusPointer(StatusOperation** status) { *status = &Status; }

EXPORT void CreateStaticBuffers(const uint16_t* name, int cores)
{
    Gamma();
    size_t size = sizeof(float) * GammaTableSize;
    uint8_t* map = MapFile(TempPath(Utf8(name)), &size, true);
    if (!map) return;
    memcpy(map, GammaTable, size);
    GammaTable = (float*)map;
}

EXPORT void OpenStaticBuffers(const uint16_t* name)
{
    size_t size = 0;
    uint8_t* map = MapFile(TempPath(Utf8(name)), &size, false);
    if (map && size >= sizeof(float) * GammaTableSize) GammaTable = (float*)map;
}

// ---------------------------------------------------------------------------------------------
// Loading (loader.exe)

static void FreeImages(UnsafeImage* image)
{
    free(image->Image1);
    free(image->Image2);
    image->Image1 = image->Image2 = 0;
}

static float Average(const float* rgb, size_t count)
{
    double sum = 0;
    for (size_t i = 0; i < count; i++) sum += Luma(rgb[i * 3], rgb[i * 3 + 1], rgb[i * 3 + 2]);
    return count ? (float)(sum / count) : 0;
}

static void UpdateAverages(UnsafeImage* image)
{
    size_t count = (size_t)image->Width * image->Height;
    image->Average1 = image->Image1 ? Average(image->Image1, count) : 0;
    image->Average2 = image->Image2 ? Average(image->Image2, count) : 0;
}

// Reads width x height pixels of channels values each, of type T, rows stride bytes apart,
// with the red, green and blue values at r, g, b, scaled by 1/max.
template <typename T>
static float* Read(const uint8_t* data, int width, int height, int stride, int channels, int r, int g, int b, float max)
{
    float* out = (float*)malloc(sizeof(float) * 3 * (size_t)width * height + 1);
    for (int y = 0; y < height; y++)
    {
        const T* row = (const T*)(data + (size_t)y * stride);
        float* o = out + (size_t)y * width * 3;
        for (int x = 0; x < width; x++, row += channels, o += 3)
        {
            o[0] = row[r] / max;
            o[1] = row[g] / max;
            o[2] = row[b] / max;
        }
    }
    return out;
}

template <typename T>
static void Create(const void* data, int width, int height, int stride, int channels, int r, int g, int b, float max, int bits, UnsafeImage* image)
{
    FreeImages(image);
    image->Image1 = Read<T>((const uint8_t*)data, width, height, stride, channels, r, g, b, max);
    image->BitsCount = bits;
    image->Width = width;
    image->Height = height;
    UpdateAverages(image);
}

EXPORT void LoaderCreateOtherImage(void* bitmap, int sx, int sy, int stride, UnsafeImage* image)
{
    Create<uint8_t>(bitmap, sx, sy, stride, 3, 2, 1, 0, 255.0f, 8, image);
}

EXPORT void LoaderCreateImageBgr24(void* buffer, int width, int height, UnsafeImage* image)
{
    Create<uint8_t>(buffer, width, height, width * 3, 3, 2, 1, 0, 255.0f, 8, image);
}

EXPORT void LoaderCreateImageBgr32(void* buffer, int width, int height, UnsafeImage* image)
{
    Create<uint8_t>(buffer, width, height, width * 4, 4, 2, 1, 0, 255.0f, 8, image);
}

EXPORT void LoaderCreateImageRgb24(void* buffer, int width, int height, UnsafeImage* image)
{
    Create<uint8_t>(buffer, width, height, width * 3, 3, 0, 1, 2, 255.0f, 8, image);
}

EXPORT void LoaderCreateImageRgb48(void* buffer, int width, int height, UnsafeImage* image)
{
    Create<uint16_t>(buffer, width, height, width * 6, 3, 0, 1, 2, 65535.0f, 16, image);
}

EXPORT void LoaderCreateImageRgb64(void* buffer, int width, int height, UnsafeImage* image)
{
    Create<uint16_t>(buffer, width, height, width * 8, 4, 0, 1, 2, 65535.0f, 16, image);
}

EXPORT void LoaderCreateImageRgb128(void* buffer, int width, int height, UnsafeImage* image)
{
    Create<float>(buffer, width, height, width * 16, 4, 0, 1, 2, 1.0f, 32, image);
}

// dcraw's 16-bit RGB; a second buffer of the same size gives the second image.
EXPORT void LoaderCreateImage16(void* buffer1, int width1, int height1, void* buffer2, int width2, int height2, UnsafeImage* image)
{
    Create<uint16_t>(buffer1, width1, height1, width1 * 6, 3, 0, 1, 2, 65535.0f, 16, image);
    if (buffer2 && width2 == width1 && height2 == height1)
    {
        image->Image2 = Read<uint16_t>((const uint8_t*)buffer2, width2, height2, width2 * 6, 3, 0, 1, 2, 65535.0f);
        UpdateAverages(image);
    }
}

// Averages each scale x scale block of an image of channels floats a pixel into three floats.
static void Shrink(const float* data, int width, int height, int channels, int scale, float* out)
{
    int w = width / scale, h = height / scale;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            for (int c = 0; c < 3; c++)
            {
                float sum = 0;
                for (int j = 0; j < scale; j++)
                    for (int i = 0; i < scale; i++)
                        sum += data[((size_t)(y * scale + j) * width + x * scale + i) * channels + c];
                out[((size_t)y * w + x) * 3 + c] = sum / (scale * scale);
            }
}

// A .hdr or .exr image, three floats a pixel, shrunk by scale.
static Exposure* NewExposure(const float* data, int width, int height, int channels, int scale)
{
    if (scale < 1) scale = 1;
    Exposure* e = (Exposure*)malloc(sizeof(Exposure) + sizeof(float) * 3 * (size_t)(width / scale) * (height / scale));
    e->Width = width / scale;
    e->Height = height / scale;
    Shrink(data, width, height, channels, scale, e->Data);
    return e;
}

EXPORT void* GetExposureFromHdrFile(const char* fileName, int scale)
{
    int width, height, channels;
    float* data = stbi_loadf(fileName, &width, &height, &channels, 3);
    if (!data) return 0;
    Exposure* e = NewExposure(data, width, height, 3, scale);
    stbi_image_free(data);
    return e;
}

EXPORT void* GetExposureFromExrFile(const char* fileName, int scale)
{
    float* rgba = 0;
    int width, height;
    const char* error = 0;
    if (LoadEXR(&rgba, &width, &height, fileName, &error) != TINYEXR_SUCCESS)
    {
        if (error) FreeEXRErrorMessage(error);
        return 0;
    }
    Exposure* e = NewExposure(rgba, width, height, 4, scale);
    free(rgba);
    return e;
}

// Takes the buffer that GetExposureFrom*File returned, and frees it. Without one (a file that
// could not be read) there is no image to go on with: loader.exe ends, and the program that
// started it takes that for a file it can't read.
EXPORT void LoaderCreateImage32(void* buffer, UnsafeImage* image)
{
    Exposure* e = (Exposure*)buffer;
    if (!e)
    {
        fprintf(stderr, "HDR-Engine: the image could not be read\n");
        _exit(1);
    }
    FreeImages(image);
    image->Width = e->Width;
    image->Height = e->Height;
    image->BitsCount = 32;
    size_t length = sizeof(float) * 3 * (size_t)e->Width * e->Height;
    image->Image1 = (float*)malloc(length + 1);
    memcpy(image->Image1, e->Data, length);
    free(e);
    UpdateAverages(image);
}

static float* Shrink(const float* image, int width, int height, int scale)
{
    if (!image) return 0;
    float* out = (float*)malloc(sizeof(float) * 3 * (size_t)(width / scale) * (height / scale) + 1);
    Shrink(image, width, height, 3, scale, out);
    return out;
}

EXPORT void LoaderResizeImage(UnsafeImage* image, int scale)
{
    if (scale <= 1) return;
    float* image1 = Shrink(image->Image1, image->Width, image->Height, scale);
    float* image2 = Shrink(image->Image2, image->Width, image->Height, scale);
    FreeImages(image);
    image->Image1 = image1;
    image->Image2 = image2;
    image->Width /= scale;
    image->Height /= scale;
    UpdateAverages(image);
}

// Moves both images by the shift that Align found: the moved image's top-left corner lands on
// (X1, Y1); pixels that come from outside repeat the edge.
static void Shift(float* image, int width, int height, int channels, int dx, int dy)
{
    if (!image || (dx == 0 && dy == 0)) return;
    std::vector<float> copy(image, image + (size_t)width * height * channels);
    for (int y = 0; y < height; y++)
    {
        int sy = std::min(std::max(y - dy, 0), height - 1);
        for (int x = 0; x < width; x++)
        {
            int sx = std::min(std::max(x - dx, 0), width - 1);
            memcpy(image + ((size_t)y * width + x) * channels, &copy[((size_t)sy * width + sx) * channels], sizeof(float) * channels);
        }
    }
}

EXPORT void LoaderRotateImage(UnsafeImage* image, Coordinates* coordinates)
{
    Shift(image->Image1, image->Width, image->Height, 3, coordinates->X1, coordinates->Y1);
    Shift(image->Image2, image->Width, image->Height, 3, coordinates->X1, coordinates->Y1);
    UpdateAverages(image);
}

static float* Selected(UnsafeImage* image, int selectedImage)
{
    return selectedImage == 1 ? image->Image2 : image->Image1;
}

// Opens a map buffer for an image of width x height, valueSize bytes a pixel.
static uint8_t* OpenMap(const uint16_t* fileName, size_t* size, int width, int height, size_t valueSize)
{
    uint8_t* map = MapFile(Utf8(fileName), size, false);
    if (map && *size < 8 + valueSize * width * height)
    {
        munmap(map, *size);
        return 0;
    }
    return map;
}

enum CopyKind { CopyFloat, CopyUS, CopyY };

static void CopyImage(UnsafeImage* image, int selectedImage, const uint16_t* fileName, CopyKind kind, bool to)
{
    float* pixels = Selected(image, selectedImage);
    size_t size = 0, count = (size_t)image->Width * image->Height;
    uint8_t* map = pixels ? OpenMap(fileName, &size, image->Width, image->Height, kind == CopyY ? 4 : kind == CopyUS ? 6 : 12) : 0;
    if (!map) return;
    int* header = (int*)map;
    if (to)
    {
        header[0] = image->Width;
        header[1] = image->Height;
    }
    if (header[0] == image->Width && header[1] == image->Height)
    {
        float* f = (float*)(map + 8);
        uint16_t* us = (uint16_t*)(map + 8);
        for (size_t i = 0; i < count; i++)
        {
            float* p = pixels + i * 3;
            if (kind == CopyFloat && to) memcpy(f + i * 3, p, sizeof(float) * 3);
            else if (kind == CopyFloat) memcpy(p, f + i * 3, sizeof(float) * 3);
            else if (kind == CopyUS && to) for (int c = 0; c < 3; c++) us[i * 3 + c] = To16(p[c]);
            else if (kind == CopyUS) for (int c = 0; c < 3; c++) p[c] = us[i * 3 + c] / 65535.0f;
            else if (to) f[i] = Luma(p[0], p[1], p[2]);
            else
            {
                float y = Luma(p[0], p[1], p[2]);
                for (int c = 0; c < 3; c++) p[c] = y > 0 ? p[c] * f[i] / y : f[i];
            }
        }
        if (!to) UpdateAverages(image);
    }
    msync(map, size, MS_SYNC);
    munmap(map, size);
}

EXPORT void LoaderCopyImage(UnsafeImage* image, int selectedImage, const uint16_t* fileName) { CopyImage(image, selectedImage, fileName, CopyFloat, true); }
EXPORT void LoaderCopyImageFrom(UnsafeImage* image, int selectedImage, const uint16_t* fileName) { CopyImage(image, selectedImage, fileName, CopyFloat, false); }
EXPORT void LoaderCopyImageUS(UnsafeImage* image, int selectedImage, const uint16_t* fileName) { CopyImage(image, selectedImage, fileName, CopyUS, true); }
EXPORT void LoaderCopyImageFromUS(UnsafeImage* image, int selectedImage, const uint16_t* fileName) { CopyImage(image, selectedImage, fileName, CopyUS, false); }
EXPORT void LoaderCopyImageY(UnsafeImage* image, int selectedImage, const uint16_t* fileName) { CopyImage(image, selectedImage, fileName, CopyY, true); }
EXPORT void LoaderCopyImageYFrom(UnsafeImage* image, int selectedImage, const uint16_t* fileName) { CopyImage(image, selectedImage, fileName, CopyY, false); }

// ---------------------------------------------------------------------------------------------
// Alignment and deghosting

// The shift (dx, dy) that puts moving onto reference, moving(x + dx, y + dy) = reference(x, y),
// found on median threshold bitmaps, which keep their shape across exposures: from the smallest
// level of a pyramid of halved images up, each level doubles the shift and tries its neighbours.
// Only the first steps levels advance the counter.
static void FindShift(const float* reference, const float* moving, int width, int height, int* dx, int* dy, int steps)
{
    std::vector<std::vector<float> > a(1, std::vector<float>(reference, reference + (size_t)width * height));
    std::vector<std::vector<float> > b(1, std::vector<float>(moving, moving + (size_t)width * height));
    std::vector<int> ws(1, width), hs(1, height);
    while (std::min(ws.back(), hs.back()) >= 32 && a.size() < 8)
    {
        int w = ws.back() / 2, h = hs.back() / 2;
        std::vector<float> na((size_t)w * h), nb((size_t)w * h);
        const std::vector<float>& pa = a.back();
        const std::vector<float>& pb = b.back();
        int pw = ws.back();
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                size_t i = (size_t)2 * y * pw + 2 * x;
                na[(size_t)y * w + x] = (pa[i] + pa[i + 1] + pa[i + pw] + pa[i + pw + 1]) / 4;
                nb[(size_t)y * w + x] = (pb[i] + pb[i + 1] + pb[i + pw] + pb[i + pw + 1]) / 4;
            }
        a.push_back(na);
        b.push_back(nb);
        ws.push_back(w);
        hs.push_back(h);
    }
    int sx = 0, sy = 0;
    for (int level = (int)a.size() - 1; level >= 0; level--)
    {
        int w = ws[level], h = hs[level];
        std::vector<uint8_t> ta(w * h), tb(w * h), ea(w * h), eb(w * h);
        const std::vector<float>* planes[2] = { &a[level], &b[level] };
        std::vector<uint8_t>* bits[2] = { &ta, &tb };
        std::vector<uint8_t>* keep[2] = { &ea, &eb };
        for (int k = 0; k < 2; k++)
        {
            std::vector<float> sorted(*planes[k]);
            std::nth_element(sorted.begin(), sorted.begin() + sorted.size() / 2, sorted.end());
            float median = sorted[sorted.size() / 2];
            float range = *std::max_element(sorted.begin(), sorted.end()) * 0.02f;
            for (size_t i = 0; i < sorted.size(); i++)
            {
                float v = (*planes[k])[i];
                (*bits[k])[i] = v > median;
                (*keep[k])[i] = fabsf(v - median) > range;
            }
        }
        sx *= 2;
        sy *= 2;
        int bestX = sx, bestY = sy;
        long best = -1;
        for (int j = -1; j <= 1; j++)
            for (int i = -1; i <= 1; i++)
            {
                int cx = sx + i, cy = sy + j;
                long errors = 0, count = 0;
                for (int y = std::max(0, -cy); y < std::min(h, h - cy); y++)
                    for (int x = std::max(0, -cx); x < std::min(w, w - cx); x++)
                    {
                        size_t p = (size_t)y * w + x, q = (size_t)(y + cy) * w + x + cx;
                        if (ea[p] && eb[q]) errors += ta[p] != tb[q];
                        count++;
                    }
                if (count == 0) continue;
                // Errors per thousand pixels compared, so larger overlaps are not penalised.
                long score = errors * 1000 / count;
                if (best < 0 || score < best || (score == best && abs(cx) + abs(cy) < abs(bestX) + abs(bestY)))
                {
                    best = score;
                    bestX = cx;
                    bestY = cy;
                }
            }
        sx = bestX;
        sy = bestY;
        if (steps-- > 0) Status.Counter++;
        if (Status.Abort) break;
    }
    *dx = sx;
    *dy = sy;
}

// Y planes of the reference and the moving image.
EXPORT void Align(void* buffer1, void* buffer2, Coordinates* coordinates, int cores)
{
    int* h1 = (int*)buffer1;
    int* h2 = (int*)buffer2;
    int width = h1[0], height = h1[1], dx = 0, dy = 0;
    // HDRManager announces (log2(shorter side) - 5) + 4 steps an image: a pyramid level each, and four.
    int levels = (int)(log((double)(0.1f + std::min(width, height))) / log(2.0)) - 5, start = Status.Counter;
    if (h2[0] == width && h2[1] == height)
        FindShift((float*)(h1 + 2), (float*)(h2 + 2), width, height, &dx, &dy, levels);
    coordinates->X1 = -dx;              coordinates->Y1 = -dy;
    coordinates->X2 = width - 1 - dx;   coordinates->Y2 = -dy;
    coordinates->X3 = width - 1 - dx;   coordinates->Y3 = height - 1 - dy;
    coordinates->X4 = -dx;              coordinates->Y4 = height - 1 - dy;
    coordinates->Left = std::max(0, -dx);
    coordinates->Right = std::min(width - 1, width - 1 - dx);
    coordinates->Top = std::max(0, -dy);
    coordinates->Bottom = std::min(height - 1, height - 1 - dy);
    Status.Counter = start + std::max(0, levels + 4);
}

static bool WellExposed(float v) { return v > 0.05f && v < 0.95f; }

// 16-bit RGB images: where the second differs from the first by more than their exposure ratio
// explains, it takes the first's pixel at its own exposure. Where the two share no well-exposed
// pixel there is nothing to compare, and the second stays as it is.
EXPORT void Deghosting(void* buffer1, void* buffer2, int cores)
{
    int* h1 = (int*)buffer1;
    int* h2 = (int*)buffer2;
    if (h1[0] != h2[0] || h1[1] != h2[1]) return;
    size_t count = (size_t)h1[0] * h1[1];
    const uint16_t* a = (const uint16_t*)(h1 + 2);
    uint16_t* b = (uint16_t*)(h2 + 2);
    double sa = 0, sb = 0;
    for (size_t i = 0; i < count; i++)
    {
        float la = Luma(a[i * 3], a[i * 3 + 1], a[i * 3 + 2]) / 65535.0f, lb = Luma(b[i * 3], b[i * 3 + 1], b[i * 3 + 2]) / 65535.0f;
        if (WellExposed(la) && WellExposed(lb)) { sa += la; sb += lb; }
    }
    if (sa <= 0) return;
    float ratio = (float)(sb / sa);
    for (size_t i = 0; i < count; i++)
    {
        float la = Luma(a[i * 3], a[i * 3 + 1], a[i * 3 + 2]) / 65535.0f, lb = Luma(b[i * 3], b[i * 3 + 1], b[i * 3 + 2]) / 65535.0f;
        float expected = la * ratio;
        if (i % (count / 23 + 1) == 0) Status.Counter++;
        if (Status.Abort) return;
        if (WellExposed(la) && WellExposed(expected) && fabsf(lb - expected) > 0.1f + 0.2f * expected)
            for (int c = 0; c < 3; c++) b[i * 3 + c] = To16(a[i * 3 + c] * ratio / 65535.0f);
    }
}

// ---------------------------------------------------------------------------------------------
// Merging and tone mapping

// The curve of power 1/gamma whose straight toe, of slope toe, meets it tangentially: the knee x
// solves 1 + toe x (gamma - 1) = toe gamma x^(1 - 1/gamma), found by halving.
static Curve NewCurve(float gamma, float toe)
{
    Curve c = { 1 / gamma, toe, 0, 0 };
    if (toe <= 0) return c;
    double lo = 0, hi = 1;
    for (int i = 0; i < 60; i++)
    {
        double x = (lo + hi) / 2;
        if (1 + toe * x * (gamma - 1) > toe * gamma * pow(x, 1 - 1 / gamma)) lo = x;
        else hi = x;
    }
    c.Knee = (float)lo;
    c.Offset = (float)(toe * lo * (gamma - 1));
    return c;
}

// The linear light of an input value.
static inline float Linear(const Merge* merge, float v)
{
    if (!merge->Encoded) return v;
    const Curve& c = merge->Input;
    if (v < c.Toe * c.Knee) return v / c.Toe;
    return powf((Clamp(v, 0, 1) + c.Offset) / (1 + c.Offset), 1 / c.Power);
}

static StructHDR* NewStruct(int width, int height, int cores)
{
    StructHDR* s = (StructHDR*)calloc(1, sizeof(StructHDR));
    s->Width = s->CWidth = width;
    s->Height = s->CHeight = height;
    s->Right = width - 1;
    s->Bottom = height - 1;
    s->Cores = cores;
    return s;
}

EXPORT void DeleteHDR(StructHDR** str)
{
    if (!*str) return;
    FreeBuffer((*str)->Buffer);
    FreeBuffer((*str)->CBuffer);
    FreeBuffer((*str)->TBuffer);
    delete (Merge*)(*str)->Engine;
    free(*str);
    *str = 0;
}

EXPORT void NewHDR(int width, int height, int left, int right, int top, int bottom, int hdr, int raw, int single, int panorama, StructHDR** str, int cores)
{
    DeleteHDR(str);
    StructHDR* s = NewStruct(width, height, cores);
    s->HDR = (uint8_t)(hdr != 0);
    s->Buffer = NewBuffer(width, height);
    Merge* merge = new Merge();
    merge->Single = single;
    merge->Step2Count = 0;
    // 8- and 16-bit images carry the 1/2.2 gamma that Step3 gives, raw images dcraw's -g 3 12.
    merge->Encoded = hdr || raw;
    merge->Input = NewCurve(raw ? 3 : 2.2f, raw ? 12 : 0);
    merge->Sum.assign((size_t)width * height * 3, 0);
    merge->Weight.assign((size_t)width * height, 0);
    s->Engine = merge;
    *str = s;
}

static const float* Input(StructHDR* s, void* input)
{
    int* header = (int*)input;
    return header[0] == s->Width && header[1] == s->Height ? (const float*)(header + 2) : 0;
}

// First pass: each exposure's scale, chained from the exposure before it: the ratio of the two
// over the pixels that both show well, times the scale of the one before.
EXPORT void Step1(StructHDR** str, void* input)
{
    Merge* merge = (Merge*)(*str)->Engine;
    const float* pixels = Input(*str, input);
    size_t count = (size_t)(*str)->Width * (*str)->Height;
    float scale = merge->Scales.empty() ? 1 : merge->Scales.back();
    if (pixels)
    {
        std::vector<float> current(count);
        double sr = 0, sp = 0;
        for (size_t i = 0; i < count; i++)
        {
            const float* p = pixels + i * 3;
            float l = Luma(Linear(merge, p[0]), Linear(merge, p[1]), Linear(merge, p[2]));
            current[i] = WellExposed(Luma(p[0], p[1], p[2])) ? l : -1;
            if (current[i] >= 0 && !merge->Previous.empty() && merge->Previous[i] >= 0) { sr += merge->Previous[i]; sp += l; }
        }
        if (sr > 0 && sp > 0) scale *= (float)(sr / sp);
        merge->Previous.swap(current);
    }
    merge->Scales.push_back(scale);
}

// Second pass: adds each exposure's radiance, weighted by how well its pixel is exposed.
EXPORT void Step2(StructHDR** str, void* input)
{
    Merge* merge = (Merge*)(*str)->Engine;
    const float* pixels = Input(*str, input);
    int k = merge->Step2Count++;
    if (!pixels || k >= (int)merge->Scales.size()) return;
    float scale = merge->Scales[k];
    size_t count = (size_t)(*str)->Width * (*str)->Height;
    for (size_t i = 0; i < count; i++)
    {
        const float* p = pixels + i * 3;
        float l = Clamp(Luma(p[0], p[1], p[2]), 0, 1);
        float w = merge->Single ? 1 : 1 - fabsf(2 * l - 1) + 1e-4f;
        for (int c = 0; c < 3; c++) merge->Sum[i * 3 + c] += w * Linear(merge, p[c]) * scale;
        merge->Weight[i] += w;
    }
}

// The local detail of each pixel, its Y against the mean Y of the square of DetailRadius round it,
// into M: half the difference, centred on 32768.
static void KeepDetail(BufferHDR* b)
{
    int w = b->Width, h = b->Height;
    std::vector<double> sums((size_t)(w + 1) * (h + 1), 0);
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            sums[(size_t)(y + 1) * (w + 1) + x + 1] = b->Data[y][x].Y + sums[(size_t)y * (w + 1) + x + 1]
                + sums[(size_t)(y + 1) * (w + 1) + x] - sums[(size_t)y * (w + 1) + x];
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            int x0 = std::max(0, x - DetailRadius), x1 = std::min(w, x + DetailRadius + 1);
            int y0 = std::max(0, y - DetailRadius), y1 = std::min(h, y + DetailRadius + 1);
            double mean = (sums[(size_t)y1 * (w + 1) + x1] - sums[(size_t)y0 * (w + 1) + x1] - sums[(size_t)y1 * (w + 1) + x0]
                + sums[(size_t)y0 * (w + 1) + x0]) / ((x1 - x0) * (y1 - y0));
            b->Data[y][x].M = (uint16_t)Clamp(32768 + (b->Data[y][x].Y - mean) / 2 + 0.5f, 0, 65535);
        }
}

// Tone maps the merged radiance (a global photographic operator on its luminance, then gamma)
// into the image's PointHDR fields, and keeps its local detail in M.
EXPORT void Step3(StructHDR** str)
{
    StructHDR* s = *str;
    Merge* merge = (Merge*)s->Engine;
    if (!merge) return;
    Gamma();
    size_t count = (size_t)s->Width * s->Height;
    double logSum = 0;
    for (size_t i = 0; i < count; i++)
    {
        float w = merge->Weight[i] > 0 ? merge->Weight[i] : 1;
        for (int c = 0; c < 3; c++) merge->Sum[i * 3 + c] = std::max(0.0f, merge->Sum[i * 3 + c] / w);
        logSum += log(1e-6 + Luma(merge->Sum[i * 3], merge->Sum[i * 3 + 1], merge->Sum[i * 3 + 2]));
    }
    float key = count ? (float)exp(logSum / count) : 1;
    // The counter ends where HDRManager's tone mapping progress does.
    long total = (long)((s->Width + s->Height) * (8.95f + 0.3f * s->Height / std::max(1, s->Width)));
    for (int y = 0; y < s->Height && !Status.Abort; y++)
    {
        for (int x = 0; x < s->Width; x++)
        {
            size_t i = (size_t)y * s->Width + x;
            float* rad = &merge->Sum[i * 3];
            float l = Luma(rad[0], rad[1], rad[2]);
            float lm = 0.18f * l / key;
            float factor = l > 0 ? lm / (1 + lm) / l : 0;
            float rgb[3] = { Encode(rad[0] * factor), Encode(rad[1] * factor), Encode(rad[2] * factor) };
            PointHDR& p = s->Buffer->Data[y][x];
            SetColor(p, rgb);
            p.OY = (uint16_t)Clamp(l / (1 + l) * 65535.0f, 0, 65535);
        }
        Status.Counter = (int)(total * (y + 1) / s->Height);
    }
    KeepDetail(s->Buffer);
    delete merge;
    s->Engine = 0;
}

EXPORT void CreateHDR(BufferHDR* buffer, int width, int height, StructHDR** str, int cores)
{
    DeleteHDR(str);
    StructHDR* s = NewStruct(width, height, cores);
    s->Buffer = CopyBuffer(buffer, width, height);
    *str = s;
}

EXPORT void RotateHDR(StructHDR** str, int rotate, int cores)
{
    StructHDR* s = *str;
    int w = s->Width, h = s->Height;
    BufferHDR* rotated = NewBuffer(h, w);
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            // Rotate.Laft (1) turns the image to the left, Rotate.Right (2) to the right.
            if (rotate == 1) rotated->Data[w - 1 - x][y] = s->Buffer->Data[y][x];
            else rotated->Data[x][h - 1 - y] = s->Buffer->Data[y][x];
        }
    FreeBuffer(s->Buffer);
    s->Buffer = rotated;
    s->Width = s->CWidth = h;
    s->Height = s->CHeight = w;
    s->Right = h - 1;
    s->Bottom = w - 1;
}

// ---------------------------------------------------------------------------------------------
// View buffers

EXPORT void NewBufferHDR(BufferHDR** buffer, int width, int height) { *buffer = NewBuffer(width, height); }

EXPORT void DeleteBufferHDR(BufferHDR** buffer)
{
    if (!buffer) return;
    FreeBuffer(*buffer);
    *buffer = 0;
}

// Fills the view buffer from the image at (posX, posY), one image pixel for every 1/scale view
// pixels; the position is clamped so that the view stays in the image.
EXPORT void UpdatePosition(StructHDR** str, int posX, int posY, int sizeX, int sizeY, float scale, BufferHDR** buffer,
    int* px, int* py, int* sx, int* sy, int resize, int rescale, int cores)
{
    StructHDR* s = *str;
    BufferHDR* view = *buffer;
    if (scale <= 0) scale = 1;
    int usedX = std::min(std::min(sizeX, view->Width), (int)(s->Width * scale));
    int usedY = std::min(std::min(sizeY, view->Height), (int)(s->Height * scale));
    posX = std::max(0, std::min(posX, s->Width - (int)(usedX / scale)));
    posY = std::max(0, std::min(posY, s->Height - (int)(usedY / scale)));
    memset(view->Ptr, 0, sizeof(PointHDR) * (size_t)view->Width * view->Height);
    for (int y = 0; y < usedY; y++)
    {
        int iy = std::min(posY + (int)(y / scale), s->Height - 1);
        for (int x = 0; x < usedX; x++)
            view->Data[y][x] = s->Buffer->Data[iy][std::min(posX + (int)(x / scale), s->Width - 1)];
    }
    *px = posX;
    *py = posY;
    *sx = usedX;
    *sy = usedY;
}

static float Hue(const float* rgb)
{
    float mx = std::max(rgb[0], std::max(rgb[1], rgb[2])), mn = std::min(rgb[0], std::min(rgb[1], rgb[2]));
    if (mx - mn <= 0) return 0;
    float h;
    if (mx == rgb[0]) h = 60 * fmodf((rgb[1] - rgb[2]) / (mx - mn), 6);
    else if (mx == rgb[1]) h = 60 * ((rgb[2] - rgb[0]) / (mx - mn) + 2);
    else h = 60 * ((rgb[0] - rgb[1]) / (mx - mn) + 4);
    return h < 0 ? h + 360 : h;
}

static float Table(const float* table, int hue) { return table ? table[hue % 360] : 0; }

// Turns the colour round the grey axis by degrees (in the chroma plane).
static void TurnHue(float* rgb, float degrees)
{
    if (degrees == 0) return;
    float y = Luma(rgb[0], rgb[1], rgb[2]);
    float cb = (rgb[2] - y) / 1.772f, cr = (rgb[0] - y) / 1.402f;
    float a = degrees * (float)M_PI / 180, c = cosf(a), s = sinf(a);
    float ncb = cb * c - cr * s, ncr = cb * s + cr * c;
    rgb[0] = y + 1.402f * ncr;
    rgb[1] = y - 0.34414f * ncb - 0.71414f * ncr;
    rgb[2] = y + 1.772f * ncb;
}

// The white balance, and the hue turn, of a pixel: the lights' values weigh more the brighter
// it is.
static void Balance(float* rgb, const float* white, const float* lightsWhite, float hue, float lightsHue)
{
    float l = Clamp(Luma(rgb[0], rgb[1], rgb[2]), 0, 1);
    for (int c = 0; c < 3; c++) rgb[c] *= white[c] + (lightsWhite[c] - white[c]) * l;
    TurnHue(rgb, hue + (lightsHue - hue) * l);
}

EXPORT void UpdateParameters(BufferHDR** buffer, ImageParameters p, int cores)
{
    BufferHDR* b = *buffer;
    if (!b) return;
    float white[3] = { p.WhiteBalanceR, p.WhiteBalanceG, p.WhiteBalanceB };
    float lightsWhite[3] = { p.LightsWhiteBalanceR, p.LightsWhiteBalanceG, p.LightsWhiteBalanceB };
    float black = p.Black / 1000.0f;
    for (int y = 0; y < b->Height; y++)
        for (int x = 0; x < b->Width; x++)
        {
            PointHDR& point = b->Data[y][x];
            float rgb[3];
            BaseColor(point, rgb);
            if (!p.Original)
            {
                int hue = (int)Hue(rgb);
                if (p.Color)
                {
                    Balance(rgb, white, lightsWhite, p.ColorHue + Table(p.HueTable, hue), p.ColorLightsHue);
                    float l = Luma(rgb[0], rgb[1], rgb[2]);
                    float saturation = 1 + (p.ColorSaturation + Table(p.SaturationTable, hue)) / 100;
                    for (int c = 0; c < 3; c++) rgb[c] = l + (rgb[c] - l) * saturation;
                }
                if (p.Light)
                {
                    float gain = powf(2, (p.Brightness + Table(p.BrightnessTable, hue)) / 100);
                    // The local detail, amplified by Microdetails in the darks and LightsMicrodetails
                    // in the lights.
                    float l = Clamp(Luma(rgb[0], rgb[1], rgb[2]), 0, 1);
                    float detail = (point.M - 32768.0f) * 2 / 65535 * (p.Microdetails + (p.LightsMicrodetails - p.Microdetails) * l) / 100;
                    for (int c = 0; c < 3; c++)
                    {
                        float v = (rgb[c] + detail) * gain;
                        v = (v - 0.5f) * (1 + p.Contrast / 100) + 0.5f;
                        v = (v - black) / (1 - black);
                        v = Clamp(v, 0, 1);
                        rgb[c] = p.Gamma > 0 ? powf(v, 1 / p.Gamma) : v;
                    }
                }
            }
            point.R = To16(rgb[0]);
            point.G = To16(rgb[1]);
            point.B = To16(rgb[2]);
        }
}

// 8-bit BGR rows through a conversion grid.
static void Write8(BufferHDR* b, uint8_t* bitmap, int stride, const uint16_t* grid)
{
    for (int y = 0; y < b->Height; y++)
    {
        uint8_t* row = bitmap + (size_t)y * stride;
        for (int x = 0; x < b->Width; x++)
        {
            const PointHDR& p = b->Data[y][x];
            uint16_t in[3] = { p.R, p.G, p.B };
            float out[3];
            Convert(grid, in, out);
            row[x * 3] = (uint8_t)(out[2] / 257 + 0.5f);
            row[x * 3 + 1] = (uint8_t)(out[1] / 257 + 0.5f);
            row[x * 3 + 2] = (uint8_t)(out[0] / 257 + 0.5f);
        }
    }
}

// The view: through the conversion to the monitor profile.
EXPORT void UpdateBitmap(BufferHDR** buffer, uint8_t* bitmap, int stride, int cores) { Write8(*buffer, bitmap, stride, IccBuffer2); }

// Saving: through the conversion that ICC.UpdateColorProfile set.
EXPORT void WriteBitmap8(BufferHDR** buffer, uint8_t* bitmap, int stride, int cores) { Write8(*buffer, bitmap, stride, IccBuffer); }

EXPORT void CreateThumbnail(BufferHDR** srcBuffer, int srcWidth, int srcHeight, BufferHDR** dstBuffer, int dstWidth, int dstHeight, int cores)
{
    if (!*dstBuffer) *dstBuffer = NewBuffer(dstWidth, dstHeight);
    BufferHDR *src = *srcBuffer, *dst = *dstBuffer;
    for (int y = 0; y < dst->Height; y++)
        for (int x = 0; x < dst->Width; x++)
        {
            int x0 = x * srcWidth / dst->Width, x1 = std::max(x0 + 1, (x + 1) * srcWidth / dst->Width);
            int y0 = y * srcHeight / dst->Height, y1 = std::max(y0 + 1, (y + 1) * srcHeight / dst->Height);
            double sum[12] = { 0 };
            for (int j = y0; j < y1; j++)
                for (int i = x0; i < x1; i++)
                {
                    const uint16_t* f = (const uint16_t*)&src->Data[j][i];
                    for (int k = 0; k < 12; k++) sum[k] += f[k];
                }
            uint16_t* d = (uint16_t*)&dst->Data[y][x];
            for (int k = 0; k < 12; k++) d[k] = (uint16_t)(sum[k] / ((x1 - x0) * (y1 - y0)) + 0.5);
        }
}

static const PointHDR& At(BufferHDR* b, int x, int y)
{
    return b->Data[std::max(0, std::min(y, b->Height - 1))][std::max(0, std::min(x, b->Width - 1))];
}

// The factors that make the pixel grey.
EXPORT void GetWhiteColor(BufferHDR** buffer, int x, int y, float* r, float* g, float* b)
{
    float rgb[3];
    BaseColor(At(*buffer, x, y), rgb);
    float grey = (rgb[0] + rgb[1] + rgb[2]) / 3;
    *r = rgb[0] > 0 ? grey / rgb[0] : 1;
    *g = rgb[1] > 0 ? grey / rgb[1] : 1;
    *b = rgb[2] > 0 ? grey / rgb[2] : 1;
}

// The pixel (0..255) after the given white balance and hue.
EXPORT void GetColor(BufferHDR** buffer, int x, int y, float wr, float wg, float wb, float lwr, float lwg, float lwb,
    float hue, float lhue, float* r, float* g, float* b)
{
    float rgb[3], white[3] = { wr, wg, wb }, lightsWhite[3] = { lwr, lwg, lwb };
    BaseColor(At(*buffer, x, y), rgb);
    Balance(rgb, white, lightsWhite, hue, lhue);
    *r = Clamp(rgb[0], 0, 1) * 255;
    *g = Clamp(rgb[1], 0, 1) * 255;
    *b = Clamp(rgb[2], 0, 1) * 255;
}

// ---------------------------------------------------------------------------------------------
// Saving

EXPORT void CreateTiffImage(TiffImage* image, int width, int height)
{
    image->Frame = (uint16_t*)malloc(sizeof(uint16_t) * 3 * (size_t)width * height + 1);
}

// 16-bit RGB, through the conversion that ICC.UpdateColorProfile set.
EXPORT void GetTiffFrame1(BufferHDR* buffer, TiffImage* image)
{
    for (int y = 0; y < buffer->Height; y++)
        for (int x = 0; x < buffer->Width; x++)
        {
            const PointHDR& p = buffer->Data[y][x];
            uint16_t in[3] = { p.R, p.G, p.B };
            float out[3];
            Convert(IccBuffer, in, out);
            uint16_t* o = image->Frame + ((size_t)y * buffer->Width + x) * 3;
            for (int c = 0; c < 3; c++) o[c] = (uint16_t)Clamp(out[c] + 0.5f, 0, 65535);
        }
}

EXPORT void DeleteTiffImage(TiffImage* image)
{
    free(image->Frame);
    image->Frame = 0;
}

EXPORT void GetIccBuffer(uint8_t** buffer) { *buffer = (uint8_t*)IccBuffer; }
EXPORT void GetIccBuffer2(uint8_t** buffer) { *buffer = (uint8_t*)IccBuffer2; }
EXPORT void FillICCBuffer(void* buffer, int cores) { FillGrid((uint16_t*)buffer); }

static void CopyFields(BufferHDR* buffer, uint8_t* data, int pair, bool get)
{
    if (pair < 0 || pair > 5) return;
    for (int y = 0; y < buffer->Height; y++)
        for (int x = 0; x < buffer->Width; x++)
        {
            uint16_t* fields = (uint16_t*)&buffer->Data[y][x] + pair * 2;
            uint8_t* d = data + ((size_t)y * buffer->Width + x) * 4;
            if (get) memcpy(d, fields, 4);
            else memcpy(fields, d, 4);
        }
}

EXPORT void GetBRIVAVIKData(BufferHDR* buffer, uint8_t* data, int block, int cores) { CopyFields(buffer, data, block - 2, true); }
EXPORT void SetBRIVAVIKData(BufferHDR* buffer, uint8_t* data, int block, int cores) { CopyFields(buffer, data, block - 1, false); }

// ---------------------------------------------------------------------------------------------
// The shared HDR image for the parent program

// Maps the HDR file of width x height pixels; created, it is made that size first.
static HDRFile* MapHDRFile(const uint16_t* fileName, int width, int height, bool create)
{
    HDRFile* file = new HDRFile();
    size_t size = 8 + sizeof(PointHDR) * (size_t)width * height;
    file->Path = TempPath(Utf8(fileName));
    file->Size = size;
    file->Created = create;
    file->Map = MapFile(file->Path, &file->Size, create);
    if (!file->Map || file->Size < size)
    {
        if (file->Map) munmap(file->Map, file->Size);
        delete file;
        return 0;
    }
    return file;
}

EXPORT void* CreateHDRFile(const uint16_t* fileName, int width, int height)
{
    HDRFile* file = MapHDRFile(fileName, width, height, true);
    if (!file) return 0;
    ((int*)file->Map)[0] = width;
    ((int*)file->Map)[1] = height;
    return file;
}

// The parent program's side: maps the file that a -slave made, which closing leaves in place.
EXPORT void* OpenHDRFile(const uint16_t* fileName, int width, int height) { return MapHDRFile(fileName, width, height, false); }

EXPORT void CopyHDRFile(void* source, void* destination)
{
    BufferHDR* buffer = (BufferHDR*)source;
    HDRFile* file = (HDRFile*)destination;
    if (!buffer || !file) return;
    int* header = (int*)file->Map;
    if (header[0] != buffer->Width || header[1] != buffer->Height) return;
    for (int y = 0; y < buffer->Height; y++)
        memcpy(file->Map + 8 + sizeof(PointHDR) * (size_t)y * buffer->Width, buffer->Data[y], sizeof(PointHDR) * buffer->Width);
}

EXPORT void CloseHDRFile(void* handle)
{
    HDRFile* file = (HDRFile*)handle;
    if (!file) return;
    munmap(file->Map, file->Size);
    if (file->Created) unlink(file->Path.c_str());
    delete file;
}

EXPORT void CreateHDRFromFile(void* buffer, int width, int height, StructHDR** str, int cores)
{
    HDRFile* file = (HDRFile*)buffer;
    DeleteHDR(str);
    StructHDR* s = NewStruct(width, height, cores);
    s->Buffer = NewBuffer(width, height);
    int* header = file ? (int*)file->Map : 0;
    if (header && header[0] == width && header[1] == height)
        memcpy(s->Buffer->Ptr, file->Map + 8, sizeof(PointHDR) * (size_t)width * height);
    *str = s;
}

// ---------------------------------------------------------------------------------------------
// ImageLoader and ImageAligner: 24bpp bitmaps

static std::vector<float> Luminance(const uint8_t* bitmap, int width, int height, int stride)
{
    std::vector<float> y((size_t)width * height);
    for (int j = 0; j < height; j++)
        for (int i = 0; i < width; i++)
        {
            const uint8_t* p = bitmap + (size_t)j * stride + i * 3;
            y[(size_t)j * width + i] = Luma(p[2], p[1], p[0]) / 255.0f;
        }
    return y;
}

EXPORT void CreateAligner(NativeAligner** aligner, int width, int height, int cores)
{
    Aligner* a = new Aligner();
    memset(&a->Public, 0, sizeof(NativeAligner));
    a->Public.Width = width;
    a->Public.Height = height;
    a->Public.Right = width - 1;
    a->Public.Bottom = height - 1;
    a->Public._Cores = cores;
    *aligner = &a->Public;
}

EXPORT void DeleteAligner(NativeAligner** aligner)
{
    if (!*aligner) return;
    delete (Aligner*)*aligner;
    *aligner = 0;
}

EXPORT void Average(NativeAligner** aligner, uint8_t* bitmap, int stride, float* average)
{
    std::vector<float> y = Luminance(bitmap, (*aligner)->Width, (*aligner)->Height, stride);
    double sum = 0;
    for (size_t i = 0; i < y.size(); i++) sum += y[i];
    *average = y.empty() ? 0 : (float)(sum / y.size());
}

// The first bitmap is the reference; each later one is moved onto it in place, and the bounds
// narrow to what every bitmap covers.
EXPORT void Alignment(NativeAligner** aligner, uint8_t* bitmap, int stride, float average)
{
    Aligner* a = (Aligner*)*aligner;
    int w = a->Public.Width, h = a->Public.Height, dx, dy;
    std::vector<float> y = Luminance(bitmap, w, h, stride);
    if (a->Reference.empty())
    {
        a->Reference = y;
        return;
    }
    FindShift(&a->Reference[0], &y[0], w, h, &dx, &dy, 0);
    std::vector<uint8_t> copy(bitmap, bitmap + (size_t)stride * h);
    for (int j = 0; j < h; j++)
        for (int i = 0; i < w; i++)
        {
            int sx = std::min(std::max(i + dx, 0), w - 1), sy = std::min(std::max(j + dy, 0), h - 1);
            memcpy(bitmap + (size_t)j * stride + i * 3, &copy[(size_t)sy * stride + sx * 3], 3);
        }
    a->Public.Left = std::max(a->Public.Left, -dx);
    a->Public.Right = std::min(a->Public.Right, w - 1 - dx);
    a->Public.Top = std::max(a->Public.Top, -dy);
    a->Public.Bottom = std::min(a->Public.Bottom, h - 1 - dy);
}

// Doubles the distance of each colour from its grey.
EXPORT void IncreaseSaturation(uint8_t* bitmap, int sx, int sy, int stride, int cores)
{
    for (int j = 0; j < sy; j++)
        for (int i = 0; i < sx; i++)
        {
            uint8_t* p = bitmap + (size_t)j * stride + i * 3;
            float l = Luma(p[2], p[1], p[0]);
            for (int c = 0; c < 3; c++) p[c] = (uint8_t)Clamp(l + (p[c] - l) * 2 + 0.5f, 0, 255);
        }
}
