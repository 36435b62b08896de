using System;
using System.Collections.Generic;

namespace WELLEVIK
{
    /// <summary>
    /// A command sent with BinaryFormatter to loader.exe (Load, Resize, Rotate and the copies) or
    /// to a -slave process (GenerateHDR, GetHDRImage, Rotate, Save, Ping, Quit).
    /// </summary>
    [Serializable]
    public class CommandData
    {
        public LoaderCommand Command;
        public ColorSpace RAWColorSpace;
        public int Scale;
        public Coordinates Coordinates;
        public string FileName;
        public SelectedImage SelectedImage;
        public List<string> FileNames;
        public bool Align;
        public bool Deghosting;
        public bool Panorama;
        public Rotate Rotate;
        public ImageType ImageType;
        public int Quality;
        public bool ConvertProfile;
        /// <summary>
        /// Parameters.ToArray of the look to save with.
        /// </summary>
        public byte[] Parameters;
    }

    /// <summary>
    /// What loader.exe answers about the image it holds.
    /// </summary>
    [Serializable]
    public class ImageData
    {
        public ImageType ImageType;
        public ImageType LoadImageType;
        public int Width;
        public int Height;
        /// <summary>
        /// 2 when a raw file gave a second image.
        /// </summary>
        public int ImagesCount;
        /// <summary>
        /// Mean brightness of the first and the second image.
        /// </summary>
        public float[] Average = new float[2];
        public byte[] ColorProfile;
        public Exif Exif;
    }

    /// <summary>
    /// The progress of GenerateHDR that a -slave process streams until Completed, then the result.
    /// </summary>
    [Serializable]
    public class StatusData
    {
        public OperationStatus Status;
        public bool Completed;
        public int Width;
        public int Height;
        public ImageType ImageType;
        public ImageType LoadImageType;
        public byte[] ColorProfile;
        public byte[] Parameters;
        public int Version;
        public string Operation;
        public int MaxValue;
        public int Value;
        public string ErrorMessage;
    }

    /// <summary>
    /// Names the shared HDR image that a -slave process made for its parent.
    /// </summary>
    [Serializable]
    public class HDRFile
    {
        public string FileName;
        public OperationStatus Status;
        public int Width;
        public int Height;
    }

    [Serializable]
    public class SaveStatus
    {
        public OperationStatus Status;
        public string Message;
    }
}
