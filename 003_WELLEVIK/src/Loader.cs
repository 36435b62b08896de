/*
 * Runs a separate helper process, loader.exe in Program.Path, and drives it with BinaryFormatter
 * messages over its redirected standard input and output. Each command is serialized to the
 * child's input and answered by an OperationStatus, and commands that change the image then also
 * read back an ImageData. Status is shared state: once it is Error, Send does nothing, Receive
 * returns a fallback object, and every failure path kills the child. LoadImage must be called
 * first because it starts the process, and Dispose kills it.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace WELLEVIK
{
  public class Loader : IDisposable
  {
    string FileName;
    ColorSpace RAWColorSpace;
    BinaryFormatter _Formatter = new BinaryFormatter();
    /// <summary>
    /// Child process started by LoadImage; it is null before that and again after KillProcess.
    /// </summary>
    Process _Process;
    public Thread Thread;
    /// <summary>
    /// Sent with RotateImage, so callers set it before calling that method.
    /// </summary>
    public Coordinates Coordinates;

    public Loader(string fileName, ColorSpace rawColorSpace)
    {
      FileName = fileName;
      // A placeholder of type Undefined, so ImageData is never null even when no load succeeds.
      ImageData = new ImageData { ImageType = ImageType.Undefined };
      Status = OperationStatus.Success;
      RAWColorSpace = rawColorSpace;
    }

    public OperationStatus Status { get; private set; }
    public ImageData ImageData { get; private set; }

    /// <summary>
    /// Kill can throw if the child has already exited; the empty catch lets Dispose and the reset
    /// still run, and the reset makes later calls do nothing.
    /// </summary>
    void KillProcess()
    {
      if (_Process != null)
      {
        try
        {
          _Process.Kill();
        }
        catch { }

        _Process.Dispose();
        _Process = null;
      }
    }

    /// <summary>
    /// Every command is answered by a status that overwrites Status, so an Error reported by the
    /// child blocks all later sends just as a broken pipe does.
    /// </summary>
    void Send<T>(T data)
    {
      if (Status == OperationStatus.Error) return;

      try
      {
        _Formatter.Serialize(_Process.StandardInput.BaseStream, data);
        Status = Receive<OperationStatus>();
      }
      catch
      {
        Status = OperationStatus.Error;
        KillProcess();
      }
    }

    /// <summary>
    /// The fallback gives a reference-type T a new T() instead of null, while a value type gets its
    /// default, so callers can use the result without a null check.
    /// </summary>
    T Receive<T>() where T : new()
    {
      if (Status == OperationStatus.Success)
      {
        try
        {
          return (T)_Formatter.Deserialize(_Process.StandardOutput.BaseStream);
        }
        catch
        {
          Status = OperationStatus.Error;
          KillProcess();
        }
      }

      return (default(T) != null) ? default(T) : new T();
    }

    public void LoadImage()
    {
      try
      {
        _Process = new Process();
        _Process.StartInfo.FileName = Program.Path + "\\loader.exe";
        // The quoted file name lets paths with spaces arrive as one argument, and the child also
        // gets this process's id.
        _Process.StartInfo.Arguments = "\"" + FileName + "\" " + Process.GetCurrentProcess().Id; 
        _Process.StartInfo.UseShellExecute = false;
        _Process.StartInfo.RedirectStandardInput = true;
        _Process.StartInfo.RedirectStandardOutput = true;
        _Process.StartInfo.RedirectStandardError = true;
        _Process.StartInfo.CreateNoWindow = true;
        _Process.StartInfo.WorkingDirectory = Program.Path;

        _Process.Start();
        // PriorityClass can only be set on a running process, so it must come after Start.
        _Process.PriorityClass = ProcessPriorityClass.BelowNormal;
  
        // Send reads the status reply first; ImageData is only read when that reply was Success.
        Send(new CommandData { Command = LoaderCommand.LoadImage, RAWColorSpace = RAWColorSpace });
        if (Status == OperationStatus.Success)
          ImageData = Receive<ImageData>();
      }
      catch
      {
        Status = OperationStatus.Error;
        KillProcess();
      }
    }

    /// <summary>
    /// The scale is forwarded as is, and the ImageData sent back replaces the current one.
    /// </summary>
    public void ResizeImage(int scale)
    {
      Send(new CommandData { Command = LoaderCommand.ResizeImage, Scale = scale });
      if (Status == OperationStatus.Success)
        ImageData = Receive<ImageData>();
    }

    public void RotateImage()
    {
      Send(new CommandData { Command = LoaderCommand.RotateImage, Coordinates = Coordinates });
      if (Status == OperationStatus.Success)
        ImageData = Receive<ImageData>();
    }

    /// <summary>
    /// These copy commands read only the status reply; no image data comes back, so ImageData stays
    /// as it was.
    /// </summary>
    public void CopyImageTo(string fileName, SelectedImage selectedImage)
    {
      Send(new CommandData { Command = LoaderCommand.CopyImageTo, FileName = fileName, SelectedImage = selectedImage });
    }

    public void CopyImageFrom(string fileName, SelectedImage selectedImage)
    {
      Send(new CommandData { Command = LoaderCommand.CopyImageFrom, FileName = fileName, SelectedImage = selectedImage });
    }

    public void CopyImageToUS(string fileName, SelectedImage selectedImage)
    {
      Send(new CommandData { Command = LoaderCommand.CopyImageToUS, FileName = fileName, SelectedImage = selectedImage });
    }

    public void CopyImageFromUS(string fileName, SelectedImage selectedImage)
    {
      Send(new CommandData { Command = LoaderCommand.CopyImageFromUS, FileName = fileName, SelectedImage = selectedImage });
    }

    public void CopyImageYTo(string fileName, SelectedImage selectedImage)
    {
      Send(new CommandData { Command = LoaderCommand.CopyImageYTo, FileName = fileName, SelectedImage = selectedImage });
    }

    public void CopyImageYFrom(string fileName, SelectedImage selectedImage)
    {
      Send(new CommandData { Command = LoaderCommand.CopyImageYFrom, FileName = fileName, SelectedImage = selectedImage });
    }

    #region IDisposable Members

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    bool _Disposed;
    /// <summary>
    /// Only the disposing path kills the child, and the flag turns repeat calls into no-ops.
    /// </summary>
    void Dispose(bool disposing)
    {
      if (!this._Disposed)
      {
        if (disposing)
        {
          KillProcess();
        }

        _Disposed = true;
      }
    }

    #endregion
  }
}
