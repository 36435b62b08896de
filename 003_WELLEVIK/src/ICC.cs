using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WELLEVIK
{
  /// <summary>
  /// A colour profile as bytes: a one-pixel TIFF that carries it, the form loader.exe sends.
  /// </summary>
  public static class ICCProfile
  {
    public static byte[] ToArray(ColorContext profile)
    {
      int length = 3;
      byte[] bytes = new byte[4];
      try
      {
        BitmapSource temp = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Rgb24, null, bytes, length);
        List<ColorContext> colors = new List<ColorContext>() { profile };
        BitmapFrame frame = BitmapFrame.Create(temp, null, null, new ReadOnlyCollection<ColorContext>(colors));
        TiffBitmapEncoder encoder = new TiffBitmapEncoder();
        encoder.Compression = TiffCompressOption.None;
        encoder.Frames.Add(frame);
        using (MemoryStream memory = new MemoryStream())
        {
          encoder.Save(memory);
          bytes = memory.ToArray();
        }
      }
      catch
      {
        bytes = null;
      }
      return bytes;
    }

    public static ColorContext FromArray(byte[] bytes)
    {
      if (bytes == null) return null;

      try
      {
        var decoder = new TiffBitmapDecoder(new MemoryStream(bytes), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        var profiles = decoder.Frames[0].ColorContexts;
        return (profiles == null || profiles.Count == 0) ? null : profiles[0];
      }
      catch
      {
        return null;
      }
    }
  }

  /// <summary>
  /// The colour profiles that ship in the Profiles folder beside the program, and the colour
  /// conversions of the engine: one for saving (UpdateColorProfile) and one for the view
  /// (SetColorProfile, to the monitor profile). Each is a grid of RGB48 colours that the engine
  /// interpolates: FillICCBuffer writes the grid unchanged, WPF converts it between profiles.
  /// </summary>
  public static class ICC
  {
    const int GridSize = 33;

    static ColorContext Load(string name)
    {
      return new ColorContext(new Uri(Path.Combine(Path.Combine(Program.Path, "Profiles"), name)));
    }

    public static ColorContext sRGB { get { return Load("sRGB.icc"); } }
    public static ColorContext sRGB_IEC61966_2_1 { get { return Load("sRGB_IEC61966-2.1.icm"); } }
    public static ColorContext AdobeRGB { get { return Load("AdobeRGB.icc"); } }
    public static ColorContext ProPhoto { get { return Load("ProPhoto.icm"); } }

    public static ColorContext ColorProfile { get; private set; }

    static unsafe void Convert(byte* grid, ColorContext source, ColorContext target)
    {
      int width = GridSize * GridSize, stride = width * 6, length = stride * GridSize;
      HDREngine.FillICCBuffer((IntPtr)grid, Environment.ProcessorCount);
      if (source == null || target == null) return;

      var bitmap = BitmapSource.Create(width, GridSize, 96, 96, PixelFormats.Rgb48, null, (IntPtr)grid, length, stride);
      var converted = new ColorConvertedBitmap(bitmap, source, target, PixelFormats.Rgb48);
      converted.CopyPixels(Int32Rect.Empty, (IntPtr)grid, length, stride);
    }

    /// <summary>
    /// The pixels that WriteBitmap8 and GetTiffFrame1 give are converted from source to target;
    /// (null, null) leaves them as they are.
    /// </summary>
    public static unsafe void UpdateColorProfile(ColorContext source, ColorContext target)
    {
      byte* grid;
      HDREngine.GetIccBuffer(&grid);
      Convert(grid, source, target);
    }

    /// <summary>
    /// The image's profile: the view shows it converted to Settings.MonitorProfile, if one is set.
    /// </summary>
    public static unsafe void SetColorProfile(ColorContext profile)
    {
      ColorProfile = profile;

      byte* grid;
      HDREngine.GetIccBuffer2(&grid);
      string monitor = Settings.Default.MonitorProfile;
      Convert(grid, profile, String.IsNullOrEmpty(monitor) ? null : new ColorContext(new Uri(monitor)));
    }
  }
}
