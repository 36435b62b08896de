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
		/// Fills thumbnailBuffer with a small copy of the whole image, at most ThumbnailSize on its
		/// longest side, and gives a bitmap of that size in place of old.
		/// </summary>
		internal static unsafe Bitmap NewThumbnail(StructHDR* structHDR, BufferHDR** thumbnailBuffer, Bitmap old)
		{
			int width = structHDR->Width;
			int height = structHDR->Height;
			float scale = Math.Min(1f, (float)ThumbnailSize / Math.Max(width, height));
			int thumbnailWidth = Math.Max(1, (int)(width * scale));
			int thumbnailHeight = Math.Max(1, (int)(height * scale));

			HDREngine.DeleteBufferHDR(thumbnailBuffer);
			HDREngine.NewBufferHDR(thumbnailBuffer, thumbnailWidth, thumbnailHeight);
			HDREngine.CreateThumbnail(&structHDR->Buffer, width, height, thumbnailBuffer, thumbnailWidth, thumbnailHeight, Environment.ProcessorCount);
			if (old != null)
			{
				old.Dispose();
			}
			return new Bitmap(thumbnailWidth, thumbnailHeight, PixelFormat.Format24bppRgb);
		}

		/// <summary>
		/// Makes ThumbnailBuffer and ThumbnailBitmap, and renders it with Parameters.Current.
		/// </summary>
		private unsafe void CreateThumbnail()
		{
			fixed (BufferHDR** thumbnailBuffer = &this.ThumbnailBuffer)
			{
				this.ThumbnailBitmap = NewThumbnail(this._StructHDR, thumbnailBuffer, this.ThumbnailBitmap);
			}
			this.UpdateThumnail();
		}
	}
}
