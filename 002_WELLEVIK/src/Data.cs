/*
 * Prepares a set of images for merging by sorting and aligning them through a native engine, and
 * also classifies image files by extension. ImageAligner makes two passes over the input files.
 * The first pass asks the native aligner for each image's average and sorts the files by it. The
 * second pass reloads them in that order, aligns each image's pixels in place and writes the
 * results as TIFF files under a shared temporary folder. A status block owned by the native engine
 * is shared through a pointer, and a nonzero Abort field in it stops either pass.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Drawing;
using BRIVAVIK_FILE;
using System.Drawing.Imaging;
using System.Windows.Markup;
using System.IO;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Runtime.InteropServices.ComTypes;

namespace WELLEVIK
{
    /// <summary>
    /// Holds 16-bit channel values for one pixel. The Get methods derive RGB from Y, U and V,
    /// clamping each result to 0..65535 so the float-to-ushort cast stays in range.
    /// </summary>
    public struct PointHDR
    {
        public ushort Y;
        public ushort NY;
        public ushort OY;
        public ushort ONY;
        public ushort M;
        public ushort LM;
        public ushort U;
        public ushort V;
        public ushort R;
        public ushort G;
        public ushort B;
        public ushort A;
        public ushort GetR()
        {
            // U is scaled by 256 and recentred on 32768. With U = 128 the term is 256*128-32768 =
            // 0, so R equals Y.
            float fValue = Y + 1.402f * (256 * U - 32768);
            if (fValue < 0) fValue = 0;
            if (fValue > 65535) fValue = 65535;
            return (ushort)(fValue);
        }
        public ushort GetG()
        {
            // Worked example: Y = 1000, U = 128, V = 129 gives an offset of 256 on V only, so G =
            // 1000 - 0.34414*256 ≈ 911.9, which truncates to 911.
            float fValue = (Y - 0.34414f * (256 * V - 32768) - 0.71414f * (256 * U - 32768));
            if (fValue < 0) fValue = 0;
            if (fValue > 65535) fValue = 65535;
            return (ushort)(fValue);
        }
        public ushort GetB()
        {
            // B depends only on Y and V. The clamp also catches sums above 65535, for example Y =
            // 65000 with V = 200.
            float fValue = (Y + 1.772f * (256 * V - 32768));
            if (fValue < 0) fValue = 0;
            if (fValue > 65535) fValue = 65535;
            return (ushort)(fValue);
        }
    }
    public class ImageAligner: IDisposable
    {
        private List<string> _Files;
        private IProgress _Progress;
        /// <summary>
        /// Points into the native status block set by GetStatusPointer. This class writes Abort = 2
        /// when an image cannot be used, and reads Abort after every image.
        /// </summary>
        private unsafe StatusOperation* Status;
        private int _Threads;
        /// <summary>
        /// Static, so every instance shares one temporary folder. Alignment wipes and recreates it,
        /// and DeleteDirectory removes it.
        /// </summary>
        static string _Path = Program.AppDataPath + "\\tmp";
        /// <summary>
        /// Left, Right, Top and Bottom are copied from the native aligner at the end of
        /// AlignedList. They hold meaningful values only after Alignment returns a list.
        /// </summary>
        public int Left;
        public int Right;
        public int Top;
        public int Bottom;
        bool _ReadProfile;
        public ColorContext ColorProfile;
        public unsafe ImageAligner(IEnumerable<string> files, int threads, IProgress progress, bool readProfile)
        {
            _Progress = progress;
            // A class field can move in memory, so it is pinned while the native side writes the
            // status pointer into it. This must happen before any method dereferences Status.
            fixed (StatusOperation** pStatus = &Status)
            {
                HDREngine.GetStatusPointer(pStatus);
            }
            _Files = new List<string>(files);
            _Threads = threads;
            _ReadProfile = readProfile;
        }
        public static void DeleteDirectory()
        {
            if (Directory.Exists(_Path))
            {
                Directory.Delete(_Path, true);
            }
        }
        /// <summary>
        /// Decodes every input once, gets its average from the native aligner, and returns the
        /// pairs sorted by that average. Returns null when Abort is set.
        /// </summary>
        private unsafe List<KeyValuePair<float, string>> SortedList()
        {
            var list = new List<KeyValuePair<float, string>>();
            using (var loader = new ImageLoader(_Files, _Threads, _ReadProfile))
            {
                // Pinned so that CreateAligner can store the new aligner's address directly in
                // _NativeAligner.
                fixed (NativeAligner** aligner = &_NativeAligner)
                {
                    for (int i = 0; i < loader.Count; i++)
                    {
                        _Progress.Increase();
                        var image = loader.ReadBitmap();
                        // An image that can't be decoded can't be aligned either, so it stops the
                        // pass as a size mismatch does.
                        if (image == null)
                        {
                            (*Status).Abort = 2;
                            return null;
                        }
                        // The first decoded image fixes the aligner's dimensions, and every later
                        // image must match them exactly.
                        if (*aligner == null)
                        {
                            HDREngine.CreateAligner(aligner, image.Width, image.Height, Environment.ProcessorCount);
                        }
                        else if (image.Width != (*_NativeAligner).Width || image.Height != (*_NativeAligner).Height)
                        {
                            (*Status).Abort = 2;
                            return null;
                        }
                        float average;
                        GraphicsUnit unit = GraphicsUnit.Pixel;
                        // The bitmap is locked as 24-bit RGB, and the native code receives the
                        // first scan line and the stride. The stride is the byte width of a row,
                        // which can include padding.
                        var imageData = image.LockBits(System.Drawing.Rectangle.Round(image.GetBounds(ref unit)), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                        HDREngine.Average(aligner, (byte*)imageData.Scan0.ToPointer(), imageData.Stride, &average);
                        image.UnlockBits(imageData);
                        string file;
                        if (ImageLoader.IsRaw(_Files[i]))
                        {
                            // Raw files are re-saved as TIFF so the second pass can reload them
                            // without raw decoding. The third file (i = 2) becomes tmp\2.tif,
                            // while other formats keep their own path.
                            file = String.Format("{0}\\{1}.tif", _Path, i.ToString());
                            image.Save(file, ImageFormat.Tiff);
                        }
                        else
                        {
                            file = _Files[i];
                        }
                        list.Add(new KeyValuePair<float, string>(average, file));
                        loader.Dispose(image);
                        // Checked after each image so that an abort raised elsewhere, including by
                        // the native engine, stops the pass early.
                        if ((*Status).Abort != 0) return null;
                    }
                    // Sorts ascending by average. List.Sort is unstable, so files with equal
                    // averages may come out in either order.
                    list.Sort((v1,v2)=>
                    {
                        return v1.Key.CompareTo(v2.Key);
                    });
                }
                // The loader's colour profile is captured only when the whole pass succeeds.
                ColorProfile = loader.ColorProfile;
                return list;
            }
        }
        /// <summary>
        /// Reloads the sorted files and aligns each one in place against its stored average. Saving
        /// image i runs on a background thread while image i+1 is loaded and aligned. This pass
        /// raises progress four times per image, against once per image in SortedList.
        /// </summary>
        private unsafe List<string> AlignedList(List<KeyValuePair<float, string>> alist)
        {
            var files = new List<string>();
            foreach (var x in alist)
            {
                files.Add(x.Value);
            }

            Thread thread = null;
            using (var loader = new ImageLoader(files, _Threads, false))
            {
                fixed (NativeAligner** aligner = &_NativeAligner)
                {
                    for (int i = 0; i < loader.Count; i++)
                    {
                        _Progress.Increase();
                        var image = loader.ReadBitmap();
                        GraphicsUnit unit = GraphicsUnit.Pixel;
                        var imageData = image.LockBits(System.Drawing.Rectangle.Round(image.GetBounds(ref unit)), ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                        HDREngine.Alignment(aligner, (byte*)imageData.Scan0.ToPointer(), imageData.Stride, alist[i].Key);
                        image.UnlockBits(imageData);
                        _Progress.Increase();
                        // Waits for the previous save before starting a new one, so at most one
                        // save thread runs at a time.
                        if (thread != null) thread.Join();
                        _Progress.Increase();
                        var fi = new FileInfo(files[i]);
                        // Names the output after the source's base name with a .tif extension, so
                        // IMG_1.CR2 becomes tmp\IMG_1.tif. A raw file already re-saved as
                        // tmp\2.tif is overwritten by its aligned version.
                        files[i] = _Path + "\\" + fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length) + ".tif";
                        thread = new Thread((o) =>
                        {
                            // The file name and bitmap arrive as the thread's start argument
                            // rather than through captured variables. This keeps later changes to
                            // i or files[i] from reaching a thread that is still saving.
                            var kvp = (KeyValuePair<string, Bitmap>)o;
                            var img = kvp.Value;
                            img.Save(kvp.Key, ImageFormat.Tiff);
                            // The bitmap is released only after it has been written, and the
                            // background thread does the release.
                            loader.Dispose(img);
                            _Progress.Increase();
                        });
                        
                        thread.Start(new KeyValuePair<string, Bitmap>(files[i], image));
                        // On abort the loop exits but the method still joins, copies the margins
                        // and returns the list. Entries that were not reached keep their input
                        // paths.
                        if ((*Status).Abort != 0) break;
                    }
                    // The final join ensures the last file has been written before the margins are
                    // read and the list is returned.
                    if (thread != null) thread.Join();
                    Left = (*_NativeAligner).Left;
                    Right = (*_NativeAligner).Right;
                    Top = (*_NativeAligner).Top;
                    Bottom = (*_NativeAligner).Bottom;
                    return files;
                }
            }
        }
        /// <summary>
        /// Clears the temporary folder, then runs the sort pass and the alignment pass in that
        /// order, because AlignedList needs both the averages and the native aligner created by
        /// SortedList.
        /// </summary>
        public unsafe List<string> Alignment()
        {
            if (Directory.Exists(_Path))
            {
                Directory.Delete(_Path, true);
            }
            Directory.CreateDirectory(_Path);
            var list = SortedList();
            // SortedList returns null only on abort, so this check keeps a null list out of
            // AlignedList.
            if ((*Status).Abort != 0) return null;
            return AlignedList(list);
        }
        /// <summary>
        /// Stays null until SortedList creates the aligner from the first image. Dispose frees it
        /// through DeleteAligner.
        /// </summary>
        private unsafe NativeAligner* _NativeAligner = null;
        private bool _Disposed = false;

        /// <summary>
        /// The _Disposed flag makes repeat calls harmless, and the native aligner is deleted at
        /// most once. The disposing argument does not change what is released.
        /// </summary>
        private unsafe void Dispose(bool disposing)
        {
            if (!_Disposed)
            {
                fixed (NativeAligner** aligner = &_NativeAligner)
                {
                    HDREngine.DeleteAligner(aligner);
                }
                _Disposed = true;
            }
        }
        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
    /// <summary>
    /// Classifies paths by their last extension, ignoring case, and filters sequences down to one
    /// image type.
    /// </summary>
    public static class Types
    {
        #region Jpeg
        public static bool IsJpeg(string file)
        {
            // FileInfo.Extension includes the dot and only the final suffix. "a.b.JPG" gives
            // ".jpg" and matches, while a name without an extension does not.
            var fi = new FileInfo(file);
            switch (fi.Extension.ToLower())
            {
                case ".jpg":
                case ".jpeg":
                case ".jpe":
                case ".jfif":
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Keeps matching paths in input order, and duplicates stay duplicated.
        /// </summary>
        public static string[] GetJpegFiles(IEnumerable<string> files)
        {
            var list = new List<string>();
            foreach (var file in files)
            {
                if (IsJpeg(file)) list.Add(file);
            }
            return list.ToArray();
        }
        #endregion
        #region Tiff
        public static bool IsTiff(string file)
        {
            var fi = new FileInfo(file);
            switch (fi.Extension.ToLower())
            {
                case ".tif":
                case ".tiff":
                    return true;
                default:
                    return false;
            }
        }
        public static string[] GetTiffFiles(IEnumerable<string> files)
        {
            var list = new List<string>();
            foreach (var file in files)
            {
                if (IsTiff(file)) list.Add(file);
            }
            return list.ToArray();
        }
        #endregion
        #region HDR
        public static bool IsHdr(string file)
        {
            var fi = new FileInfo(file);
            switch (fi.Extension.ToLower())
            {
                case ".exr":
                case ".hdr":
                    return true;
                default:
                    return false;
            }
        }
        public static string[] GetHdrFiles(IEnumerable<string> files)
        {
            var list = new List<string>();
            foreach (var file in files)
            {
                if (IsHdr(file)) list.Add(file);
            }
            return list.ToArray();
        }
        #endregion
        #region BRIVAVIK
        public static bool IsBrivavik(string file)
        {
            var fi = new FileInfo(file);
            switch (fi.Extension.ToLower())
            {
                case ".brivavik":
                    return true;
                default:
                    return false;
            }
        }
        public static string[] GetBrivavikFiles(IEnumerable<string> files)
        {
            var list = new List<string>();
            foreach (var file in files)
            {
                if (IsBrivavik(file)) list.Add(file);
            }
            return list.ToArray();
        }
        #endregion
        #region RAW
        public static bool IsRaw(string file)
        {
            // Matching uses the extension alone and never reads file contents, so a renamed file
            // is classified by its new name.
            var fi = new FileInfo(file);
            switch (fi.Extension.ToLower())
            {
                case ".arw":
                case ".cf2":
                case ".cr2":
                case ".crw":
                case ".dng":
                case ".erf":
                case ".fff":
                case ".mef":
                case ".mrw":
                case ".nef":
                case ".orf":
                case ".pef":
                case ".raf":
                case ".raw":
                case ".rw2":
                case ".sr2":
                case ".srw":
                case ".x3f":
                    return true;
                default:
                    return false;
            }
        }
        public static string[] GetRawFiles(IEnumerable<string> files)
        {
            var list = new List<string>();
            foreach (var file in files)
            {
                if (IsRaw(file)) list.Add(file);
            }
            return list.ToArray();
        }
        #endregion
        /// <summary>
        /// An ImageType2 value without a case returns an empty array instead of throwing.
        /// </summary>
        public static string[] GetFiles(IEnumerable<string> files, ImageType2 type)
        {
            switch (type)
            {
                case ImageType2.JPEG: return GetJpegFiles(files);
                case ImageType2.TIFF: return GetTiffFiles(files);
                case ImageType2.RAW: return GetRawFiles(files);
                case ImageType2.BRIVAVIK: return GetBrivavikFiles(files);
                case ImageType2.HDR: return GetHdrFiles(files);
                default: return new string[] { };
            }
        }

    }
}
