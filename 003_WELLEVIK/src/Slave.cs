/*
 * Serves the helper side of the pipe: commands arrive as BinaryFormatter objects on standard input
 * and replies go to standard output. Messenger loops while Status is Success and dispatches each
 * CommandData; Quit returns, while an unknown command or a thrown exception gets an Error reply.
 * GenerateHDR builds an HDRManager on a worker thread while the calling thread streams the shared
 * StatusData every 10 ms, and SlaveProgress fills that object under a lock on itself. The
 * resulting _HDR persists between commands, so GetHDRImage, Rotate and Save act on the last
 * generated image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace WELLEVIK
{
  class Slave
  {
    public Slave()
    {
      Status = OperationStatus.Success;
    }

    public OperationStatus Status { get; private set; }

    Stream _Input = Console.OpenStandardInput();
    Stream _Output = Console.OpenStandardOutput();

    HDRManager _HDR;
    BinaryFormatter _Formatter = new BinaryFormatter();
    /// <summary>
    /// Holds the message of the last exception caught in Save, passed on in the SaveStatus reply.
    /// </summary>
    string _Message;
    StatusData _StatusData = new StatusData();

    /// <summary>
    /// Engine file handle written by GetHDRImage or Rotate and closed in Messenger once the parent
    /// has answered.
    /// </summary>
    IntPtr _HDRFile = IntPtr.Zero;

    /// <summary>
    /// Write errors are swallowed and Status is left unchanged, so a broken output does not throw
    /// into the command loop.
    /// </summary>
    void Send<T>(T data)
    {
      try { _Formatter.Serialize(_Output, data); }
      catch { }
    }
    T Receive<T>() where T : new()
    {
      if (Status == OperationStatus.Success)
      {
        try { return (T)_Formatter.Deserialize(_Input); }
        // A closed or broken input brings no more commands, which ends the messenger.
        catch { Status = OperationStatus.Error; }
      }

      return (default(T) != null) ? default(T) : new T();
    }

    public void Messenger()
    {
      while (Status == OperationStatus.Success)
      {
        try
        {
          string name;
          // Blocks until the parent writes the next command; a failed read sets Error, which ends
          // the loop after this pass.
          var command = Receive<CommandData>();
          switch (command.Command)
          {
            case LoaderCommand.GenerateHDR:
              GenerateHDR(command.FileNames, command.Scale, command.Align, command.Deghosting, command.Panorama, command.RAWColorSpace);
              break;

            case LoaderCommand.GetHDRImage:
              name = GetHDRImage();
              // The reply carries the file name and image size; the handle stays open until the
              // parent's status answer arrives, and only then is it closed.
              Send<HDRFile>(new HDRFile { FileName = name, Status = Status, Width = _HDR.Size.Width, Height = _HDR.Size.Height });
              Receive<OperationStatus>();
              HDREngine.CloseHDRFile(_HDRFile);
              break;

            case LoaderCommand.Rotate:
              name = Rotate(command.Rotate);
              Send<HDRFile>(new HDRFile { FileName = name, Status = Status, Width = _HDR.Size.Width, Height = _HDR.Size.Height });
              Receive<OperationStatus>();
              HDREngine.CloseHDRFile(_HDRFile);
              break;

            case LoaderCommand.Save:
              // A false result sends the exception message along with Error; success sends a bare
              // Success.
              if (!Save(command.FileName, command.ImageType, command.Quality, command.ConvertProfile, Parameters.FromArray(command.Parameters)))
              {
                Send(new SaveStatus { Status = OperationStatus.Error, Message = _Message });
              }
              else
              {
                Send(new SaveStatus { Status = OperationStatus.Success });
              }
              break;

            case LoaderCommand.Ping:
              Send(OperationStatus.Error);
              break;

            case LoaderCommand.Quit:
              return;

            default:
              Send(OperationStatus.Error);
              break;
          }
        }
        catch
        {
          Send(OperationStatus.Error);
        }
      }
    }

    unsafe void GenerateHDR(List<string> files, int scale, bool align, bool deghosting, bool panorama, ColorSpace rawColorSpace)
    {
      StatusOperation* p = null;
      HDREngine.GetStatusPointer(&p);

      var progress = new SlaveProgress(_StatusData);
      // The worker does the slow build, so this thread stays free to report progress until it
      // finishes.
      var thread = new Thread(() =>
      {
        try
        {
          // Sorts in place by name, so the order the caller listed the files in does not matter.
          files.Sort();

          // A single input has nothing to align with, so alignment is forced off.
          if (files.Count == 1)
          {
            align = false;
          }

          if (_HDR != null)
            _HDR.Dispose();
          _HDR = new HDRManager(files, scale, align, deghosting, panorama, rawColorSpace);
        
          // A failed build is disposed and nulled, and the throw below sends that case into the
          // catch, which records Error.
          if (!_HDR.GenerateHDR(progress))
          {
            _HDR.Dispose();
            _HDR = null;
          }
          
          if (_HDR == null)
            throw new Exception();
        }
        catch
        {
          if (_HDR != null)
            _HDR.Dispose();
          _HDR = null;
          _StatusData.Status = OperationStatus.Error;
        }
      });

      thread.Start();

      // The lock is on the same SlaveProgress instance its methods lock on, so each snapshot holds
      // a consistent label, maximum and value.
      while (thread.IsAlive)
      {
        lock (progress)
          Send(_StatusData);
        
        Thread.Sleep(10);
      }

      // Status becomes whatever the worker left in _StatusData.Status, which its catch sets to
      // Error on any failure.
      Status = _StatusData.Status;

      // The last message is flagged Completed and, on success, also carries the size, types,
      // profile, parameters and version of the result.
      _StatusData.Completed = true;

      if (Status == OperationStatus.Success)
      {
        _StatusData.Width = _HDR.Size.Width;
        _StatusData.Height = _HDR.Size.Height;
        _StatusData.ImageType = _HDR.ImageType;
        _StatusData.LoadImageType = _HDR.LoadImageType;
        _StatusData.ColorProfile = _HDR.ColorProfile;
        _StatusData.Parameters = _HDR.DParameters;
        _StatusData.Version = _HDR.Version;
      }
  
      Send(_StatusData);
    }

    #region GetHDRImage

    public string GetHDRImage()
    {
      // The name is "0" plus a new GUID, so each call gets a fresh file; it is returned even on
      // failure, and Status tells whether it is valid.
      var file = "0" + Guid.NewGuid();
      if (Status == OperationStatus.Success)
      {
        if (_HDR != null)
        {
          try
          {
            _HDRFile = HDREngine.CreateHDRFile(file, _HDR.Size.Width, _HDR.Size.Height);
            _HDR.CopyTo(_HDRFile);
          }
          catch { Status = OperationStatus.Error; }
        }
        else
        {
          Status = OperationStatus.Error;
        }
      }

      return file;
    }

    #endregion

    #region Rotate

    public string Rotate(Rotate rotate)
    {
      var file = "0" + Guid.NewGuid();
      if (Status == OperationStatus.Success)
      {
        if (_HDR != null)
        {
          try
          {
            // The HDR is rotated in place, and the size is read again afterwards because rotation
            // can change it.
            _HDR.Rotate(rotate);
            _StatusData.Width = _HDR.Size.Width;
            _StatusData.Height = _HDR.Size.Height;
          
            _HDRFile = HDREngine.CreateHDRFile(file, _HDR.Size.Width, _HDR.Size.Height);
            _HDR.CopyTo(_HDRFile);
          }
          catch { Status = OperationStatus.Error; }
        }
        else
        {
          Status = OperationStatus.Error;
        }
      }

      return file;
    }
    #endregion

    #region Save

    /// <summary>
    /// Applies the parameters globally first, then writes by type; every exception, including one
    /// for an unknown type, becomes false with its message kept in _Message.
    /// </summary>
    public bool Save(string fileName, ImageType imageType, int quality, bool convertProfile, Parameters parameters)
    {
      if (Status == OperationStatus.Error) return false;

      Parameters.SetValues(parameters);

      try
      {
        switch (imageType)
        {
          case ImageType.Jpeg:
            _HDR.SaveJpeg(fileName, quality, convertProfile, parameters);
            break;

          case ImageType.Tiff8:
            _HDR.SaveTiff8(fileName, convertProfile, parameters);
            break;

          case ImageType.Tiff16:
            _HDR.SaveTiff16(fileName, convertProfile, parameters);
            break;

          case ImageType.BRIVAVIK:
            _HDR.SaveBRIVAVIK(fileName, parameters);
            break;

          default:
            throw new Exception("Undefined image type.");
        }
      }
      catch (Exception ex)
      {
        _Message = ex.Message;
        return false;
      }

      return true;
    }
    #endregion
  }
}
