using System;
using System.Windows.Media;
using System.IO;
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Zip;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
#if !DEBUG
using System.Reflection;
#endif

namespace WELLEVIK
{
    public unsafe partial class HDRManager : IDisposable
    {
        private const int AbortNone = 0;
        private const int AbortLoaderError = 3;
        private const int AbortSizeError = 4;
        private const int AbortBreak = 5;

        private static float[] _Table = new float[360];
        private MapBuffer _Buffer;
        private Guid _MapFileName = Guid.NewGuid();

        protected unsafe StructHDR* _StructHDR = null;
        private bool _ExifOrientation = true;
        public ImageType ImageType;
        public ImageType LoadImageType;
        public byte[] ColorProfile;
        public Exif Exif;
        public BitmapMetadata Metadata;
        protected List<string> _Files;

        internal unsafe BufferHDR* ThumbnailBuffer = null;
        private unsafe BufferHDR* _BufferHDR = null;
        private Size _Size = new Size(-1, -1);
        private Point _Position = new Point(-1, -1);
        protected int _Resize = 1;
        private bool _Alignment;
        private bool _Deghosting;
        private bool _Panorama;
        private ColorSpace RAWColorSpace;

        protected unsafe StatusOperation* Status;

        private bool _sRGB;

        public byte[] DParameters;

        private float _Scale;
        private int Left, Right, Top, Bottom;

        private bool _Disposed;

        public Bitmap ThumbnailBitmap { get; private set; }

        public int Version { get { return Status->Version; } }

        public Size Size
        {
            get
            {
                if (_StructHDR != null)
                    return new Size((*_StructHDR).Width, (*_StructHDR).Height);
                else
                    return new Size();
            }
        }

        protected bool _UseProfile;

        public HDRManager(IEnumerable<string> files, int resize, bool alignment, bool deghosting, bool panorama, ColorSpace rawColorSpace)
        {
            _Resize = resize;
            _Alignment = alignment;
            _Deghosting = deghosting;
            _Panorama = panorama;
            RAWColorSpace = rawColorSpace;

            fixed (StatusOperation** status = &Status)
                HDREngine.GetStatusPointer(status);

            _Files = new List<string>(files);
            if (_Files.Count == 1 && new FileInfo(_Files[0]).Extension.ToLower() == ".brivavik")
                ImageType = LoadImageType = ImageType.HDR;
        }

        public unsafe ColorRGB GetWhiteColor(int x, int y)
        {
            float r, g, b;

            fixed (BufferHDR** bufferHDR = &_BufferHDR)
                HDREngine.GetWhiteColor(bufferHDR, x, y, &r, &g, &b);

            return new ColorRGB(r, g, b);
        }

        public unsafe ColorRGB GetColor(int x, int y)
        {
            float r, g, b;

            fixed (BufferHDR** bufferHDR = &_BufferHDR)
                HDREngine.GetColor(bufferHDR, x, y,
                    Parameters.Current.WhiteBalanceR, Parameters.Current.WhiteBalanceG, Parameters.Current.WhiteBalanceB,
                    Parameters.Current.LightsWhiteBalanceR, Parameters.Current.LightsWhiteBalanceG, Parameters.Current.LightsWhiteBalanceB,
                    Parameters.Current.ColorHue, Parameters.Current.ColorLightsHue,
                    &r, &g, &b);

            return new ColorRGB(r, g, b);
        }

        private unsafe void UpdateBuffer(Size size)
        {
            if (_Size == size)
                return;

            _Size = size;

            fixed (BufferHDR** bufferHDR = &_BufferHDR)
            {
                HDREngine.DeleteBufferHDR(bufferHDR);
                HDREngine.NewBufferHDR(bufferHDR, size.Width, size.Height);
            }
        }

        public unsafe void Update(Bitmap bitmap, Point position, Size size, float scale, ref int rpx, ref int rpy, ref int rsx, ref int rsy)
        {
            bool recalc = true;
            bool rescale = _Scale != scale;

            if (_Size == size && _Position == position && _Scale == scale)
            {
                recalc = false;
                rescale = false;
            }

            int px, py, sx, sy;

            _Position = position;
            _Scale = scale;

            UpdateBuffer(size);

            fixed (StructHDR** structHDR = &_StructHDR)
            fixed (BufferHDR** bufferHDR = &_BufferHDR)
            fixed (float* brightnessTable = Parameters.SBrightnessTable)
            fixed (float* microdetailsTable = Parameters.SMicrodetailsTable)
            fixed (float* saturationTable = Parameters.SSaturationTable)
            fixed (float* hueTable = Parameters.SHueTable)
            fixed (float* lightsBrightnessTable = Parameters.SLightsBrightnessTable)
            fixed (float* lightsMicrodetailsTable = Parameters.SLightsMicrodetailsTable)
            fixed (float* lightsSaturationTable = Parameters.SLightsSaturationTable)
            fixed (float* lightsHueTable = Parameters.SLightsHueTable)
            {
                HDREngine.UpdatePosition(structHDR, position.X, position.Y, size.Width, size.Height, scale,
                    bufferHDR, &px, &py, &sx, &sy, recalc, rescale, Environment.ProcessorCount);

                ImageParameters imageParameters = Parameters.Current.ImageParameters;

                imageParameters.BrightnessTable = brightnessTable;
                imageParameters.MicrodetailsTable = microdetailsTable;
                imageParameters.SaturationTable = saturationTable;
                imageParameters.HueTable = hueTable;
                imageParameters.LightsBrightnessTable = lightsBrightnessTable;
                imageParameters.LightsMicrodetailsTable = lightsMicrodetailsTable;
                imageParameters.LightsSaturationTable = lightsSaturationTable;
                imageParameters.LightsHueTable = lightsHueTable;

                HDREngine.UpdateParameters(bufferHDR, imageParameters, Environment.ProcessorCount);

                GraphicsUnit unit = GraphicsUnit.Pixel;
                var bitmapData = bitmap.LockBits(Rectangle.Round(bitmap.GetBounds(ref unit)),
                    ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                HDREngine.UpdateBitmap(bufferHDR, (byte*)bitmapData.Scan0.ToPointer(), bitmapData.Stride, Environment.ProcessorCount);
                bitmap.UnlockBits(bitmapData);
            }

            UpdateThumnail();

            rpx = px;
            rpy = py;
            rsx = sx;
            rsy = sy;
        }

        public unsafe void UpdateThumnail()
        {
            fixed (BufferHDR** thumbnailBuffer = &ThumbnailBuffer)
            fixed (float* brightnessTable = Parameters.SBrightnessTable)
            fixed (float* microdetailsTable = Parameters.SMicrodetailsTable)
            fixed (float* saturationTable = Parameters.SSaturationTable)
            fixed (float* hueTable = Parameters.SHueTable)
            fixed (float* lightsBrightnessTable = Parameters.SLightsBrightnessTable)
            fixed (float* lightsMicrodetailsTable = Parameters.SLightsMicrodetailsTable)
            fixed (float* lightsSaturationTable = Parameters.SLightsSaturationTable)
            fixed (float* lightsHueTable = Parameters.SLightsHueTable)
            {
                ImageParameters imageParameters = Parameters.Current.ImageParameters;

                imageParameters.BrightnessTable = brightnessTable;
                imageParameters.MicrodetailsTable = microdetailsTable;
                imageParameters.SaturationTable = saturationTable;
                imageParameters.HueTable = hueTable;
                imageParameters.LightsBrightnessTable = lightsBrightnessTable;
                imageParameters.LightsMicrodetailsTable = lightsMicrodetailsTable;
                imageParameters.LightsSaturationTable = lightsSaturationTable;
                imageParameters.LightsHueTable = lightsHueTable;

                HDREngine.UpdateParameters(thumbnailBuffer, imageParameters, Environment.ProcessorCount);

                GraphicsUnit unit = GraphicsUnit.Pixel;
                var bitmapData = ThumbnailBitmap.LockBits(Rectangle.Round(ThumbnailBitmap.GetBounds(ref unit)),
                    ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                HDREngine.UpdateBitmap(thumbnailBuffer, (byte*)bitmapData.Scan0.ToPointer(), bitmapData.Stride, Environment.ProcessorCount);
                ThumbnailBitmap.UnlockBits(bitmapData);
            }
        }

        public unsafe Bitmap GetPresetBitmap(Parameters parameters)
        {
            Bitmap bitmap = new Bitmap(ThumbnailBitmap.Width, ThumbnailBitmap.Height);

            float[] brightnessTable = new float[360];
            float[] lightsBrightnessTable = new float[360];
            float[] microdetailsTable = new float[360];
            float[] lightsMicrodetailsTable = new float[360];
            float[] saturationTable = new float[360];
            float[] lightsSaturationTable = new float[360];
            float[] hueTable = new float[360];
            float[] lightsHueTable = new float[360];

            ResamplingService.Resample(parameters.BrightnessPoints, brightnessTable);
            ResamplingService.Resample(parameters.LightsBrightnessPoints, lightsBrightnessTable);
            ResamplingService.Resample(parameters.MicrodetailsPoints, microdetailsTable);
            ResamplingService.Resample(parameters.LightsMicrodetailsPoints, lightsMicrodetailsTable);
            ResamplingService.Resample(parameters.SaturationPoints, saturationTable);
            ResamplingService.Resample(parameters.LightsSaturationPoints, lightsSaturationTable);
            ResamplingService.Resample(parameters.HuePoints, hueTable);
            ResamplingService.Resample(parameters.LightsHuePoints, lightsHueTable);

            fixed (BufferHDR** bufferHDR = &ThumbnailBuffer)
            fixed (float* table1 = brightnessTable, table2 = microdetailsTable, table3 = saturationTable, table4 = hueTable,
                table5 = lightsBrightnessTable, table6 = lightsMicrodetailsTable, table7 = lightsSaturationTable, table8 = lightsHueTable)
            {
                ImageParameters imageParameters = parameters.ImageParameters;

                imageParameters.BrightnessTable = table1;
                imageParameters.MicrodetailsTable = table2;
                imageParameters.SaturationTable = table3;
                imageParameters.HueTable = table4;
                imageParameters.LightsBrightnessTable = table5;
                imageParameters.LightsMicrodetailsTable = table6;
                imageParameters.LightsSaturationTable = table7;
                imageParameters.LightsHueTable = table8;

                HDREngine.UpdateParameters(bufferHDR, imageParameters, Environment.ProcessorCount);

                GraphicsUnit unit = GraphicsUnit.Pixel;
                var bitmapData = bitmap.LockBits(Rectangle.Round(bitmap.GetBounds(ref unit)),
                    ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                HDREngine.UpdateBitmap(bufferHDR, (byte*)bitmapData.Scan0.ToPointer(), bitmapData.Stride, Environment.ProcessorCount);
                bitmap.UnlockBits(bitmapData);
            }

            return bitmap;
        }

        private delegate void StepDelegate();

        private unsafe void Step(StepDelegate action, IProgress progress, LoadersManager lmanager)
        {
            foreach (LoaderPair pair in lmanager)
            {
                progress.Increase();

                pair.CopyImageTo(_Buffer.FileName);

                if (pair.Loader.Status == OperationStatus.Break)
                {
                    Status->Abort = AbortBreak;
                    break;
                }

                action();
            }
        }

        public virtual unsafe bool GenerateHDR(IProgress progress)
        {
            var currentProcess = Process.GetCurrentProcess();

            Status->Abort = AbortNone;

            Thread thread;

            thread = new Thread(delegate ()
            {
                if (ImageType == ImageType.HDR)
                    ThreadLoadHDR(progress);
                else
                    ThreadGenerateHDR(progress);
            });
            thread.Start();

            bool result = progress.Show();

            if (Status->Abort != AbortNone)
                if (Status->Abort == AbortLoaderError)
                {
                    if (progress is SlaveProgress)
                        (progress as SlaveProgress).ErrorMessage(Language.Current.ErrorReadingImageMessage);
                    else
                        Console.WriteLine("\n" + Language.Current.ErrorReadingImageMessage);
                }
                else if (Status->Abort == AbortSizeError)
                {
                    if (progress is SlaveProgress)
                        (progress as SlaveProgress).ErrorMessage(Language.Current.WrongImageSizeMessage);
                    else
                        Console.WriteLine("\n" + Language.Current.WrongImageSizeMessage);
                }
                else if (Status->Abort == AbortBreak)
                {
                    if (progress is SlaveProgress)
                        (progress as SlaveProgress).ErrorMessage(Language.Current.NotEnoughMemoryMessage);
                    else
                        Console.WriteLine("\n" + Language.Current.NotEnoughMemoryMessage);
                }
                else
                {
                    if (progress is SlaveProgress)
                        (progress as SlaveProgress).ErrorMessage(Language.Current.UndefinedErrorMessage);
                    else
                        Console.WriteLine("\n" + Language.Current.UndefinedErrorMessage);
                }

            if (result)
                ICC.SetColorProfile(GetColorProfile());

            Status->Abort = AbortNone;

            return result;
        }

        private unsafe void ThreadGenerateHDR(IProgress progress)
        {
            LoadersManager lmanager = new LoadersManager(_Files, RAWColorSpace, progress);

            using (lmanager)
            {
                _UseProfile = false;

                ThreadStart start1 = delegate ()
                {
                    progress.Init(Language.Current.LoadingImagesLabel + "...", lmanager.Count);

                    lmanager.LoadImages();

                    if (lmanager.Status == OperationStatus.Break)
                    {
                        Status->Abort = AbortLoaderError;
                        return;
                    }

                    if (_Resize > 1)
                    {
                        lmanager.Resize(_Resize);

                        if (lmanager.Status == OperationStatus.Break)
                        {
                            Status->Abort = AbortBreak;
                            return;
                        }
                    }

                    if (!lmanager.CheckSize())
                    {
                        Status->Abort = AbortSizeError;
                        return;
                    }

                    ImageType = lmanager.ImageType;
                    LoadImageType = lmanager.LoadImageType;

                    if (ImageType == ImageType.RAW)
                        switch (RAWColorSpace)
                        {
                            case ColorSpace.sRGB:
                                ColorProfile = ICCProfile.ToArray(ICC.sRGB);
                                break;

                            case ColorSpace.AdobeRGB:
                                ColorProfile = ICCProfile.ToArray(ICC.AdobeRGB);
                                break;

                            case ColorSpace.ProPhoto:
                                ColorProfile = ICCProfile.ToArray(ICC.ProPhoto);
                                break;
                        }
                    else
                        ColorProfile = lmanager.ColorProfile;
                    Exif = lmanager.Exif;
                };
                Thread thread1 = new Thread(start1);
                thread1.Start();
                while (thread1.IsAlive)
                {
                    if (Status->Abort != AbortNone)
                        progress.Hide();

                    Thread.Sleep(10);
                }

                if (Status->Abort == AbortNone && _Alignment)
                {
                    Status->Counter = 0;

                    ThreadStart start2 = delegate ()
                    {
                        int counter = 0;
                        foreach (LoaderPair pair in lmanager)
                            if (pair.SelectedImage == SelectedImage.Default)
                                counter++;

                        int pyramid_levels = (int)(Math.Log(0.1f + Math.Min(lmanager.Width, lmanager.Height)) / Math.Log(2.0f)) - 5;

                        progress.Init(Language.Current.AligningImagesLabel + "...", (counter - 1) * (pyramid_levels + 4) + 1);

                        lmanager.Sort();
                        lmanager.Align();
                        if (lmanager.Status == OperationStatus.Break)
                            Status->Abort = AbortBreak;
                    };
                    Thread thread2 = new Thread(start2);
                    thread2.Start();
                    while (thread2.IsAlive)
                    {
                        if (Status->Abort != AbortNone)
                            progress.Hide();

                        Thread.Sleep(10);
                        progress.SetValue(Status->Counter);
                    }
                }

                if (Status->Abort == AbortNone && lmanager.Count > 1)
                {
                    if (_Deghosting ||
                        (lmanager.Count == 2 && (lmanager.Loaders[0].SelectedImage == SelectedImage.Over ||
                        lmanager.Loaders[1].SelectedImage == SelectedImage.Over)))
                    {
                        Status->Counter = 0;

                        ThreadStart start3 = delegate ()
                        {
                            progress.Init(Language.Current.AnalyzingImagesLabel + "...", (lmanager.Count - 1) * 23);

                            lmanager.Sort();
                            lmanager.Deghosting();
                            if (lmanager.Status == OperationStatus.Break)
                                Status->Abort = AbortBreak;
                        };
                        Thread thread3 = new Thread(start3);
                        thread3.Start();
                        while (thread3.IsAlive)
                        {
                            if (Status->Abort != AbortNone)
                                progress.Hide();

                            Thread.Sleep(10);
                            progress.SetValue(Status->Counter);
                        }
                    }
                }

                if (Status->Abort == AbortNone)
                    fixed (StructHDR** structHDR = &_StructHDR)
                        HDREngine.NewHDR(lmanager.Width, lmanager.Height ,Left, Right, Top, Bottom, lmanager.ImageType == ImageType.TIFF, lmanager.ImageType == ImageType.RAW,
                            lmanager.Count == 1, _Panorama, structHDR, Environment.ProcessorCount);

                if (Status->Abort == AbortNone)
                {
                    progress.Init(Language.Current.MergingImagesLabel + "...", lmanager.Count * 2);

                    using (_Buffer = new MapBuffer(lmanager.Width, lmanager.Height))
                    {
                        if (Status->Abort == AbortNone)
                            Step(delegate ()
                            {
                                fixed (StructHDR** structHDR = &_StructHDR)
                                    HDREngine.Step1(structHDR, _Buffer.Pointer);
                            },
                            progress, lmanager);

                        if (Status->Abort == AbortNone)
                            Step(delegate ()
                            {
                                fixed (StructHDR** structHDR = &_StructHDR)
                                    HDREngine.Step2(structHDR, _Buffer.Pointer);
                            },
                            progress, lmanager);
                    }
                }
            }

            if (Status->Abort == AbortNone)
            {
                progress.Init(Language.Current.ToneMappingLabel + "...", (int)((_StructHDR->Width + _StructHDR->Height) * (8.95f + 0.3f * _StructHDR->Height / _StructHDR->Width)));

                Status->Counter = 0;

                bool abort = false;
                Thread thread4 = new Thread(delegate ()
                {
                    while (!abort)
                    {
                        Thread.Sleep(10);
                        progress.SetValue(Status->Counter);
                    }
                });
                thread4.Start();

                fixed (StructHDR** structHDR = &_StructHDR)
                {
                    while (!Program.Init) ;

                    HDREngine.Step3(structHDR);
                }

                abort = true;
                thread4.Join();
            }

            if (Status->Abort == AbortNone)
                CreateThumbnail();

            if (Status->Abort == AbortNone)
                progress.Close(true);
            else
                progress.Close(false);
        }

        private unsafe void ThreadLoadHDR(IProgress progress)
        {
            _UseProfile = false;

            progress.Init(Language.Current.LoadingImageLabel + "...", 7);

            LoadBRIVAVIK(_Files[0], progress);

            if (Status->Abort == AbortNone)
            {
                CreateThumbnail();

                progress.Close(true);
            }
            else
                progress.Close(false);
        }

        public unsafe void CopyTo(IntPtr destination)
        {
            HDREngine.CopyHDRFile((IntPtr)_StructHDR->Buffer, destination);
        }

        public unsafe void Rotate(Rotate rotate)
        {
            _ExifOrientation = false;

            fixed (StructHDR** structHDR = &_StructHDR)
                HDREngine.RotateHDR(structHDR, (int)rotate, Environment.ProcessorCount);
        }

        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageDecoders())
                if (codec.FormatID == format.Guid)
                    return codec;

            return null;
        }

        private unsafe BufferHDR* GetBuffer(Parameters parameters)
        {
            float[] brightnessTable = new float[360];
            float[] lightsBrightnessTable = new float[360];
            float[] microdetailsTable = new float[360];
            float[] lightsMicrodetailsTable = new float[360];
            float[] saturationTable = new float[360];
            float[] lightsSaturationTable = new float[360];
            float[] hueTable = new float[360];
            float[] lightsHueTable = new float[360];

            ResamplingService.Resample(parameters.BrightnessPoints, brightnessTable);
            ResamplingService.Resample(parameters.LightsBrightnessPoints, lightsBrightnessTable);
            ResamplingService.Resample(parameters.MicrodetailsPoints, microdetailsTable);
            ResamplingService.Resample(parameters.LightsMicrodetailsPoints, lightsMicrodetailsTable);
            ResamplingService.Resample(parameters.SaturationPoints, saturationTable);
            ResamplingService.Resample(parameters.LightsSaturationPoints, lightsSaturationTable);
            ResamplingService.Resample(parameters.HuePoints, hueTable);
            ResamplingService.Resample(parameters.LightsHuePoints, lightsHueTable);

            BufferHDR* buffer = _StructHDR->Buffer;

            fixed (float* table1 = brightnessTable, table2 = microdetailsTable, table3 = saturationTable, table4 = hueTable,
                table5 = lightsBrightnessTable, table6 = lightsMicrodetailsTable, table7 = lightsSaturationTable, table8 = lightsHueTable)
            {
                ImageParameters imageParameters = parameters.ImageParameters;

                imageParameters.BrightnessTable = table1;
                imageParameters.MicrodetailsTable = table2;
                imageParameters.SaturationTable = table3;
                imageParameters.HueTable = table4;
                imageParameters.LightsBrightnessTable = table5;
                imageParameters.LightsMicrodetailsTable = table6;
                imageParameters.LightsSaturationTable = table7;
                imageParameters.LightsHueTable = table8;

                HDREngine.UpdateParameters(&buffer, imageParameters, Environment.ProcessorCount);
            }

            return _StructHDR->Buffer;
        }

        private Bitmap DrawWatermark(int width, int height)
        {
            string text = "BRIVAVIK-HDR Pro";

            Bitmap bitmap = new Bitmap(width, height);
            Font font = new Font("Tahoma", width * 110 / 1400, FontStyle.Bold);

            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(System.Drawing.Color.Red);
                graphics.TextRenderingHint = TextRenderingHint.AntiAlias;

                using (StringFormat format = new StringFormat(StringFormatFlags.NoWrap))
                {
                    format.LineAlignment = StringAlignment.Center;
                    format.Alignment = StringAlignment.Center;

                    float shift = width * 2f / 1400f;

                    using (SolidBrush shadowBrush = new SolidBrush(System.Drawing.Color.FromArgb(32, 0, 0, 0)))
                    {
                        graphics.DrawString(text, font, shadowBrush, new RectangleF(-shift, -shift, width, height), format);
                        graphics.DrawString(text, font, shadowBrush, new RectangleF(shift, -shift, width, height), format);
                        graphics.DrawString(text, font, shadowBrush, new RectangleF(-shift, shift, width, height), format);
                        graphics.DrawString(text, font, shadowBrush, new RectangleF(shift, shift, width, height), format);
                    }

                    using (SolidBrush textBrush = new SolidBrush(System.Drawing.Color.FromArgb(32, 255, 255, 255)))
                        graphics.DrawString(text, font, textBrush, new RectangleF(0, 0, width, height), format);
                }
            }

            font.Dispose();

            return bitmap;
        }

        private ColorContext GetColorProfile()
        {
            ColorContext profile = ICCProfile.FromArray(ColorProfile);

            if (profile == null)
            {
                if (ImageType == ImageType.RAW)
                    profile = ICC.sRGB;
                else if (_sRGB)
                    profile = ICC.sRGB;
                else
                    profile = ICC.sRGB_IEC61966_2_1;
            }

            return profile;
        }

        public unsafe void SaveJpeg(string file, int quality, bool convertProfile, Parameters parameters)
        {
            BitmapSource source;
            IntPtr data = IntPtr.Zero;
            JpegBitmapEncoder encoder = new JpegBitmapEncoder();
            encoder.QualityLevel = quality;
            ColorContext targetProfile;
            ColorContext sourceProfile = GetColorProfile();

            try
            {
                if (convertProfile || (ImageType == ImageType.RAW && RAWColorSpace == ColorSpace.sRGB) || _sRGB)
                {
                    if (Exif != null)
                        Exif.ColorSpace.Value = (ushort)1;

                    targetProfile = ICC.sRGB_IEC61966_2_1;
                    ICC.UpdateColorProfile(sourceProfile, targetProfile);
                }
                else
                {
                    targetProfile = sourceProfile;
                    ICC.UpdateColorProfile(null, null);
                }

                BufferHDR* buffer = GetBuffer(parameters);

                try
                {
                    data = Marshal.AllocHGlobal(buffer->Width * buffer->Height * 3);
                    HDREngine.WriteBitmap8(&buffer, (byte*)data.ToPointer(), buffer->Width * 3, Environment.ProcessorCount);
                    source = BitmapSource.Create(buffer->Width, buffer->Height, 300, 300, PixelFormats.Bgr24, null,
                        data, buffer->Width * buffer->Height * 3, buffer->Width * 3);
                }
                finally
                {
                    if (data != IntPtr.Zero)
                        Marshal.FreeHGlobal(data);

                    GC.Collect();
                }

                BitmapMetadata metadata = new BitmapMetadata("jpg");
                metadata.ApplicationName = Program.Name;

                if (Exif != null)
                    Exif.CopyTo(metadata, _ExifOrientation);

                List<ColorContext> profiles = new List<ColorContext> { targetProfile };
                BitmapFrame frame = BitmapFrame.Create(source, null, metadata, new ReadOnlyCollection<ColorContext>(profiles));
                encoder.Frames.Add(frame);

                using (Stream stream = File.Open(file, FileMode.Create, FileAccess.Write))
                    encoder.Save(stream);
            }
            finally
            {
                GC.Collect();
            }
        }

        public unsafe void SaveTiff8(string file, bool convertProfile, Parameters parameters)
        {
            BitmapSource source;
            IntPtr data = IntPtr.Zero;
            TiffBitmapEncoder encoder = new TiffBitmapEncoder();
            encoder.Compression = TiffCompressOption.Default;
            ColorContext targetProfile;
            ColorContext sourceProfile = GetColorProfile();

            try
            {
                if (convertProfile || (ImageType == ImageType.RAW && RAWColorSpace == ColorSpace.sRGB) || _sRGB)
                {
                    if (Exif != null)
                        Exif.ColorSpace.Value = (ushort)1;

                    targetProfile = ICC.sRGB_IEC61966_2_1;
                    ICC.UpdateColorProfile(sourceProfile, targetProfile);
                }
                else
                {
                    targetProfile = sourceProfile;
                    ICC.UpdateColorProfile(null, null);
                }

                BufferHDR* buffer = GetBuffer(parameters);

                try
                {
                    data = Marshal.AllocHGlobal(buffer->Width * buffer->Height * 3);
                    HDREngine.WriteBitmap8(&buffer, (byte*)data.ToPointer(), buffer->Width * 3, Environment.ProcessorCount);
                    source = BitmapSource.Create(buffer->Width, buffer->Height, 300, 300, PixelFormats.Bgr24, null,
                        data, buffer->Width * buffer->Height * 3, buffer->Width * 3);
                }
                finally
                {
                    if (data != IntPtr.Zero)
                        Marshal.FreeHGlobal(data);

                    GC.Collect();
                }

                BitmapMetadata metadata = new BitmapMetadata("tiff");
                metadata.ApplicationName = Program.Name;

                if (Exif != null)
                    Exif.TifCopyTo(metadata, _ExifOrientation);

                List<ColorContext> profiles = new List<ColorContext> { targetProfile };
                BitmapFrame frame = BitmapFrame.Create(source, null, metadata, new ReadOnlyCollection<ColorContext>(profiles));
                encoder.Frames.Add(frame);

                using (Stream stream = File.Open(file, FileMode.Create, FileAccess.Write))
                    encoder.Save(stream);
            }
            finally
            {
                GC.Collect();
            }
        }

        public unsafe void SaveTiff16(string file, bool convertProfile, Parameters parameters)
        {
            try
            {
                BitmapSource source;
                TiffImage tiffImage = new TiffImage();
                TiffBitmapEncoder encoder = new TiffBitmapEncoder();
                encoder.Compression = TiffCompressOption.None;
                ColorContext targetProfile;
                ColorContext sourceProfile = GetColorProfile();

                try
                {
                    if (convertProfile || (ImageType == ImageType.RAW && RAWColorSpace == ColorSpace.sRGB) || _sRGB)
                    {
                        if (Exif != null)
                            Exif.ColorSpace.Value = (ushort)1;

                        targetProfile = ICC.sRGB_IEC61966_2_1;
                        ICC.UpdateColorProfile(sourceProfile, targetProfile);
                    }
                    else
                    {
                        targetProfile = sourceProfile;
                        ICC.UpdateColorProfile(null, null);
                    }

                    BufferHDR* buffer = GetBuffer(parameters);

                    HDREngine.CreateTiffImage(&tiffImage, buffer->Width, buffer->Height);
                    HDREngine.GetTiffFrame1(buffer, &tiffImage);
                    source = BitmapSource.Create(buffer->Width, buffer->Height, 300, 300, PixelFormats.Rgb48, null,
                        new IntPtr(tiffImage.Frame), buffer->Width * buffer->Height * 6, buffer->Width * 6);
                }
                finally
                {
                    HDREngine.DeleteTiffImage(&tiffImage);
                    GC.Collect();
                }

                BitmapMetadata metadata = new BitmapMetadata("tiff");
                metadata.ApplicationName = Program.Name;

                if (Exif != null)
                    Exif.TifCopyTo(metadata, _ExifOrientation);

                List<ColorContext> profiles = new List<ColorContext> { targetProfile };
                BitmapFrame frame = BitmapFrame.Create(source, null, metadata, new ReadOnlyCollection<ColorContext>(profiles));
                encoder.Frames.Add(frame);

                using (Stream stream = File.Open(file, FileMode.Create, FileAccess.Write))
                    encoder.Save(stream);
            }
            finally
            {
                GC.Collect();
            }
        }

        private void Decompress(byte[] src, byte[] dst, int offset, int size)
        {
            using (MemoryStream stream = new MemoryStream(src))
            {
                ZipInputStream zipStream = new ZipInputStream(stream);
                zipStream.GetNextEntry();
                zipStream.Read(dst, offset, size);
                zipStream.Close();
            }
        }

        private byte[] Compress(byte[] buffer, int offset, int size)
        {
            MemoryStream stream = new MemoryStream();
            ZipOutputStream zipStream = new ZipOutputStream(stream);
            zipStream.SetLevel(1);

            ZipEntry entry = new ZipEntry("sector");
            zipStream.PutNextEntry(entry);
            zipStream.Write(buffer, offset, size);
            zipStream.Finish();

            byte[] result = stream.ToArray();
            zipStream.Close();

            return result;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private unsafe void Dispose(bool disposing)
        {
            if (_Disposed)
                return;

            if (disposing)
            {
                if (_Buffer != null)
                {
                    _Buffer.Dispose();
                    _Buffer = null;
                }

                if (ThumbnailBitmap != null)
                    ThumbnailBitmap.Dispose();
            }

            fixed (BufferHDR** thumbnailBuffer = &ThumbnailBuffer)
                HDREngine.DeleteBufferHDR(thumbnailBuffer);

            fixed (BufferHDR** bufferHDR = &_BufferHDR)
                HDREngine.DeleteBufferHDR(bufferHDR);

            fixed (StructHDR** structHDR = &_StructHDR)
                HDREngine.DeleteHDR(structHDR);

            _Disposed = true;
        }

        private sealed class DataPointers
        {
            public unsafe byte* data1;
            public unsafe byte* data2;
        }

        private sealed class OutputDataPointers
        {
            public unsafe byte* data1;
            public unsafe byte* data2;
        }

        private sealed class CompressionState
        {
            public ZipOutputStream oZipStream;
            public byte[] buffer1;
            public byte[] buffer2;
            public int size;
            public int size2;
            public byte[] Part11;
            public byte[] Part12;
            public byte[] Part13;
            public byte[] Part14;
            public byte[] Part21;
            public byte[] Part22;
            public byte[] Part23;
            public byte[] Part24;
            public HDRManager Owner;

            public void CompressSet1Part1()
            {
                Part11 = Owner.Compress(buffer1, 0, size);
            }

            public void CompressSet1Part2()
            {
                Part12 = Owner.Compress(buffer1, size, size);
            }

            public void CompressSet1Part3()
            {
                Part13 = Owner.Compress(buffer1, size * 2, size);
            }

            public void CompressSet1Part4()
            {
                Part14 = Owner.Compress(buffer1, size * 3, size2);
            }

            public void WriteSet1()
            {
                oZipStream.Write(BitConverter.GetBytes(Part11.Length), 0, 4);
                oZipStream.Write(Part11, 0, Part11.Length);
                Part11 = null;

                oZipStream.Write(BitConverter.GetBytes(Part12.Length), 0, 4);
                oZipStream.Write(Part12, 0, Part12.Length);
                Part12 = null;

                oZipStream.Write(BitConverter.GetBytes(Part13.Length), 0, 4);
                oZipStream.Write(Part13, 0, Part13.Length);
                Part13 = null;

                oZipStream.Write(BitConverter.GetBytes(Part14.Length), 0, 4);
                oZipStream.Write(Part14, 0, Part14.Length);
                Part14 = null;
            }

            public void WriteSet2()
            {
                oZipStream.Write(BitConverter.GetBytes(Part21.Length), 0, 4);
                oZipStream.Write(Part21, 0, Part21.Length);
                Part21 = null;

                oZipStream.Write(BitConverter.GetBytes(Part22.Length), 0, 4);
                oZipStream.Write(Part22, 0, Part22.Length);
                Part22 = null;

                oZipStream.Write(BitConverter.GetBytes(Part23.Length), 0, 4);
                oZipStream.Write(Part23, 0, Part23.Length);
                Part23 = null;

                oZipStream.Write(BitConverter.GetBytes(Part24.Length), 0, 4);
                oZipStream.Write(Part24, 0, Part24.Length);
                Part24 = null;
            }

            public void WriteSet3()
            {
                oZipStream.Write(BitConverter.GetBytes(Part11.Length), 0, 4);
                oZipStream.Write(Part11, 0, Part11.Length);
                Part11 = null;

                oZipStream.Write(BitConverter.GetBytes(Part12.Length), 0, 4);
                oZipStream.Write(Part12, 0, Part12.Length);
                Part12 = null;

                oZipStream.Write(BitConverter.GetBytes(Part13.Length), 0, 4);
                oZipStream.Write(Part13, 0, Part13.Length);
                Part13 = null;

                oZipStream.Write(BitConverter.GetBytes(Part14.Length), 0, 4);
                oZipStream.Write(Part14, 0, Part14.Length);
                Part14 = null;
            }

            public void WriteSet4()
            {
                oZipStream.Write(BitConverter.GetBytes(Part21.Length), 0, 4);
                oZipStream.Write(Part21, 0, Part21.Length);
                Part21 = null;

                oZipStream.Write(BitConverter.GetBytes(Part22.Length), 0, 4);
                oZipStream.Write(Part22, 0, Part22.Length);
                Part22 = null;

                oZipStream.Write(BitConverter.GetBytes(Part23.Length), 0, 4);
                oZipStream.Write(Part23, 0, Part23.Length);
                Part23 = null;

                oZipStream.Write(BitConverter.GetBytes(Part24.Length), 0, 4);
                oZipStream.Write(Part24, 0, Part24.Length);
                Part24 = null;
            }

            public void WriteSet5()
            {
                oZipStream.Write(BitConverter.GetBytes(Part11.Length), 0, 4);
                oZipStream.Write(Part11, 0, Part11.Length);
                Part11 = null;

                oZipStream.Write(BitConverter.GetBytes(Part12.Length), 0, 4);
                oZipStream.Write(Part12, 0, Part12.Length);
                Part12 = null;

                oZipStream.Write(BitConverter.GetBytes(Part13.Length), 0, 4);
                oZipStream.Write(Part13, 0, Part13.Length);
                Part13 = null;

                oZipStream.Write(BitConverter.GetBytes(Part14.Length), 0, 4);
                oZipStream.Write(Part14, 0, Part14.Length);
                Part14 = null;
            }

            public void WriteSet6()
            {
                oZipStream.Write(BitConverter.GetBytes(Part21.Length), 0, 4);
                oZipStream.Write(Part21, 0, Part21.Length);
                Part21 = null;

                oZipStream.Write(BitConverter.GetBytes(Part22.Length), 0, 4);
                oZipStream.Write(Part22, 0, Part22.Length);
                Part22 = null;

                oZipStream.Write(BitConverter.GetBytes(Part23.Length), 0, 4);
                oZipStream.Write(Part23, 0, Part23.Length);
                Part23 = null;

                oZipStream.Write(BitConverter.GetBytes(Part24.Length), 0, 4);
                oZipStream.Write(Part24, 0, Part24.Length);
                Part24 = null;
            }
        }

        private sealed class ZipReadContext
        {
            public ZipInputStream iZipStream;
        }

        private sealed class SectorReader
        {
            public ZipReadContext Context;
            public byte[] tmp;
            public int size;
            public int size2;
            public byte[] buffer1;
            public byte[] buffer2;
            public byte[] Part11;
            public byte[] Part12;
            public byte[] Part13;
            public byte[] Part14;
            public byte[] Part21;
            public byte[] Part22;
            public byte[] Part23;
            public byte[] Part24;

            private byte[] ReadPart()
            {
                Context.iZipStream.Read(tmp, 0, 4);
                int length = BitConverter.ToInt32(tmp, 0);
                if (length < 0)
                    throw new InvalidDataException();

                using (MemoryStream part = new MemoryStream())
                {
                    byte[] chunk = new byte[81920];
                    int remaining = length;
                    while (remaining > 0)
                    {
                        int read = Context.iZipStream.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                        if (read <= 0)
                            throw new InvalidDataException();
                        part.Write(chunk, 0, read);
                        remaining -= read;
                    }
                    return part.ToArray();
                }
            }

            public void ReadGroup2First()
            {
                Part21 = ReadPart();
                Part22 = ReadPart();
                Part23 = ReadPart();
                Part24 = ReadPart();
            }

            public void ReadGroup1First()
            {
                Part11 = ReadPart();
                Part12 = ReadPart();
                Part13 = ReadPart();
                Part14 = ReadPart();
            }

            public void ReadGroup2Second()
            {
                Part21 = ReadPart();
                Part22 = ReadPart();
                Part23 = ReadPart();
                Part24 = ReadPart();
            }

            public void ReadGroup1Second()
            {
                Part11 = ReadPart();
                Part12 = ReadPart();
                Part13 = ReadPart();
                Part14 = ReadPart();
            }

            public void ReadGroup2Third()
            {
                Part21 = ReadPart();
                Part22 = ReadPart();
                Part23 = ReadPart();
                Part24 = ReadPart();
            }

            public void ReadGroup1Third()
            {
                Part11 = ReadPart();
                Part12 = ReadPart();
                Part13 = ReadPart();
                Part14 = ReadPart();
            }
        }

        private sealed class DecompressionWorker
        {
            public DataPointers Pointers;
            public SectorReader Reader;
            public ZipReadContext Context;
            public Thread Thread1;
            public Thread Thread2;
            public Thread Thread3;
            public Thread Thread4;
            public HDRManager Owner;

            public unsafe void ApplyBrivavikChunk1()
            {
                Thread1 = new Thread(DecompressSet1Part1);
                Thread2 = new Thread(DecompressSet1Part2);
                Thread3 = new Thread(DecompressSet1Part3);
                Thread4 = new Thread(DecompressSet1Part4);
                Thread1.Start();
                Thread2.Start();
                Thread3.Start();
                Thread4.Start();
                Thread1.Join();
                Thread2.Join();
                Thread3.Join();
                Thread4.Join();

                HDREngine.SetBRIVAVIKData(Owner._BufferHDR, Pointers.data1, 1, Environment.ProcessorCount);
            }

            public unsafe void ApplyBrivavikChunk2()
            {
                Thread1 = new Thread(DecompressSet2Part1);
                Thread2 = new Thread(DecompressSet2Part2);
                Thread3 = new Thread(DecompressSet2Part3);
                Thread4 = new Thread(DecompressSet2Part4);
                Thread1.Start();
                Thread2.Start();
                Thread3.Start();
                Thread4.Start();
                Thread1.Join();
                Thread2.Join();
                Thread3.Join();
                Thread4.Join();

                HDREngine.SetBRIVAVIKData(Owner._BufferHDR, Pointers.data2, 2, Environment.ProcessorCount);
            }

            public unsafe void ApplyBrivavikChunk3()
            {
                Thread1 = new Thread(DecompressSet3Part1);
                Thread2 = new Thread(DecompressSet3Part2);
                Thread3 = new Thread(DecompressSet3Part3);
                Thread4 = new Thread(DecompressSet3Part4);
                Thread1.Start();
                Thread2.Start();
                Thread3.Start();
                Thread4.Start();
                Thread1.Join();
                Thread2.Join();
                Thread3.Join();
                Thread4.Join();

                HDREngine.SetBRIVAVIKData(Owner._BufferHDR, Pointers.data1, 3, Environment.ProcessorCount);
            }

            public unsafe void ApplyBrivavikChunk4()
            {
                Thread1 = new Thread(DecompressSet4Part1);
                Thread2 = new Thread(DecompressSet4Part2);
                Thread3 = new Thread(DecompressSet4Part3);
                Thread4 = new Thread(DecompressSet4Part4);
                Thread1.Start();
                Thread2.Start();
                Thread3.Start();
                Thread4.Start();
                Thread1.Join();
                Thread2.Join();
                Thread3.Join();
                Thread4.Join();

                HDREngine.SetBRIVAVIKData(Owner._BufferHDR, Pointers.data2, 4, Environment.ProcessorCount);
            }

            public unsafe void ApplyBrivavikChunk5()
            {
                Thread1 = new Thread(DecompressSet5Part1);
                Thread2 = new Thread(DecompressSet5Part2);
                Thread3 = new Thread(DecompressSet5Part3);
                Thread4 = new Thread(DecompressSet5Part4);
                Thread1.Start();
                Thread2.Start();
                Thread3.Start();
                Thread4.Start();
                Thread1.Join();
                Thread2.Join();
                Thread3.Join();
                Thread4.Join();

                HDREngine.SetBRIVAVIKData(Owner._BufferHDR, Pointers.data1, 5, Environment.ProcessorCount);
            }

            public unsafe void ApplyBrivavikChunk6()
            {
                Thread1 = new Thread(DecompressSet6Part1);
                Thread2 = new Thread(DecompressSet6Part2);
                Thread3 = new Thread(DecompressSet6Part3);
                Thread4 = new Thread(DecompressSet6Part4);
                Thread1.Start();
                Thread2.Start();
                Thread3.Start();
                Thread4.Start();
                Thread1.Join();
                Thread2.Join();
                Thread3.Join();
                Thread4.Join();

                HDREngine.SetBRIVAVIKData(Owner._BufferHDR, Pointers.data2, 6, Environment.ProcessorCount);
            }

            public void DecompressSet1Part1()
            {
                Owner.Decompress(Reader.Part11, Reader.buffer1, 0, Reader.size);
                Reader.Part11 = null;
            }

            public void DecompressSet1Part2()
            {
                Owner.Decompress(Reader.Part12, Reader.buffer1, Reader.size, Reader.size);
                Reader.Part12 = null;
            }

            public void DecompressSet1Part3()
            {
                Owner.Decompress(Reader.Part13, Reader.buffer1, Reader.size * 2, Reader.size);
                Reader.Part13 = null;
            }

            public void DecompressSet1Part4()
            {
                Owner.Decompress(Reader.Part14, Reader.buffer1, Reader.size * 3, Reader.size2);
                Reader.Part14 = null;
            }

            public void DecompressSet2Part1()
            {
                Owner.Decompress(Reader.Part21, Reader.buffer2, 0, Reader.size);
                Reader.Part21 = null;
            }

            public void DecompressSet2Part2()
            {
                Owner.Decompress(Reader.Part22, Reader.buffer2, Reader.size, Reader.size);
                Reader.Part22 = null;
            }

            public void DecompressSet2Part3()
            {
                Owner.Decompress(Reader.Part23, Reader.buffer2, Reader.size * 2, Reader.size);
                Reader.Part23 = null;
            }

            public void DecompressSet2Part4()
            {
                Owner.Decompress(Reader.Part24, Reader.buffer2, Reader.size * 3, Reader.size2);
                Reader.Part24 = null;
            }

            public void DecompressSet3Part1()
            {
                Owner.Decompress(Reader.Part11, Reader.buffer1, 0, Reader.size);
                Reader.Part11 = null;
            }

            public void DecompressSet3Part2()
            {
                Owner.Decompress(Reader.Part12, Reader.buffer1, Reader.size, Reader.size);
                Reader.Part12 = null;
            }

            public void DecompressSet3Part3()
            {
                Owner.Decompress(Reader.Part13, Reader.buffer1, Reader.size * 2, Reader.size);
                Reader.Part13 = null;
            }

            public void DecompressSet3Part4()
            {
                Owner.Decompress(Reader.Part14, Reader.buffer1, Reader.size * 3, Reader.size2);
                Reader.Part14 = null;
            }

            public void DecompressSet4Part1()
            {
                Owner.Decompress(Reader.Part21, Reader.buffer2, 0, Reader.size);
                Reader.Part21 = null;
            }

            public void DecompressSet4Part2()
            {
                Owner.Decompress(Reader.Part22, Reader.buffer2, Reader.size, Reader.size);
                Reader.Part22 = null;
            }

            public void DecompressSet4Part3()
            {
                Owner.Decompress(Reader.Part23, Reader.buffer2, Reader.size * 2, Reader.size);
                Reader.Part23 = null;
            }

            public void DecompressSet4Part4()
            {
                Owner.Decompress(Reader.Part24, Reader.buffer2, Reader.size * 3, Reader.size2);
                Reader.Part24 = null;
            }

            public void DecompressSet5Part1()
            {
                Owner.Decompress(Reader.Part11, Reader.buffer1, 0, Reader.size);
                Reader.Part11 = null;
            }

            public void DecompressSet5Part2()
            {
                Owner.Decompress(Reader.Part12, Reader.buffer1, Reader.size, Reader.size);
                Reader.Part12 = null;
            }

            public void DecompressSet5Part3()
            {
                Owner.Decompress(Reader.Part13, Reader.buffer1, Reader.size * 2, Reader.size);
                Reader.Part13 = null;
            }

            public void DecompressSet5Part4()
            {
                Owner.Decompress(Reader.Part14, Reader.buffer1, Reader.size * 3, Reader.size2);
                Reader.Part14 = null;
            }

            public void DecompressSet6Part1()
            {
                Owner.Decompress(Reader.Part21, Reader.buffer2, 0, Reader.size);
                Reader.Part21 = null;
            }

            public void DecompressSet6Part2()
            {
                Owner.Decompress(Reader.Part22, Reader.buffer2, Reader.size, Reader.size);
                Reader.Part22 = null;
            }

            public void DecompressSet6Part3()
            {
                Owner.Decompress(Reader.Part23, Reader.buffer2, Reader.size * 2, Reader.size);
                Reader.Part23 = null;
            }

            public void DecompressSet6Part4()
            {
                Owner.Decompress(Reader.Part24, Reader.buffer2, Reader.size * 3, Reader.size2);
                Reader.Part24 = null;
            }
        }

        private sealed class CompressionJob
        {
            public OutputDataPointers Pointers;
            public CompressionState State;
            public Thread Thread1;
            public Thread Thread2;
            public Thread Thread3;
            public Thread Thread4;

            public unsafe void ReadBrivavikChunk1()
            {
                HDREngine.GetBRIVAVIKData(State.Owner._StructHDR->Buffer, Pointers.data2, 2, Environment.ProcessorCount);

                Thread1 = new Thread(CompressGroup2APart1);
                Thread2 = new Thread(CompressGroup2APart2);
                Thread3 = new Thread(CompressGroup2APart3);
                Thread4 = new Thread(CompressGroup2APart4);
                Thread1.Start();
                Thread2.Start();
                Thread3.Start();
                Thread4.Start();
                Thread1.Join();
                Thread2.Join();
                Thread3.Join();
                Thread4.Join();
            }

            public unsafe void ReadBrivavikChunk2()
            {
                HDREngine.GetBRIVAVIKData(State.Owner._StructHDR->Buffer, Pointers.data1, 3, Environment.ProcessorCount);

                Thread1 = new Thread(CompressGroup1APart1);
                Thread2 = new Thread(CompressGroup1APart2);
                Thread3 = new Thread(CompressGroup1APart3);
                Thread4 = new Thread(CompressGroup1APart4);
                Thread1.Start();
                Thread2.Start();
                Thread3.Start();
                Thread4.Start();
                Thread1.Join();
                Thread2.Join();
                Thread3.Join();
                Thread4.Join();
            }

            public unsafe void ReadBrivavikChunk3()
            {
                HDREngine.GetBRIVAVIKData(State.Owner._StructHDR->Buffer, Pointers.data2, 4, Environment.ProcessorCount);

                Thread1 = new Thread(CompressGroup2BPart1);
                Thread2 = new Thread(CompressGroup2BPart2);
                Thread3 = new Thread(CompressGroup2BPart3);
                Thread4 = new Thread(CompressGroup2BPart4);
                Thread1.Start();
                Thread2.Start();
                Thread3.Start();
                Thread4.Start();
                Thread1.Join();
                Thread2.Join();
                Thread3.Join();
                Thread4.Join();
            }

            public unsafe void ReadBrivavikChunk4()
            {
                HDREngine.GetBRIVAVIKData(State.Owner._StructHDR->Buffer, Pointers.data1, 5, Environment.ProcessorCount);

                Thread1 = new Thread(CompressGroup1BPart1);
                Thread2 = new Thread(CompressGroup1BPart2);
                Thread3 = new Thread(CompressGroup1BPart3);
                Thread4 = new Thread(CompressGroup1BPart4);
                Thread1.Start();
                Thread2.Start();
                Thread3.Start();
                Thread4.Start();
                Thread1.Join();
                Thread2.Join();
                Thread3.Join();
                Thread4.Join();
            }

            public unsafe void ReadBrivavikChunk5()
            {
                HDREngine.GetBRIVAVIKData(State.Owner._StructHDR->Buffer, Pointers.data2, 6, Environment.ProcessorCount);

                Thread1 = new Thread(CompressGroup2CPart1);
                Thread2 = new Thread(CompressGroup2CPart2);
                Thread3 = new Thread(CompressGroup2CPart3);
                Thread4 = new Thread(CompressGroup2CPart4);
                Thread1.Start();
                Thread2.Start();
                Thread3.Start();
                Thread4.Start();
                Thread1.Join();
                Thread2.Join();
                Thread3.Join();
                Thread4.Join();
            }

            public unsafe void ReadBrivavikChunk6()
            {
                HDREngine.GetBRIVAVIKData(State.Owner._StructHDR->Buffer, Pointers.data1, 7, Environment.ProcessorCount);

                Thread1 = new Thread(CompressGroup1CPart1);
                Thread2 = new Thread(CompressGroup1CPart2);
                Thread3 = new Thread(CompressGroup1CPart3);
                Thread4 = new Thread(CompressGroup1CPart4);
                Thread1.Start();
                Thread2.Start();
                Thread3.Start();
                Thread4.Start();
                Thread1.Join();
                Thread2.Join();
                Thread3.Join();
                Thread4.Join();
            }

            public void CompressGroup2APart1()
            {
                State.Part21 = State.Owner.Compress(State.buffer2, 0, State.size);
            }

            public void CompressGroup2APart2()
            {
                State.Part22 = State.Owner.Compress(State.buffer2, State.size, State.size);
            }

            public void CompressGroup2APart3()
            {
                State.Part23 = State.Owner.Compress(State.buffer2, State.size * 2, State.size);
            }

            public void CompressGroup2APart4()
            {
                State.Part24 = State.Owner.Compress(State.buffer2, State.size * 3, State.size2);
            }

            public void CompressGroup1APart1()
            {
                State.Part11 = State.Owner.Compress(State.buffer1, 0, State.size);
            }

            public void CompressGroup1APart2()
            {
                State.Part12 = State.Owner.Compress(State.buffer1, State.size, State.size);
            }

            public void CompressGroup1APart3()
            {
                State.Part13 = State.Owner.Compress(State.buffer1, State.size * 2, State.size);
            }

            public void CompressGroup1APart4()
            {
                State.Part14 = State.Owner.Compress(State.buffer1, State.size * 3, State.size2);
            }

            public void CompressGroup2BPart1()
            {
                State.Part21 = State.Owner.Compress(State.buffer2, 0, State.size);
            }

            public void CompressGroup2BPart2()
            {
                State.Part22 = State.Owner.Compress(State.buffer2, State.size, State.size);
            }

            public void CompressGroup2BPart3()
            {
                State.Part23 = State.Owner.Compress(State.buffer2, State.size * 2, State.size);
            }

            public void CompressGroup2BPart4()
            {
                State.Part24 = State.Owner.Compress(State.buffer2, State.size * 3, State.size2);
            }

            public void CompressGroup1BPart1()
            {
                State.Part11 = State.Owner.Compress(State.buffer1, 0, State.size);
            }

            public void CompressGroup1BPart2()
            {
                State.Part12 = State.Owner.Compress(State.buffer1, State.size, State.size);
            }

            public void CompressGroup1BPart3()
            {
                State.Part13 = State.Owner.Compress(State.buffer1, State.size * 2, State.size);
            }

            public void CompressGroup1BPart4()
            {
                State.Part14 = State.Owner.Compress(State.buffer1, State.size * 3, State.size2);
            }

            public void CompressGroup2CPart1()
            {
                State.Part21 = State.Owner.Compress(State.buffer2, 0, State.size);
            }

            public void CompressGroup2CPart2()
            {
                State.Part22 = State.Owner.Compress(State.buffer2, State.size, State.size);
            }

            public void CompressGroup2CPart3()
            {
                State.Part23 = State.Owner.Compress(State.buffer2, State.size * 2, State.size);
            }

            public void CompressGroup2CPart4()
            {
                State.Part24 = State.Owner.Compress(State.buffer2, State.size * 3, State.size2);
            }

            public void CompressGroup1CPart1()
            {
                State.Part11 = State.Owner.Compress(State.buffer1, 0, State.size);
            }

            public void CompressGroup1CPart2()
            {
                State.Part12 = State.Owner.Compress(State.buffer1, State.size, State.size);
            }

            public void CompressGroup1CPart3()
            {
                State.Part13 = State.Owner.Compress(State.buffer1, State.size * 2, State.size);
            }

            public void CompressGroup1CPart4()
            {
                State.Part14 = State.Owner.Compress(State.buffer1, State.size * 3, State.size2);
            }
        }
    }
}
