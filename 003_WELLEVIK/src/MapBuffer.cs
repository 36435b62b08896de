using System;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace WELLEVIK
{
  /// <summary>
  /// Pixels handed between this process and a loader.exe process. It is backed by a file that
  /// both map: the loader is told FileName and writes there, and Pointer is where the engine
  /// reads the same bytes here. The engine writes a header of two ints (width, height) and then
  /// at most three floats a pixel, so that is the size it is made with.
  /// </summary>
  public class MapBuffer : IDisposable
  {
    MemoryMappedFile _File;
    MemoryMappedViewAccessor _View;

    public unsafe MapBuffer(int width, int height)
    {
      FileName = Path.Combine(Path.GetTempPath(), "0" + Guid.NewGuid());
      // The loader opens the file too, so it is shared for reading and writing.
      var stream = new FileStream(FileName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
      stream.SetLength(8 + (long)width * height * 12);
      _File = MemoryMappedFile.CreateFromFile(stream, null, stream.Length, MemoryMappedFileAccess.ReadWrite,
        null, HandleInheritability.None, false);
      _View = _File.CreateViewAccessor();

      byte* pointer = null;
      _View.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
      Pointer = (IntPtr)pointer;
    }

    public string FileName { get; private set; }
    public IntPtr Pointer { get; private set; }

    public void Dispose()
    {
      if (_View == null) return;

      _View.SafeMemoryMappedViewHandle.ReleasePointer();
      _View.Dispose();
      _File.Dispose();
      _View = null;
      Pointer = IntPtr.Zero;
      File.Delete(FileName);
    }
  }
}
