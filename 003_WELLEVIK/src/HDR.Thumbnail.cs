using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace WELLEVIK
{
	public partial class HDR
	{
		/// <summary>
		/// The longest side of the thumbnail, in pixels.
		/// </summary>
		public const int ThumbnailSize = 200;

		/// <summary>
		/// Makes ThumbnailBuffer, a small copy of the whole image, and ThumbnailBitmap, and renders
		/// it with Parameters.Current.
		/// </summary>
		private unsafe void CreateThumbnail()
		{
			int width = this._StructHDR->Width;
			int height = this._StructHDR->Height;
			float scale = Math.Min(1f, (float)ThumbnailSize / Math.Max(width, height));
			int thumbnailWidth = Math.Max(1, (int)(width * scale));
			int thumbnailHeight = Math.Max(1, (int)(height * scale));

			fixed (BufferHDR** thumbnailBuffer = &this.ThumbnailBuffer)
			{
				HDREngine.DeleteBufferHDR(thumbnailBuffer);
				HDREngine.NewBufferHDR(thumbnailBuffer, thumbnailWidth, thumbnailHeight);
				HDREngine.CreateThumbnail(&this._StructHDR->Buffer, width, height, thumbnailBuffer, thumbnailWidth, thumbnailHeight, Environment.ProcessorCount);
			}
			if (this.ThumbnailBitmap != null)
			{
				this.ThumbnailBitmap.Dispose();
			}
			this.ThumbnailBitmap = new Bitmap(thumbnailWidth, thumbnailHeight, PixelFormat.Format24bppRgb);
			this.UpdateThumnail();
		}
	}
}
