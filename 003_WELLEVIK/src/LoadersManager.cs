using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace WELLEVIK
{
  /// <summary>
  /// One image of a loader: a raw file can give a loader two images, the second selected by Over.
  /// </summary>
  public class LoaderPair
  {
    public LoaderPair(Loader loader, SelectedImage selectedImage)
    {
      Loader = loader;
      SelectedImage = selectedImage;
    }

    public Loader Loader { get; private set; }
    public SelectedImage SelectedImage { get; private set; }

    public float Average { get { return Loader.ImageData.Average[(int)SelectedImage]; } }

    public void CopyImageTo(string fileName)
    {
      Loader.CopyImageTo(fileName, SelectedImage);
    }
  }

  /// <summary>
  /// The loader.exe processes of one merge, a Loader a file.
  /// </summary>
  public unsafe class LoadersManager : IEnumerable<LoaderPair>, IDisposable
  {
    List<Loader> _Files = new List<Loader>();
    IProgress _Progress;
    StatusOperation* _Status;

    public LoadersManager(IEnumerable<string> files, ColorSpace rawColorSpace, IProgress progress)
    {
      _Progress = progress;
      fixed (StatusOperation** status = &_Status)
        HDREngine.GetStatusPointer(status);

      Loaders = new List<LoaderPair>();
      foreach (string file in files)
      {
        var loader = new Loader(file, rawColorSpace);
        _Files.Add(loader);
        Loaders.Add(new LoaderPair(loader, SelectedImage.Default));
      }
      Status = OperationStatus.Success;
    }

    public List<LoaderPair> Loaders { get; private set; }
    public int Count { get { return Loaders.Count; } }
    public OperationStatus Status { get; private set; }

    ImageData First { get { return _Files[0].ImageData; } }
    public ImageType ImageType { get { return First.ImageType; } }
    public ImageType LoadImageType { get { return First.LoadImageType; } }
    public byte[] ColorProfile { get { return First.ColorProfile; } }
    public Exif Exif { get { return First.Exif; } }
    public int Width { get { return First.Width; } }
    public int Height { get { return First.Height; } }

    void CheckStatus()
    {
      foreach (Loader loader in _Files)
        if (loader.Status == OperationStatus.Error)
          Status = OperationStatus.Break;
    }

    public void LoadImages()
    {
      foreach (Loader loader in _Files)
      {
        Loader current = loader;
        current.Thread = new Thread(() =>
        {
          current.LoadImage();
          lock (_Progress)
            _Progress.Increase();
        });
        current.Thread.Start();
      }
      foreach (Loader loader in _Files)
        loader.Thread.Join();

      CheckStatus();
      if (Status != OperationStatus.Success) return;

      foreach (Loader loader in _Files)
        if (loader.ImageData.ImagesCount == 2)
          Loaders.Add(new LoaderPair(loader, SelectedImage.Over));
    }

    public void Resize(int scale)
    {
      foreach (Loader loader in _Files)
        loader.ResizeImage(scale);
      CheckStatus();
    }

    public bool CheckSize()
    {
      foreach (Loader loader in _Files)
        if (loader.ImageData.Width != Width || loader.ImageData.Height != Height)
          return false;
      return true;
    }

    /// <summary>
    /// Darkest first. Alignment and deghosting take the middle exposure as their reference, and
    /// the merge chains each exposure's scale from the one before it.
    /// </summary>
    public void Sort()
    {
      Loaders.Sort((p1, p2) => p1.Average.CompareTo(p2.Average));
    }

    LoaderPair Reference { get { return Loaders[Count / 2]; } }

    /// <summary>
    /// Moves every other loader's images onto the reference. The second image of a raw file
    /// comes from the same shot, so its loader is moved once, with its first image.
    /// </summary>
    public void Align()
    {
      using (var reference = new MapBuffer(Width, Height))
      using (var buffer = new MapBuffer(Width, Height))
      {
        Reference.Loader.CopyImageYTo(reference.FileName, Reference.SelectedImage);
        foreach (LoaderPair pair in Loaders)
        {
          if (_Status->Abort != 0 || pair.Loader == Reference.Loader || pair.SelectedImage != SelectedImage.Default) continue;

          pair.Loader.CopyImageYTo(buffer.FileName, pair.SelectedImage);
          Coordinates coordinates;
          HDREngine.Align(reference.Pointer, buffer.Pointer, &coordinates, Environment.ProcessorCount);
          pair.Loader.Coordinates = coordinates;
          pair.Loader.RotateImage();
        }
      }
      CheckStatus();
    }

    /// <summary>
    /// Each other image takes the reference's pixels, at its own exposure, where it shows
    /// something that moved.
    /// </summary>
    public void Deghosting()
    {
      using (var reference = new MapBuffer(Width, Height))
      using (var buffer = new MapBuffer(Width, Height))
      {
        LoaderPair first = Reference;
        first.Loader.CopyImageToUS(reference.FileName, first.SelectedImage);
        foreach (LoaderPair pair in Loaders)
        {
          if (_Status->Abort != 0 || pair == first) continue;

          pair.Loader.CopyImageToUS(buffer.FileName, pair.SelectedImage);
          HDREngine.Deghosting(reference.Pointer, buffer.Pointer, Environment.ProcessorCount);
          pair.Loader.CopyImageFromUS(buffer.FileName, pair.SelectedImage);
        }
      }
      CheckStatus();
    }

    public IEnumerator<LoaderPair> GetEnumerator()
    {
      return Loaders.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public void Dispose()
    {
      foreach (Loader loader in _Files)
        loader.Dispose();
    }
  }
}
