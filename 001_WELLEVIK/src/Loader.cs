/*
 * Runs as a child process that keeps one image in native memory and serves commands read from
 * standard input, replying on standard output with BinaryFormatter messages. Messenger reads each
 * command, dispatches it to the load, resize, rotate or copy methods, then sends the resulting
 * status and, for load, resize and rotate, the updated ImageData. Loading picks a decoder from the
 * file extension: WPF decoders for JPEG, PNG and TIFF, two parallel dcraw runs for raw files, the
 * engine's own readers for HDR and EXR, and System.Drawing as the fallback. Each path hands pixels
 * to HDREngine, which fills the shared _Image, and ImageData's size and averages are then copied
 * from it.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Media;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;

namespace WELLEVIK
{
    /// <summary>
    /// Holds the state of one loaded image between commands; its methods run on the messenger's
    /// thread, except the two raw decodes, which write shared fields and are joined before those
    /// fields are read.
    /// </summary>
    class Loader
    {
        /// <summary>
        /// Unmanaged 16-bit RGB pixels from the first and second dcraw runs, six bytes per pixel,
        /// freed once the engine has built the image from them.
        /// </summary>
        IntPtr _Buffer1;
        IntPtr _Buffer2;
        /// <summary>
        /// Frame sizes for _Buffer1 and _Buffer2, each written by the thread that filled that
        /// buffer.
        /// </summary>
        int _Width1;
        int _Height1;
        int _Width2;
        int _Height2;
        /// <summary>
        /// Taken from each LoadImage command before loading and mapped to dcraw's -o value.
        /// </summary>
        ColorSpace RAWColorSpace;
        /// <summary>
        /// Native image that HDREngine fills and changes in place; as a struct field of a movable
        /// object it is pinned with fixed around every engine call, and only for that call.
        /// </summary>
        UnsafeImage _Image = new UnsafeImage();
        /// <summary>
        /// Standard input carries serialized commands and standard output the replies; both go
        /// through the one formatter, so each message is one whole serialized object.
        /// </summary>
        Stream _Input = Console.OpenStandardInput();
        Stream _Output = Console.OpenStandardOutput();
        BinaryFormatter _Formatter = new BinaryFormatter();

        #region Constructors and properties
        /// <summary>
        /// Status starts as Successfully so that Messenger's loop and Receive run; RAWType starts
        /// as Two, which marks that no second raw image has been decoded yet.
        /// </summary>
        public Loader(string fileName)
        {
            Status = OperationStatus.Successfully;
            ImageData = new ImageData() { ImageType = ImageType.Other };
            RAWType = RAWType.Two;
            FileName = fileName;
        }
        #endregion

        #region Propeties
        public OperationStatus Status { get; private set; }
        public ImageData ImageData { get; private set; }
        public string FileName { get; private set; }
        public ImageType ImageType { get; private set; }
        public RAWType RAWType { get; private set; }
        #endregion

        #region Service methods
        /// <summary>
        /// Errors while writing are swallowed, so a reader that has gone away doesn't stop the
        /// loop; only a failed Receive ends it.
        /// </summary>
        private void Send<T>(T data)
        {
            try
            {
                _Formatter.Serialize(_Output, data);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Once Status is Fail nothing more is read. The fallback is default(T) for value types and
        /// new T() for reference types, so the caller never gets null and can read command.Command
        /// directly.
        /// </summary>
        private T Receive<T>() where T : new()
        {
            if (Status == OperationStatus.Successfully)
            {
                try
                {
                    return (T)_Formatter.Deserialize(_Input);
                }
                catch
                {
                    // A closed or broken input brings no more commands, which ends the messenger.
                    Status = OperationStatus.Fail;
                }
            }
            if (default(T) != null)
            {
                return default(T);
            }
            else
            {
                return new T();
            }
        }
        /// <summary>
        /// Returns the first frame's first color context as bytes, or null when there is no
        /// decoder, no context, or any step throws, so a missing profile never fails a load.
        /// </summary>
        public byte[] ICCProfile(BitmapDecoder bitmapDecoder)
        {
            try
            {
                if (bitmapDecoder == null || bitmapDecoder.Frames[0].ColorContexts == null || bitmapDecoder.Frames[0].ColorContexts.Count == 0)
                {
                    return null;
                }
                return Loader.ICCProfile(bitmapDecoder.Frames[0].ColorContexts[0]);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts a single ColorContext; the work itself is done by WELLEVIK.ICCProfile.ToArray.
        /// </summary>
        public static byte[] ICCProfile(ColorContext profile)
        {
            return WELLEVIK.ICCProfile.ToArray(profile);
        }
        #endregion

        #region Messenger
        /// <summary>
        /// Serves commands until Exit or until Status turns Fail. Load, resize and rotate reply
        /// with the status and then send ImageData only on success, so the reader must check the
        /// first message before expecting a second one; the copy commands reply with the status
        /// alone.
        /// </summary>
        public void Messenger()
        {
            while (Status == OperationStatus.Successfully)
            {
                try
                {
                    CommandData command = Receive<CommandData>();
                    switch (command.Command)
                    {
                        case LoaderCommand.LoadImage:
                            RAWColorSpace = command.RAWColorSpace;
                            LoadImage();
                            Send(Status);
                            if (Status == OperationStatus.Successfully)
                            {
                                Send(ImageData);
                            }
                            break;
                        case LoaderCommand.Resize:
                            Resize(command.Scale);
                            Send(Status);
                            if (Status == OperationStatus.Successfully)
                            {
                                Send(ImageData);
                            }
                            break;
                        case LoaderCommand.Rotate:
                            Rotate(command.Coordinates);
                            Send(Status);
                            if (Status == OperationStatus.Successfully)
                            {
                                Send(ImageData);
                            }
                            break;
                        case LoaderCommand.CopyImageTo:
                            CopyImageTo(command.FileName, command.SelectedImage);
                            Send(Status);
                            break;
                        case LoaderCommand.CopyImageFrom:
                            CopyImageFrom(command.FileName, command.SelectedImage);
                            Send(Status);
                            break;
                        case LoaderCommand.CopyImageToUS:
                            CopyImageToUS(command.FileName, command.SelectedImage);
                            Send(Status);
                            break;
                        case LoaderCommand.CopyImageFromUS:
                            CopyImageFromUS(command.FileName, command.SelectedImage);
                            Send(Status);
                            break;
                        case LoaderCommand.CopyImageYTo:
                            CopyImageYTo(command.FileName, command.SelectedImage);
                            Send(Status);
                            break;
                        case LoaderCommand.CopyImageYFrom:
                            CopyImageYFrom(command.FileName, command.SelectedImage);
                            Send(Status);
                            break;
                        // Nothing is freed here; the request just gets a Fail reply.
                        case LoaderCommand.FreeMemory:
                            Send(OperationStatus.Fail);
                            break;
                        // Returns without a reply, which ends the worker thread that Program
                        // watches.
                        case LoaderCommand.Exit:
                            return;
                    }
                }
                catch
                {
                    // Any exception from a handler is answered with Fail and the loop goes on,
                    // since Status is left unchanged.
                    Send(OperationStatus.Fail);
                }
            }
        }
        #endregion

        #region Load image
        /// <summary>
        /// Chooses the loader from the lower-cased extension alone, and anything unmatched,
        /// including no extension, counts as raw: "shot.CR2" gives ".cr2" and so RAW, while
        /// "shot.JPG" gives JPEG.
        /// </summary>
        private ImageType _GetImageType()
        {
            FileInfo info = new FileInfo(FileName);
            string extension = info.Extension.ToLower();
            if (extension == ".tif" || extension == ".tiff")
            {
                return ImageType.TIFF;
            }
            else if (extension == ".jpg" || extension == ".jpeg" || extension == ".jpe" || extension == ".jfif")
            {
                return ImageType.JPEG;
            }
            else if (extension == ".png")
            {
                return ImageType.PNG;
            }
            else if (extension == ".exr")
            {
                return ImageType.EXR;
            }
            else if (extension == ".hdr")
            {
                return ImageType.HDR;
            }
            return ImageType.RAW;
        }

        /// <summary>
        /// Copies the first frame's pixels into a temporary unmanaged buffer and lets the engine
        /// convert them according to the pixel format. The stride has no padding, which works
        /// because every handled format has whole bytes per pixel: a 4000 x 3000 Bgr24 frame gives
        /// a 12,000-byte stride and 36,000,000 bytes.
        /// </summary>
        private unsafe void _LoadImage(BitmapDecoder bd)
        {
            BitmapFrame frame = bd.Frames[0];
            int bytesLength = frame.PixelWidth * frame.PixelHeight * frame.Format.BitsPerPixel / 8;
            IntPtr buffer = Marshal.AllocHGlobal(bytesLength);
            try
            {
                int stride = frame.PixelWidth * frame.Format.BitsPerPixel / 8;
                // Int32Rect.Empty copies the whole frame.
                frame.CopyPixels(Int32Rect.Empty, buffer, bytesLength, stride);
                fixed (UnsafeImage* pImage = &_Image)
                {
                    if (frame.Format == PixelFormats.Bgr24)
                    {
                        HDREngine.LoaderCreateImageBgr24(buffer, frame.PixelWidth, frame.PixelHeight, pImage);
                        // The caller sets LoadImageType before this call; only TIFF is refined
                        // here, to TIFF8 for 8-bit channels and, further down, to TIFF16 for
                        // 16-bit ones.
                        if (ImageData.LoadImageType == ImageType.TIFF)
                        {
                            ImageData.LoadImageType = ImageType.TIFF8;
                        }
                    }
                    else if (frame.Format == PixelFormats.Bgr32 || frame.Format == PixelFormats.Bgra32)
                    {
                        HDREngine.LoaderCreateImageBgr32(buffer, frame.PixelWidth, frame.PixelHeight, pImage);
                        if (ImageData.LoadImageType == ImageType.TIFF)
                        {
                            ImageData.LoadImageType = ImageType.TIFF8;
                        }
                    }
                    else if (frame.Format == PixelFormats.Rgb24)
                    {
                        HDREngine.LoaderCreateImageRgb24(buffer, frame.PixelWidth, frame.PixelHeight, pImage);
                        if (ImageData.LoadImageType == ImageType.TIFF)
                        {
                            ImageData.LoadImageType = ImageType.TIFF8;
                        }
                    }
                    else if (frame.Format == PixelFormats.Rgb48)
                    {
                        HDREngine.LoaderCreateImageRgb48(buffer, frame.PixelWidth, frame.PixelHeight, pImage);
                        if (ImageData.LoadImageType == ImageType.TIFF)
                        {
                            ImageData.LoadImageType = ImageType.TIFF16;
                        }
                    }
                    else if (frame.Format == PixelFormats.Rgba64)
                    {
                        HDREngine.LoaderCreateImageRgb64(buffer, frame.PixelWidth, frame.PixelHeight, pImage);
                        if (ImageData.LoadImageType == ImageType.TIFF)
                        {
                            ImageData.LoadImageType = ImageType.TIFF16;
                        }
                    }
                    else if (frame.Format == PixelFormats.Rgb128Float || frame.Format == PixelFormats.Rgba128Float)
                    {
                        HDREngine.LoaderCreateImageRgb128(buffer, frame.PixelWidth, frame.PixelHeight, pImage);
                    }
                    else
                    {
                        // Any other format, such as Gray8, is read as another image.
                        throw new NotSupportedException();
                    }
                    // ImageType only separates float formats, reported as HDR, from integer ones,
                    // reported as TIFF whatever the file kind; LoadImageType keeps the source
                    // kind.
                    if (frame.Format == PixelFormats.Rgb128Float || frame.Format == PixelFormats.Rgba128Float)
                    {
                        ImageData.ImageType = ImageType.HDR;
                    }
                    else
                    {
                        ImageData.ImageType = ImageType.TIFF;
                    }
                    ImageData.Width = _Image.Width;
                    ImageData.Height = _Image.Height;
                    ImageData.ImagesCount = 1;
                    ImageData.Average[0] = _Image.Average1;
                    ImageData.Average[1] = 0;
                    ImageData.ColorProfile = ICCProfile(bd);
                }
                // Read after the fixed block but still inside try, so the buffer is freed even if
                // reading Exif throws.
                ImageData.Exif = new Exif(FileName);
            }
            finally
            {
                // The engine has built _Image by now, so the temporary copy of the pixels is no
                // longer needed.
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Opens the file read-only with read sharing, records the source kind and decodes without
        /// applying the embedded profile; the stream closes only after _LoadImage has copied the
        /// pixels.
        /// </summary>
        private void _LoadJPEGImage()
        {
            using (Stream stream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                ImageData.LoadImageType = ImageType.JPEG;
                BitmapDecoder bd = new JpegBitmapDecoder(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.Default);
                _LoadImage(bd);
            }
            // Collects the decoder's garbage right away instead of waiting for the next
            // collection.
            GC.Collect();
        }

        /// <summary>
        /// Same as the JPEG path, except that LoadImageType is recorded as Bitmap.
        /// </summary>
        private void _LoadPNGImage()
        {
            using (Stream stream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                ImageData.LoadImageType = ImageType.Bitmap;
                BitmapDecoder bd = new PngBitmapDecoder(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.Default);
                _LoadImage(bd);
            }
            GC.Collect();
        }

        /// <summary>
        /// Same as the JPEG path; recording TIFF lets _LoadImage narrow it to TIFF8 or TIFF16 by
        /// pixel format.
        /// </summary>
        private void _LoadTIFFImage()
        {
            using (Stream stream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                ImageData.LoadImageType = ImageType.TIFF;
                BitmapDecoder bd = new TiffBitmapDecoder(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.Default);
                _LoadImage(bd);
            }
            GC.Collect();
        }

        /// <summary>
        /// Fallback decoder through System.Drawing, used when the raw loader fails and for any
        /// exception from the other loaders. LockBits converts every source to 24-bit RGB, and the
        /// stride is passed on because those rows may carry padding.
        /// </summary>
        private unsafe void _LoadOtherImage()
        {
            ImageData.LoadImageType = ImageType.Bitmap;
            using (Bitmap image = new Bitmap(FileName))
            {
                System.Drawing.GraphicsUnit unit = GraphicsUnit.Pixel;
                BitmapData data = image.LockBits(System.Drawing.Rectangle.Round(image.GetBounds(ref unit)), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                fixed (UnsafeImage* pImage = &_Image)
                {
                    HDREngine.LoaderCreateOtherImage(data.Scan0, data.Width, image.Height, data.Stride, pImage);
                }
                // The engine has read the locked pixels by now, so the lock is released before the
                // Bitmap is disposed.
                image.UnlockBits(data);
            }
            ImageData.Width = _Image.Width;
            ImageData.Height = _Image.Height;
            ImageData.ImagesCount = 1;
            ImageData.Average[0] = _Image.Average1;
            ImageData.Average[1] = 0;
            ImageData.ImageType = ImageType.TIFF;
            // Unlike the other loaders, this also sets the Loader's own ImageType, and it reads no
            // Exif or color profile.
            ImageType = ImageType.Bitmap;
        }

        /// <summary>
        /// Builds, without starting, a dcraw process that writes a 16-bit TIFF of the file to
        /// standard output, which the TIFF decoder in _GetExposureFromRawFile then reads; dcraw.exe
        /// must sit in the program's directory.
        /// </summary>
        private Process _CreateRawProcess(string fileName, bool second)
        {
            #region Process info
            string path = Program.Path + "\\dcraw.exe";
            Process process = new Process();
            process.StartInfo.FileName = path;
            FileInfo info = new FileInfo(fileName);
            string colorSpace = String.Empty;
            // Maps the requested color space to dcraw's -o value.
            switch (RAWColorSpace)
            {
                case ColorSpace.AdobeRGB:
                    colorSpace = "2";
                    break;
                case ColorSpace.SRGB:
                    colorSpace = "1";
                    break;
                case ColorSpace.WideGamutRGB:
                    colorSpace = "4";
                    break;
            }
            // The second run differs only by "-s 1", which asks dcraw for the file's second raw
            // image.
            if (second == true)
            {
                process.StartInfo.Arguments = "-o " + colorSpace + " -W -H 2+ -g 3 12 -w -q 3 -c -T -6 -s 1 " + "\"" + fileName + "\"";
            }
            else
            {
                process.StartInfo.Arguments = "-o " + colorSpace + " -W -H 2+ -g 3 12 -w -q 3 -c -T -6 " + "\"" + fileName + "\"";
            }
            #endregion
            return process;
        }

        /// <summary>
        /// Runs dcraw and copies its decoded frame into _Buffer1 and its size fields, or, for the
        /// second run, into _Buffer2, where it also sets RAWType to One. A frame takes six bytes
        /// per pixel, three 16-bit channels, so 6000 x 4000 gives 144,000,000 bytes and a
        /// 36,000-byte stride.
        /// </summary>
        private void _GetExposureFromRawFile(bool second)
        {
            Process process = null;
            try
            {
                process = _CreateRawProcess(FileName, second);
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WorkingDirectory = Program.Path;
                process.Start();
                process.PriorityClass = ProcessPriorityClass.BelowNormal;
                // OnLoad reads the whole image before the method ends and the process is disposed.
                BitmapDecoder bd = new TiffBitmapDecoder(process.StandardOutput.BaseStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                BitmapFrame frame = bd.Frames[0];
                if (second == false)
                {
                    // Exif is read only once, by the first run.
                    ImageData.Exif = new Exif(FileName);
                }
                int bytesLength = frame.PixelWidth * frame.PixelHeight * 3 * 2;
                if (second == false)
                {
                    _Width1 = frame.PixelWidth;
                    _Height1 = frame.PixelHeight;
                    _Buffer1 = Marshal.AllocHGlobal(bytesLength);
                    frame.CopyPixels(Int32Rect.Empty, _Buffer1, bytesLength, frame.PixelWidth * 3 * 2);
                }
                else
                {
                    _Width2 = frame.PixelWidth;
                    _Height2 = frame.PixelHeight;
                    _Buffer2 = Marshal.AllocHGlobal(bytesLength);
                    frame.CopyPixels(Int32Rect.Empty, _Buffer2, bytesLength, frame.PixelWidth * 3 * 2);
                    RAWType = RAWType.One;
                }
            }
            catch (Exception)
            {
                // Only a failure of the first run fails the load; a failed second run leaves
                // RAWType as it was, so the first image is used alone.
                if (second == false)
                {
                    Status = OperationStatus.Fail;
                }
            }
            finally
            {
                if (process != null)
                {
                    process.Dispose();
                }
                GC.Collect();
            }
        }

        /// <summary>
        /// Decodes the first and second raw images at the same time on two threads and waits for
        /// both. A Fail status from the first run tells LoadImage to fall back to System.Drawing;
        /// otherwise the engine builds one image from _Buffer1 alone, or from both buffers when the
        /// second run reached its end and set RAWType to One.
        /// </summary>
        private unsafe void _LoadRAWImage()
        {
            try
            {
                // A runtime without the WPF decoders can't even compile _GetExposureFromRawFile, so
                // its own catch never runs: the first image then fails here, and the file is read as
                // another image.
                Thread thread1 = new Thread(() =>
                {
                    try { _GetExposureFromRawFile(false); }
                    catch { Status = OperationStatus.Fail; }
                });
                Thread thread2 = new Thread(() =>
                {
                    try { _GetExposureFromRawFile(true); }
                    catch { }
                });
                thread1.SetApartmentState(ApartmentState.STA);
                thread2.SetApartmentState(ApartmentState.STA);
                thread1.Start();
                thread2.Start();
                // Both joins come before the buffers, sizes, Status and RAWType that the threads
                // wrote are read.
                thread1.Join();
                thread2.Join();
                if (Status == OperationStatus.Fail)
                {
                    Marshal.FreeHGlobal(_Buffer1);
                    Marshal.FreeHGlobal(_Buffer2);
                    return;
                }
                // Two means the second decode didn't finish, so only the first buffer is used and
                // RAWType becomes Zero.
                if (RAWType == RAWType.Two)
                {
                    RAWType = RAWType.Zero;
                    fixed (UnsafeImage* pImage = &_Image)
                    {
                        HDREngine.LoaderCreateImage16(_Buffer1.ToPointer(), _Width1, _Height1, null, 0, 0, pImage);
                    }
                    Marshal.FreeHGlobal(_Buffer1);
                }
                else
                {
                    fixed (UnsafeImage* pImage = &_Image)
                    {
                        HDREngine.LoaderCreateImage16(_Buffer1.ToPointer(), _Width1, _Height1, _Buffer2.ToPointer(), _Width2, _Height2, pImage);
                    }
                    Marshal.FreeHGlobal(_Buffer1);
                    Marshal.FreeHGlobal(_Buffer2);
                }
                ImageData.ImageType = ImageType.RAW;
                ImageData.Width = _Image.Width;
                ImageData.Height = _Image.Height;
                // With both runs done RAWType is One, so two images are reported and Average[1]
                // comes from the second one.
                ImageData.ImagesCount = RAWType == RAWType.One ? 2 : 1;
                ImageData.Average[0] = _Image.Average1;
                ImageData.Average[1] = _Image.Average2;
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Reads an .hdr or .exr file through the engine, chosen by the Loader's ImageType that
        /// LoadImage has just set, and builds a float image from the returned data with one image
        /// and no second average.
        /// </summary>
        private unsafe void _LoadHDRImage()
        {
            IntPtr exposureDataFirst;
            if (ImageType == ImageType.HDR)
            {
                exposureDataFirst = HDREngine.GetExposureFromHdrFile(FileName, 1);
            }
            else
            {
                exposureDataFirst = HDREngine.GetExposureFromExrFile(FileName, 1);
            }
            fixed (UnsafeImage* pImage = &_Image)
            {
                HDREngine.LoaderCreateImage32(exposureDataFirst, pImage);
            }
            ImageData.ImageType = ImageType.HDR;
            ImageData.Width = _Image.Width;
            ImageData.Height = _Image.Height;
            ImageData.ImagesCount = 1;
            ImageData.Average[0] = _Image.Average1;
            ImageData.Average[1] = 0;
        }

        /// <summary>
        /// Sets ImageType from the extension and runs the matching loader. Any exception from those
        /// loaders lands in the catch, and the file is then read through System.Drawing instead,
        /// whose own exceptions reach Messenger as a Fail reply.
        /// </summary>
        public void LoadImage()
        {
            ImageType = _GetImageType();
            try
            {
                switch (ImageType)
                {
                    case ImageType.JPEG:
                        _LoadJPEGImage();
                        break;
                    case ImageType.PNG:
                        _LoadPNGImage();
                        break;
                    case ImageType.TIFF:
                        _LoadTIFFImage();
                        break;
                    case ImageType.RAW:
                        _LoadRAWImage();
                        if (Status == OperationStatus.Fail)
                        {
                            // The raw loader reports failure through Status instead of throwing;
                            // Status is reset first because a Fail left in place would end
                            // Messenger's loop after this reply.
                            Status = OperationStatus.Successfully;
                            _LoadOtherImage();
                        }
                        break;
                    case ImageType.EXR:
                        _LoadHDRImage();
                        break;
                    case ImageType.HDR:
                        _LoadHDRImage();
                        break;
                }
            }
            catch
            {
                _LoadOtherImage();
            }
        }

        /// <summary>
        /// The engine resizes _Image in place by the given scale, and the new size is copied into
        /// ImageData, which Messenger then sends.
        /// </summary>
        public unsafe void Resize(int scale)
        {
            fixed (UnsafeImage* pImage = &_Image)
            {
                HDREngine.LoaderResizeImage(pImage, scale);
            }
            ImageData.Width = _Image.Width;
            ImageData.Height = _Image.Height;
        }

        public unsafe void Rotate(Coordinates coordinates)
        {
            // coordinates is a by-value local, so its address can be taken without pinning, and it
            // stays valid for the call.
            Coordinates* pCoordinates = &coordinates;
            fixed (UnsafeImage* pImage = &_Image)
            {
                HDREngine.LoaderRotateImage(pImage, pCoordinates);
            }
            ImageData.Width = _Image.Width;
            ImageData.Height = _Image.Height;
        }

        /// <summary>
        /// Each copy method hands the pinned image, the selected image as an int and a file name to
        /// the matching engine call; none of them changes Status, so only an exception turns the
        /// reply into Fail.
        /// </summary>
        public unsafe void CopyImageTo(string fileName, SelectedImage selectedImage)
        {
            fixed (UnsafeImage* pImage = &_Image)
            {
                HDREngine.LoaderCopyImage(pImage, (int)selectedImage, fileName);
            }
        }

        public unsafe void CopyImageFrom(string fileName, SelectedImage selectedImage)
        {
            fixed (UnsafeImage* pImage = &_Image)
            {
                HDREngine.LoaderCopyImageFrom(pImage, (int)selectedImage, fileName);
            }
        }

        public unsafe void CopyImageToUS(string fileName, SelectedImage selectedImage)
        {
            fixed (UnsafeImage* pImage = &_Image)
            {
                HDREngine.LoaderCopyImageUS(pImage, (int)selectedImage, fileName);
            }
        }

        public unsafe void CopyImageFromUS(string fileName, SelectedImage selectedImage)
        {
            fixed (UnsafeImage* pImage = &_Image)
            {
                HDREngine.LoaderCopyImageFromUS(pImage, (int)selectedImage, fileName);
            }
        }

        public unsafe void CopyImageYTo(string fileName, SelectedImage selectedImage)
        {
            fixed (UnsafeImage* pImage = &_Image)
            {
                HDREngine.LoaderCopyImageY(pImage, (int)selectedImage, fileName);
            }
        }

        public unsafe void CopyImageYFrom(string fileName, SelectedImage selectedImage)
        {
            fixed (UnsafeImage* pImage = &_Image)
            {
                HDREngine.LoaderCopyImageYFrom(pImage, (int)selectedImage, fileName);
            }
        }

        #endregion
    }
}
