/*
 * Wraps an HDR image held in unmanaged structures created through HDREngine and renders it into
 * GDI+ bitmaps. Each constructor gets the engine's status block, clears its abort flag, creates
 * the image structure and then calls CreateThumbnail. Update resizes a view buffer when the
 * requested size changes, positions it over the image, passes the current tone tables from
 * Parameters and writes the pixels into the caller's bitmap, then refreshes ThumbnailBitmap with
 * the same settings. GetPresetBitmap renders the thumbnail buffer with a preset's own tables
 * instead. The unmanaged pointers stay in fields until Dispose frees them once.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.ExceptionServices;
using System.Security;

namespace WELLEVIK
{
	public partial class HDR : IDisposable
	{
		/// <summary>
		/// Image structure filled in by CreateHDR or CreateHDRFromFile through its address and
		/// released by DeleteHDR in Dispose.
		/// </summary>
		protected unsafe StructHDR *_StructHDR = null;
		
		/// <summary>
		/// Thumbnail buffer that UpdateThumnail and GetPresetBitmap render from; Dispose deletes
		/// it.
		/// </summary>
		internal unsafe BufferHDR *ThumbnailBuffer = null;
		
		/// <summary>
		/// View buffer for the visible region; it stays null until UpdateBuffer first allocates it,
		/// and it is reallocated whenever the view size changes.
		/// </summary>
		private unsafe BufferHDR *_BufferHDR = null;
		
		/// <summary>
		/// Points at the engine's status block; the constructors set its Abort flag to 0 before
		/// creating the image.
		/// </summary>
		protected unsafe StatusOperation *Status;
		
		/// <summary>
		/// Starts at (-1, -1), a size no real view has, so the first UpdateBuffer call always
		/// allocates a buffer.
		/// </summary>
		private Size _Size = new Size(-1, -1);
		
		/// <summary>
		/// Last view position and scale given to Update; comparing against them decides whether the
		/// white point and align points are recomputed.
		/// </summary>
		private Point _Position = new Point(-1, -1);
		
		private float _Scale;
		
		protected int _Resize = 1;

		private bool _Disposed;

		private static float[] _Table = new float[360];
		
        /// <summary>
        /// Builds the image from an existing engine buffer of the given width and height.
        /// </summary>
        public unsafe HDR(BufferHDR* buffer, int width, int height)
        {
            // The field's address is pinned so the engine can write the status pointer straight
            // into this.Status.
            fixed (StatusOperation** status = &this.Status)
            {
                HDREngine.GetStatusPointer(status);
            }
            (*this.Status).Abort = 0;
            // CreateHDR stores the new structure's pointer in _StructHDR through this pinned
            // address; the processor count is passed with it.
            fixed (StructHDR** structHDR = &this._StructHDR)
            {
                HDREngine.CreateHDR(buffer, width, height, structHDR, Environment.ProcessorCount);
            }
            // Runs only after _StructHDR has been filled.
            this.CreateThumbnail();
        }
 
        /// <summary>
        /// Same sequence as the other constructor, but the image is made by CreateHDRFromFile from
        /// an IntPtr buffer.
        /// </summary>
        public unsafe HDR(IntPtr buffer, int width, int height)
        {
            fixed (StatusOperation** status = &this.Status)
            {
                HDREngine.GetStatusPointer(status);
            }
            (*this.Status).Abort = 0;
            fixed (StructHDR** structHDR = &this._StructHDR)
            {
                HDREngine.CreateHDRFromFile(buffer, width, height, structHDR, Environment.ProcessorCount);
            }
            this.CreateThumbnail();
        }

        public Bitmap ThumbnailBitmap { get; private set; }

        /// <summary>
        /// Reads the dimensions from the unmanaged structure on each call.
        /// </summary>
        public unsafe Size Size
        {
            get
            {
                if (this._StructHDR != null)
                {
                    return new Size((*this._StructHDR).Width, (*this._StructHDR).Height);
                }

                 // Before the structure exists the size is reported as 0 by 0.
                 return new Size(0, 0);
            }
        }

        /// <summary>
        /// Reallocates the view buffer only when the size differs from the last one; the old buffer
        /// is deleted before the new one is created, so at most one view buffer exists at a time.
        /// </summary>
        private unsafe void UpdateBuffer(Size size)
        {
            // Same size means the current buffer is reused as is and its contents stay.
            if (this._Size == size)
            {
                return;
            }

            this._Size = size;
            fixed (BufferHDR** bufferHDR = &this._BufferHDR)
            {
                HDREngine.DeleteBufferHDR(bufferHDR);
                HDREngine.NewBufferHDR(bufferHDR, size.Width, size.Height);
            }
         }

        /// <summary>
        /// Reads a colour from the view buffer at (x, y) into three floats through pointers and
        /// wraps them in a ColorRGB; it uses whatever buffer the last Update left.
        /// </summary>
        public unsafe ColorRGB GetWhiteColor(int x, int y)
        {
            fixed (BufferHDR** bufferHDR = &this._BufferHDR)
            {
                float red;
                float green;
                float blue;

                HDREngine.GetWhiteColor(bufferHDR, x, y, &red, &green, &blue);
                ColorRGB color = new ColorRGB(red, green, blue);
                return color;
            }
		}

        /// <summary>
        /// Like GetWhiteColor, but the engine also receives the current white balance, lights white
        /// balance and hue settings from Parameters.Current, so the colour changes with those
        /// values.
        /// </summary>
        public unsafe ColorRGB GetColor(int x, int y)
        {
            fixed (BufferHDR** bufferHDR = &this._BufferHDR)
            {
				float red;
				float green;
				float blue;

				HDREngine.GetColor(bufferHDR, x, y, Parameters.Current.WhiteBalanceR, Parameters.Current.WhiteBalanceG, Parameters.Current.WhiteBalanceB, Parameters.Current.LightsWhiteBalanceR, Parameters.Current.LightsWhiteBalanceG, Parameters.Current.LightsWhiteBalanceB, Parameters.Current.ColorHue, Parameters.Current.ColorLightsHue, &red, &green, &blue);
                ColorRGB color = new ColorRGB(red, green, blue);
                return color;
            }
        }

        /// <summary>
        /// Renders the view at the given position, size and scale into bitmap, returns four
        /// engine-computed values through rpx, rpy, rsx and rsy, and then refreshes the thumbnail.
        /// </summary>
        public unsafe void Update(Bitmap bitmap, Point position, Size size, float scale,  ref int rpx, ref int rpy, ref int rsx, ref int rsy)
        {
            bool updateWhitePoint = true;
            // Align points are recomputed only on a scale change; for example, moving from scale 1
            // to 0.5 sets it, while a pan at scale 1 does not.
            bool updateAlignPoints = this._Scale != scale;

            // An unchanged size, position and scale clears both flags; any change, even a pan
            // alone, keeps updateWhitePoint true.
            if (this._Size == size && this._Position == position && this._Scale == scale)
            {
                updateWhitePoint = false;
                updateAlignPoints = false;
            }
            this._Position = position;
            this._Scale = scale;
            // Must come before UpdatePosition, because that call fills the buffer that
            // UpdateBuffer may just have replaced.
            this.UpdateBuffer(size);

            int px;
            int py;
            int sx;
            int sy;

            fixed (StructHDR** structHDR = &this._StructHDR)
            fixed (BufferHDR** bufferHDR = &this._BufferHDR)
            {
				// Places the view over the image and writes the four output values into locals
				// through their addresses.
				HDREngine.UpdatePosition(structHDR, position.X, position.Y, size.Width, size.Height, scale, bufferHDR, &px, &py, &sx, &sy, updateWhitePoint, updateAlignPoints, Environment.ProcessorCount);

				// Pins the eight static tables so their pointers stay valid while UpdateParameters
				// runs; the pointers must not be used after this block.
				fixed (float *
					bts = Parameters.SBrightnessTable,
					mts = Parameters.SMicrodetailsTable,
					sts = Parameters.SSaturationTable,
					hts = Parameters.SHueTable,
					blts = Parameters.SLightsBrightnessTable,
					mlts = Parameters.SLightsMicrodetailsTable,
					slts = Parameters.SLightsSaturationTable,
					hlts = Parameters.SLightsHueTable
				)
				{
					// The current settings are taken from Parameters.Current and their table
					// pointers are set to the pinned arrays before they reach the engine.
					ImageParameters parameters = Parameters.Current.ImageParameters;
					parameters.BrightnessTable = bts;
					parameters.MicrodetailsTable = mts;
					parameters.SaturationTable = sts;
					parameters.HueTable = hts;
					parameters.LightsBrightnessTable = blts;
					parameters.LightsMicrodetailsTable = mlts;
					parameters.LightsSaturationTable = slts;
					parameters.LightsHueTable = hlts;
					HDREngine.UpdateParameters(bufferHDR, parameters, Environment.ProcessorCount);
				}

				var unit = GraphicsUnit.Pixel;
                // Locks the whole bitmap as 24-bit RGB for writing; the stride is passed on
                // because GDI+ rows can be longer than three bytes times the width.
                var bitmapData = bitmap.LockBits(Rectangle.Round(bitmap.GetBounds(ref unit)), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                // The engine writes straight into the locked pixels, so the bits must stay locked
                // until this returns.
                HDREngine.UpdateBitmap(bufferHDR, (byte*)bitmapData.Scan0.ToPointer(), bitmapData.Stride, Environment.ProcessorCount);
                bitmap.UnlockBits(bitmapData);
            }
            // The results are copied to the ref parameters only after the engine has filled the
            // locals.
            rpx = px;
            rpy = py;
            rsx = sx;
            rsy = sy;
            // Keeps ThumbnailBitmap in step with the settings just applied to the view.
            this.UpdateThumnail();
        }

        /// <summary>
        /// Pushes the current settings and tables into the thumbnail buffer and writes it into
        /// ThumbnailBitmap; it follows the same pin, set, lock and write order as Update.
        /// </summary>
        public unsafe void UpdateThumnail()
        {
            fixed (BufferHDR** thumbnailBuffer = &this.ThumbnailBuffer)
            {
				// The pinned tables are the same static arrays Update uses, so the thumbnail
				// matches the view's settings.
				fixed (float *
					bts = Parameters.SBrightnessTable,
					mts = Parameters.SMicrodetailsTable,
					sts = Parameters.SSaturationTable,
					hts = Parameters.SHueTable,
					blts = Parameters.SLightsBrightnessTable,
					mlts = Parameters.SLightsMicrodetailsTable,
					slts = Parameters.SLightsSaturationTable,
					hlts = Parameters.SLightsHueTable
				)
				{
					ImageParameters parameters = Parameters.Current.ImageParameters;
					parameters.BrightnessTable = bts;
					parameters.MicrodetailsTable = mts;
					parameters.SaturationTable = sts;
					parameters.HueTable = hts;
					parameters.LightsBrightnessTable = blts;
					parameters.LightsMicrodetailsTable = mlts;
					parameters.LightsSaturationTable = slts;
					parameters.LightsHueTable = hlts;
					HDREngine.UpdateParameters(thumbnailBuffer, parameters, Environment.ProcessorCount);
				}
				var unit = GraphicsUnit.Pixel;
                // ThumbnailBitmap must already exist here; LockBits is called on it directly.
                var bitmapData = this.ThumbnailBitmap.LockBits(Rectangle.Round(this.ThumbnailBitmap.GetBounds(ref unit)), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                HDREngine.UpdateBitmap(thumbnailBuffer, (byte*)bitmapData.Scan0.ToPointer(), bitmapData.Stride, Environment.ProcessorCount);
                this.ThumbnailBitmap.UnlockBits(bitmapData);
            }
        }

        /// <summary>
        /// Renders a preview of a preset at thumbnail size into a new bitmap that the caller owns
        /// and must dispose.
        /// </summary>
        public unsafe Bitmap GetPresetBitmap(Parameters parameters)
        {
            var bitmap = new Bitmap(this.ThumbnailBitmap.Width, this.ThumbnailBitmap.Height);
            
            // Local 360-entry tables built from the preset's own control points, so the static
            // tables used by Update and UpdateThumnail stay untouched.
            var bts = new float[360];
            var mts = new float[360];
            var sts = new float[360];
            var hts = new float[360];
            var blts = new float[360];
            var mlts = new float[360];
            var slts = new float[360];
            var hlts = new float[360];
            
            // Each call fills one table from its point list; brightness, microdetails, saturation
            // and hue each have a normal and a lights version.
            ResamplingService.Resample(parameters.BrightnessPoints, bts);
            ResamplingService.Resample(parameters.LightsBrightnessPoints, blts);
            ResamplingService.Resample(parameters.MicrodetailsPoints, mts);
            ResamplingService.Resample(parameters.LightsMicrodetailsPoints, mlts);
            ResamplingService.Resample(parameters.SaturationPoints, sts);
            ResamplingService.Resample(parameters.LightsSaturationPoints, slts);
            ResamplingService.Resample(parameters.HuePoints, hts);
            ResamplingService.Resample(parameters.LightsHuePoints, hlts);
            
            // Uses the thumbnail buffer as the source, so the preview has the thumbnail's
            // resolution.
            fixed (BufferHDR** thumbnailBuffer = &this.ThumbnailBuffer)
            {
                fixed (float* bt = bts, mt = mts, st = sts, ht = hts, blt = blts, mlt = mlts, slt = slts, hlt = hlts)
                {
                    var imageParameters = parameters.ImageParameters;
                    imageParameters.BrightnessTable = bt;
                    imageParameters.MicrodetailsTable = mt;
                    imageParameters.SaturationTable = st;
                    imageParameters.HueTable = ht;
                    imageParameters.LightsBrightnessTable = blt;
                    imageParameters.LightsMicrodetailsTable = mlt;
                    imageParameters.LightsSaturationTable = slt;
                    imageParameters.LightsHueTable = hlt;
                    // Runs inside the fixed block because the table pointers point into the local
                    // arrays pinned above.
                    HDREngine.UpdateParameters(thumbnailBuffer, imageParameters, Environment.ProcessorCount);
                }
                var unit = GraphicsUnit.Pixel;
                // The new Bitmap is locked as 24-bit RGB, and the engine fills it using the stride
                // that LockBits reports.
                var bitmapData = bitmap.LockBits(Rectangle.Round(bitmap.GetBounds(ref unit)), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                HDREngine.UpdateBitmap(thumbnailBuffer, (byte*)bitmapData.Scan0.ToPointer(), bitmapData.Stride, Environment.ProcessorCount);
                bitmap.UnlockBits(bitmapData);
            }
            return bitmap;
        }
        
        /// <summary>
        /// Frees everything and tells the GC that no finalization is needed.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the unmanaged buffers and structure once; the managed ThumbnailBitmap is
        /// disposed only when called with disposing set to true.
        /// </summary>
        private unsafe void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing.
            if(!this._Disposed)
            {
                if(disposing && this.ThumbnailBitmap != null)
                {
                    this.ThumbnailBitmap.Dispose();
                }
                // The buffers are deleted before DeleteHDR frees the image structure: first the
                // thumbnail buffer, then the view buffer.
                fixed (BufferHDR** thumbnailBuffer = &this.ThumbnailBuffer)
                {
                    HDREngine.DeleteBufferHDR(thumbnailBuffer);
                }
                fixed (BufferHDR** bufferHDR = &this._BufferHDR)
                {
                    HDREngine.DeleteBufferHDR(bufferHDR);
                }
                fixed (StructHDR** structHDR = &this._StructHDR)
                {
                    HDREngine.DeleteHDR(structHDR);
                }
                this._Disposed = true;
            }
        }
	}
}
