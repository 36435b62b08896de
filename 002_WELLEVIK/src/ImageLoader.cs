/*
 * Loads a list of image files into GDI+ bitmaps one at a time, and decodes a set number of
 * upcoming files on background threads so the next bitmap is often ready when asked for. Raw
 * camera files are run through an external converter whose standard output is read as a bitmap,
 * and other formats are decoded directly. Callers own each bitmap they are given and hand it back
 * through Dispose(Bitmap) or Replace. Both mark slots whose memory a later decode may reclaim when
 * it runs out of memory. Static helpers sort files by average brightness and convert raw files
 * into TIFF copies in an app-data folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace WELLEVIK
{
    public class ImageLoader : IEnumerable, IDisposable
    {
        /// <summary>
        /// One slot per input file. ConvertRaw may rewrite Name to a TIFF copy, Bitmap holds a
        /// finished decode until ReadBitmap takes it, Thread is the look-ahead decode, and
        /// Disposing marks a bitmap that OdczytObrazu may free when memory runs out.
        /// </summary>
        public class Image
        {
            public string Name;
            public Bitmap Bitmap;
            public Thread Thread;
            public bool Disposing;

            public Image(string name)
            {
                Name = name;
            }
        }

        /// <summary>
        /// MoveNext only compares its own position with Count, while Current pulls the next bitmap
        /// from ReadBitmap, so each read of Current advances the loader itself.
        /// </summary>
        public class Enumerator : IEnumerator
        {
            public ImageLoader _ImageLoader;
            int position = -1;

            public Enumerator(ImageLoader loader)
            {
                _ImageLoader = loader;
            }

            public bool MoveNext()
            {
                position++;
                return (position < _ImageLoader.Count);
            }

            public void Reset()
            {
                position = -1;
            }

            public object Current
            {
                get
                {
                    try
                    {
                        return _ImageLoader.ReadBitmap();
                    }
                    catch (IndexOutOfRangeException)
                    {
                        throw new InvalidOperationException();
                    }
                }
            }
        }

        /// <summary>
        /// Index in _Images of the next slot that ReadBitmap hands out.
        /// </summary>
        int _Position;
        /// <summary>
        /// Size of the look-ahead window: how many slots, counting from _Position, ReadBitmap keeps
        /// decoding or decoded.
        /// </summary>
        int _Threads;
        /// <summary>
        /// Filled in the constructor by the native engine with a pointer to its shared status
        /// block.
        /// </summary>
        unsafe StatusOperation* Status;
        List<Image> _Images = new List<Image>();
        /// <summary>
        /// Guards only the creation of converter processes in OdczytRaw.
        /// </summary>
        object _Object = new object();
        /// <summary>
        /// One-shot flag: the first ReadBitmap call reads the colour profile of the first slot into
        /// ColorProfile and then clears it.
        /// </summary>
        public bool ReadProfile;
        public System.Windows.Media.ColorContext ColorProfile;


        public ImageLoader(IEnumerable<string> files, int threads)
            : this(files, threads, false)
        {
        }

        /// <summary>
        /// Creates one slot per file in enumeration order; nothing is decoded until the first
        /// ReadBitmap call.
        /// </summary>
        public unsafe ImageLoader(IEnumerable<string> files, int threads, bool readProfile)
        {
            ReadProfile = readProfile;

            foreach (string file in files)
            {
                _Images.Add(new Image(file));
            }

            _Threads = threads;
            _Position = 0;

            // fixed pins the Status field so the engine can write its status pointer straight into
            // it.
            fixed (StatusOperation** ppStatus = &this.Status)
            {
                HDREngine.GetStatusPointer(ppStatus);
            }
        }

        /// <summary>
        /// Folder for the TIFF copies written by ConvertRaw; both ConvertRaw and DeleteDirectory
        /// remove it along with everything in it.
        /// </summary>
        static string _Path = Program.AppDataPath + @"\raws";

        public static void DeleteDirectory()
        {
            if (System.IO.Directory.Exists(_Path))
            {
                System.IO.Directory.Delete(_Path, true);
            }
        }

        public bool ExistRaw
        {
            get
            {
                foreach (Image image in _Images)
                {
                    if (IsRaw(image.Name))
                        return true;
                }
                return false;
            }
        }

        public int RawCount
        {
            get
            {
                int count = 0;
                foreach (Image image in _Images)
                {
                    if (IsRaw(image.Name))
                        count++;
                }
                return count;
            }
        }

        public int Count
        {
            get
            {
                return _Images.Count;
            }
        }

        /// <summary>
        /// Decodes every raw file through a second loader, raises saturation in place, and saves
        /// the result as a TIFF in _Path. It then points the slot's Name at that TIFF, so later
        /// reads from this loader decode the copy instead of running the converter again. Returns
        /// the TIFF paths in source order; a file that fails to decode is left out, keeps its raw
        /// name and doesn't advance progress.
        /// </summary>
        public unsafe List<string> ConvertRaw(IProgress progress)
        {
            List<Image> srcImages = new List<Image>();
            List<string> srcFiles = new List<string>();

            foreach (Image image in _Images)
            {
                if (IsRaw(image.Name))
                {
                    srcImages.Add(image);
                    srcFiles.Add(image.Name);
                }
            }

            // Clears conversions left by any earlier run before new ones are written.
            if (System.IO.Directory.Exists(_Path))
                System.IO.Directory.Delete(_Path, true);
            System.IO.Directory.CreateDirectory(_Path);

            List<string> outFiles = new List<string>();

            // The inner loader sees only the raw files, in the same order as srcImages, so its
            // i-th ReadBitmap belongs to srcImages[i].
            using (ImageLoader loader = new ImageLoader(srcFiles, _Threads, false))
            {

                for (int i = 0; i < srcImages.Count; i++)
                {
                    Bitmap bitmap = loader.ReadBitmap();
                    if (bitmap != null)
                    {
                        System.Drawing.GraphicsUnit unit = GraphicsUnit.Pixel;
                        // Locking as 24bpp gives the engine 3 bytes per pixel whatever format the
                        // decoder produced; ReadWrite converts the pixels in and back out.
                        BitmapData data = bitmap.LockBits(Rectangle.Round(bitmap.GetBounds(ref unit)), ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

                        // The engine edits the locked pixels in place and splits the work over all
                        // processors.
                        HDREngine.IncreaseSaturation((byte *)data.Scan0.ToPointer(), data.Width, bitmap.Height, data.Stride, System.Environment.ProcessorCount);

                        bitmap.UnlockBits(data);

                        System.IO.FileInfo fi = new FileInfo(srcImages[i].Name);
                        // Keeps the base name and swaps the extension: a source "C:\in\IMG_1.CR2"
                        // becomes _Path + "\IMG_1.tif".
                        string fileTemp = _Path + "\\" + fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length) + ".tif";

                        bitmap.Save(fileTemp, ImageFormat.Tiff);

                        srcImages[i].Name = fileTemp;
                        outFiles.Add(fileTemp);

                        // ReadBitmap already removed this bitmap from the inner loader's slots, so
                        // this disposes it at once.
                        loader.Dispose(bitmap);
                        progress.Increase();
                    }
                }

                return outFiles;
            }
        }

        /// <summary>
        /// Writes a 16-bit-per-channel uncompressed TIFF through WPF: it locks the pixels as 48bpp,
        /// wraps them as an Rgb48 source at 96 dpi, and releases the lock only after the encoder
        /// has written the file.
        /// </summary>
        void SaveTiff16(Bitmap bitmap, string file)
        {
            System.Drawing.GraphicsUnit unit = GraphicsUnit.Pixel;
            BitmapData data = bitmap.LockBits(Rectangle.Round(bitmap.GetBounds(ref unit)), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format48bppRgb);

            TiffBitmapEncoder encoder = new TiffBitmapEncoder();
            encoder.Compression = TiffCompressOption.None;

            BitmapSource source = BitmapSource.Create(data.Width, data.Height, 96, 96,
                System.Windows.Media.PixelFormats.Rgb48, null, data.Scan0, data.Stride * data.Height, data.Stride);

            BitmapFrame frame = BitmapFrame.Create(source, null, null, null);
            encoder.Frames.Add(frame);

            using (Stream stream = File.Open(file, FileMode.Create, FileAccess.Write))
            {
                encoder.Save(stream);
            }

            bitmap.UnlockBits(data);
        }

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            return new Enumerator(this);
        }

        #endregion

        /// <summary>
        /// Picks a WPF decoder by extension; jpg, jpeg, tif, tiff and png are covered, and any
        /// other extension leaves the decoder null.
        /// </summary>
        private void GetProfile(string name)
        {
            BitmapDecoder decoder = null;

            FileInfo fi = new FileInfo(name);
            string extension = fi.Extension.ToLower();

            try
            {
                switch (extension)
                {
                    case ".jpg":
                    case ".jpeg":
                        decoder = new JpegBitmapDecoder(new Uri(name), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                        break;
                    case ".tif":
                    case ".tiff":
                        decoder = new TiffBitmapDecoder(new Uri(name), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                        break;
                    case ".png":
                        decoder = new PngBitmapDecoder(new Uri(name), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                        break;
                }

                // Only the first colour context of the first frame is used; no embedded profile or
                // no decoder gives null.
                if (decoder != null && decoder.Frames[0].ColorContexts != null)
                    ColorProfile = decoder.Frames[0].ColorContexts[0];
                else
                    ColorProfile = null;
            }
            catch
            {
                // Any failure to open or decode the file also yields a null profile instead of an
                // exception.
                ColorProfile = null;
            }
        }

        /// <summary>
        /// Starts decode threads for the window of _Threads slots from _Position on, then waits for
        /// the current slot and hands its bitmap to the caller. The result is null when the decode
        /// failed.
        /// </summary>
        public Bitmap ReadBitmap()
        {
            // After a full pass the order is reversed and reading starts again: with A, B, C
            // already read, the next pass returns C, B, A.
            if (_Position == Count)
            {
                List<Image> temp = new List<Image>(Count);
                for (int i = 0; i < Count; i++)
                {
                    temp.Add(_Images[Count - i - 1]);
                }
                _Images = temp;
                _Position = 0;
            }

            int iRunning;
            int j;
            // Example with _Threads = 2 and three slots: the first call starts slots 0 and 1 and
            // returns 0; the next call finds slot 1 under way, starts slot 2 and returns 1.
            for (j = _Position, iRunning = 0; (j < Count) && (iRunning < _Threads); j++)
            {
                ThreadStart runWorker = null;
                {
                    Image img = _Images[j];
                    lock (img)
                    {
                        // Only a slot with no thread and no bitmap gets a new decode thread; a
                        // slot that already holds a bitmap is left alone.
                        if (img.Thread == null)
                        {
                            if (img.Bitmap == null)
                            {
                                if (runWorker == null)
                                {
                                    runWorker = (() =>
                                    {
                                        img.Bitmap = OdczytObrazu(img.Name);
                                    });
                                }
                                img.Thread = new Thread(runWorker);
                                img.Thread.Start();
                            }
                        }
                        else if (!img.Thread.IsAlive)
                        {
                            // A finished thread is dropped, and its bitmap stays in the slot.
                            img.Thread = null;
                        }
                        // Every slot in the window counts, whether started now, still running or
                        // already done, so at most _Threads slots are covered.
                        iRunning++;

                        // j == 0 is the first slot of the current order; the flag is cleared, so
                        // the profile is read only once.
                        if (ReadProfile && j == 0)
                        {
                            GetProfile(img.Name);
                            ReadProfile = false;
                        }
                    }
                }
            }

            // Joins the slot's thread if one is still set, so the returned bitmap is complete.
            Image result = _Images[_Position++];
            if (result.Thread != null)
            {
                result.Thread.Join();
                result.Thread = null;
            }
            // Clearing the slot hands ownership to the caller; the loader no longer disposes this
            // bitmap itself.
            result.Disposing = false;
            Bitmap resultBitmap = result.Bitmap;
            result.Bitmap = null;

            return resultBitmap;
        }

        /// <summary>
        /// Builds, but does not start, a converter process for one file; the executable is expected
        /// in the program folder.
        /// </summary>
        private Process CreateRawProcess(string parameter)
        {
            string filePath = Program.Path + "\\dcraw.exe";
            Process process = new Process();

            process.StartInfo.FileName = filePath;

            if (_Images.Count == 1)
                process.StartInfo.Arguments = "-W -H 2+ -g 3 12 -w -q 3 -c -T -n 50 \"" + parameter + "\"";
            else
                process.StartInfo.Arguments = "-W -H 2+ -g 3 12 -w -q 3 -c -T -n 50 \"" + parameter + "\"";

            return process;
        }

        /// <summary>
        /// Makes up to three attempts to run the converter and build a bitmap from its standard
        /// output. Any exception counts as a failed attempt, and null is returned after the third.
        /// </summary>
        private Bitmap OdczytRaw(string file)
        {
            for (int i = 0; i < 3; i++)
            {
                Bitmap bitmap = null;
                Process process = null;

                try
                {
                    lock (_Object)
                    {
                        process = CreateRawProcess(file);
                    }
                    // Standard output is redirected because the image is read from it; there is no
                    // shell and no console window.
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.WorkingDirectory = Program.Path;
                    process.Start();

                    bitmap = new Bitmap(process.StandardOutput.BaseStream);

                    if (bitmap != null)
                    {
                        return bitmap;
                    }
                }
                catch
                {
                }
                finally
                {
                    // The process object is disposed after every attempt, whether or not a bitmap
                    // was returned.
                    if (process != null)
                        process.Dispose();
                }
            }
            return null;
        }

        /// <summary>
        /// Anything not on the list counts as raw, checked case-insensitively: "a.CR2" and a name
        /// with no extension are raw, while "a.JPG" is not.
        /// </summary>
        public static bool IsRaw(string srcName)
        {
            FileInfo fi = new FileInfo(srcName);
            string srcNameExtension = fi.Extension.ToLower();
            if (srcNameExtension != ".bmp" &&
                srcNameExtension != ".gif" &&
                srcNameExtension != ".jpg" &&
                srcNameExtension != ".jpeg" &&
                srcNameExtension != ".jpe" &&
                srcNameExtension != ".jfif" &&
                srcNameExtension != ".png" &&
                srcNameExtension != ".tif" &&
                srcNameExtension != ".tiff" &&
                srcNameExtension != ".tga")
                return true;
            else
                return false;
        }

        /// <summary>
        /// Runs on a look-ahead thread. Makes up to three attempts, and only OutOfMemoryException
        /// leads to another try; the result is null if all three run out of memory.
        /// </summary>
        private Bitmap OdczytObrazu(string srcName)
        {
            Bitmap bitmap = null;

            FileInfo fi = new FileInfo(srcName);
            string srcNameExtension = fi.Extension.ToLower();

            for (int i = 0; i < 3; i++)
            {
                try
                {
                    if (IsRaw(srcName))
                    {
                        bitmap = OdczytRaw(srcName);
                    }


                    else
                    {
                        bitmap = new Bitmap(srcName);
                    }
                }
                catch (OutOfMemoryException)
                {
                    // Frees the first bitmap a caller has released through Dispose(Bitmap) or
                    // Replace, to make room before the next attempt.
                    foreach (Image image in _Images)
                    {
                        lock (image)
                        {
                            if (image.Disposing)
                            {
                                image.Bitmap.Dispose();
                                image.Bitmap = null;
                                image.Disposing = false;
                                break;
                            }
                        }
                    }

                    // Waits a second before retrying; on the third failure it also forces a full
                    // collection before the loop ends.
                    System.Threading.Thread.Sleep(1000);
                    if (i == 2)
                        System.GC.Collect(2);
                    continue;
                }
                break;
            }
            return bitmap;
        }

        /// <summary>
        /// Puts newBitmap into the slot that held oldBitmap, marks it as reclaimable, and disposes
        /// oldBitmap whether or not a slot matched.
        /// </summary>
        public void Replace(Bitmap oldBitmap, Bitmap newBitmap)
        {
            foreach (Image image in _Images)
            {
                lock (image)
                {
                    if (image.Bitmap == oldBitmap)
                    {
                        image.Disposing = true;
                        image.Bitmap = newBitmap;
                        break;
                    }
                }
            }
            oldBitmap.Dispose();
        }

        /// <summary>
        /// A bitmap still held by a slot is only marked, so OdczytObrazu can free it under memory
        /// pressure or Dispose() at the end; any other bitmap is disposed at once.
        /// </summary>
        public void Dispose(Bitmap bitmap)
        {
            bool retvalThread = false;

            foreach (Image image in _Images)
            {
                lock (image)
                {
                    if (image.Bitmap == bitmap)
                    {
                        retvalThread = true;
                        image.Disposing = true;
                        break;
                    }
                }
            }
            if (!retvalThread)
                bitmap.Dispose();
        }

        /// <summary>
        /// Measures each file's average brightness through the native engine and returns the paths
        /// from brightest to darkest, or null if the engine's abort flag is set.
        /// </summary>
        public static unsafe List<string> Sort(List<string> files, IProgress progress)
        {
            List<string> result = new List<string>();

            StatusOperation* pStatus;
            HDREngine.GetStatusPointer(&pStatus);

            List<KeyValuePair<float, string>> values = new List<KeyValuePair<float, string>>();

            using (ImageLoader loader = new ImageLoader(files, 2, false))
            {
                NativeAligner* ipTemp = null;
                for (int i = 0; i < loader.Count; i++)
                {
                    Bitmap temp = loader.ReadBitmap();
                    // A file that can't be decoded keeps its place, at the dark end, for its own
                    // load to report.
                    if (temp == null)
                    {
                        values.Add(new KeyValuePair<float, string>(0, files[i]));
                        progress.Increase();
                        continue;
                    }
                    // The aligner is created once, sized from the first image that decodes.
                    if(ipTemp == null)
                        HDREngine.CreateAligner(&ipTemp, temp.Width, temp.Height, System.Environment.ProcessorCount);

                    System.Drawing.GraphicsUnit unit = GraphicsUnit.Pixel;
                    BitmapData data = temp.LockBits(Rectangle.Round(temp.GetBounds(ref unit)), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

                    float average;
                    HDREngine.Average(&ipTemp, (byte *)data.Scan0.ToPointer(), data.Stride, &average);

                    temp.UnlockBits(data);

                    values.Add(new KeyValuePair<float, string>(average, files[i]));
                    loader.Dispose(temp);

                    // The abort flag is checked after each image; the aligner is freed before
                    // returning null.
                    if (pStatus->Abort != 0)
                    {
                        HDREngine.DeleteAligner(&ipTemp);
                        return null;
                    }

                    progress.Increase();
                }

                // Negating the comparison sorts in descending order: averages 40, 120, 80 give the
                // files in order 120, 80, 40. List.Sort is not stable, so files with equal
                // averages may swap.
                values.Sort((KeyValuePair<float, string> v1, KeyValuePair<float, string> v2) =>
                {
                    return -v1.Key.CompareTo(v2.Key);
                });
                foreach (KeyValuePair<float, string> pair in values)
                {
                    result.Add(pair.Value);
                }

                // The aligner is still null when no file decoded.
                if (ipTemp != null)
                    HDREngine.DeleteAligner(&ipTemp);
                return result;
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        bool _Disposed = false;
        /// <summary>
        /// The _Disposed flag makes repeat calls do nothing; slot bitmaps are disposed only on the
        /// disposing path.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_Disposed)
            {
                if (disposing)
                {
                    foreach (Image image in _Images)
                    {
                        // A look-ahead decode still running sets its bitmap when it ends.
                        if (image.Thread != null)
                            image.Thread.Join();
                        if (image.Bitmap != null)
                            image.Bitmap.Dispose();
                    }
                }

                _Disposed = true;
            }
        }

        #endregion
    }
}
