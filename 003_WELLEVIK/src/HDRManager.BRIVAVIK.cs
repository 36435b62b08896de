/*
 * Saves an HDR image as a zip of named entries and loads it back. The small entries come first and
 * are read whole into memory on load. The data entry comes last and is streamed block by block
 * between pinned byte buffers and the engine's HDR buffer. The header's signature and version
 * reject a foreign or differently versioned file before any buffer is made. Load depends on the
 * order that save writes in, because it stops at the data entry. Load ends by building the
 * engine's image from the filled buffer, and it reports any failure through Status->Abort instead
 * of throwing.
 */
using System;
using System.Drawing;
using System.IO;
using BRIVAVIK_FILE;
using ICSharpCode.SharpZipLib.Zip;

namespace BRIVAVIK_FILE
{
    /// <summary>
    /// The first entry of a .brivavik file: what is needed to rebuild the image before its data.
    /// </summary>
    public class Header
    {
        public const string Signature = "BRIVAVIK";
        public const int FormatVersion = 1;

        public int Width;
        public int Height;
        public WELLEVIK.ImageType ImageType;
        public WELLEVIK.ImageType LoadImageType;

        /// <summary>
        /// BinaryWriter writes the signature with a length prefix, then each int as four
        /// little-endian bytes: the string, then five ints, which FromArray must read in the same
        /// order.
        /// </summary>
        public byte[] ToArray()
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Signature);
                writer.Write(FormatVersion);
                writer.Write(Width);
                writer.Write(Height);
                writer.Write((int)ImageType);
                writer.Write((int)LoadImageType);
                // Flushes while the writer is still open, so the array taken from the stream holds
                // every field.
                writer.Flush();
                return stream.ToArray();
            }
        }

        public static Header FromArray(byte[] bytes)
        {
            using (var reader = new BinaryReader(new MemoryStream(bytes)))
            {
                // The version is read only when the signature matches; a short array throws from
                // the reads themselves, so callers must expect exceptions other than
                // InvalidDataException too.
                if (reader.ReadString() != Signature || reader.ReadInt32() != FormatVersion)
                    throw new InvalidDataException();

                var header = new Header { Width = reader.ReadInt32(), Height = reader.ReadInt32() };
                header.ImageType = (WELLEVIK.ImageType)reader.ReadInt32();
                header.LoadImageType = (WELLEVIK.ImageType)reader.ReadInt32();
                // Sizes are checked only after every field is read, and the two image types are
                // cast with no range check, so any int passes for them.
                if (header.Width <= 0 || header.Height <= 0)
                    throw new InvalidDataException();
                return header;
            }
        }
    }
}

namespace WELLEVIK
{
    /// <summary>
    /// The thumbnail, and the .brivavik project file: a zip of the header, the parameters, the
    /// colour profile, the Exif and then the data entry, which holds the image's PointHDR fields
    /// in six blocks, each as four compressed parts with their lengths.
    /// </summary>
    public unsafe partial class HDRManager
    {
        /// <summary>
        /// These names are the keys that the load loop switches on; an entry whose name matches
        /// none of them is read and dropped.
        /// </summary>
        private const string HeaderEntry = "header";
        private const string ParametersEntry = "parameters";
        private const string ProfileEntry = "profile";
        private const string ExifEntry = "exif";
        private const string DataEntry = "data";

        private unsafe void CreateThumbnail()
        {
            fixed (BufferHDR** thumbnailBuffer = &ThumbnailBuffer)
                ThumbnailBitmap = HDR.NewThumbnail(_StructHDR, thumbnailBuffer, ThumbnailBitmap);
            UpdateThumnail();
        }

        /// <summary>
        /// A null array writes no entry at all, so a missing profile or Exif leaves that entry out
        /// of the file, and loading such a file leaves the matching field as it was.
        /// </summary>
        private static void WriteEntry(ZipOutputStream zip, string name, byte[] bytes)
        {
            if (bytes == null)
                return;

            zip.PutNextEntry(new ZipEntry(name));
            zip.Write(bytes, 0, bytes.Length);
        }

        public unsafe void SaveBRIVAVIK(string fileName, Parameters parameters)
        {
            // Four bytes a pixel: for 100 by 50, block is 20000 and size is 5000, and size2 is
            // 20000 - 3 * 5000 = 5000; block is always a multiple of four, so size2 equals size.
            int block = Size.Width * Size.Height * 4;
            var state = new CompressionState
            {
                Owner = this,
                buffer1 = new byte[block],
                buffer2 = new byte[block],
                size = block / 4,
                size2 = block - 3 * (block / 4)
            };

            using (var zip = new ZipOutputStream(File.Create(fileName)))
            {
                // The compression steps write through this stream, so it is set before any data is
                // written.
                state.oZipStream = zip;

                // Every entry the load needs must come before the data entry, because the load
                // stops reading entries there.
                WriteEntry(zip, HeaderEntry, new Header { Width = Size.Width, Height = Size.Height, ImageType = ImageType, LoadImageType = LoadImageType }.ToArray());
                WriteEntry(zip, ParametersEntry, parameters.ToArray());
                WriteEntry(zip, ProfileEntry, ColorProfile);
                WriteEntry(zip, ExifEntry, Exif == null ? null : Exif.ToArray());

                zip.PutNextEntry(new ZipEntry(DataEntry));
                // The buffers are pinned so the raw pointers held by job stay valid through all
                // six steps; they must not be used after this block.
                fixed (byte* data1 = state.buffer1, data2 = state.buffer2)
                {
                    var job = new CompressionJob { State = state, Pointers = new OutputDataPointers { data1 = data1, data2 = data2 } };

                    // Reading a chunk and writing a set alternate in this fixed order, and the
                    // load reads the data entry back in its own fixed six steps, so a change here
                    // must be matched there.
                    job.ReadBrivavikChunk1();
                    state.WriteSet2();
                    job.ReadBrivavikChunk2();
                    state.WriteSet1();
                    job.ReadBrivavikChunk3();
                    state.WriteSet4();
                    job.ReadBrivavikChunk4();
                    state.WriteSet3();
                    job.ReadBrivavikChunk5();
                    state.WriteSet6();
                    job.ReadBrivavikChunk6();
                    state.WriteSet5();
                }
                // Completes the zip before the using closes the file beneath it.
                zip.Finish();
            }
        }

        /// <summary>
        /// Fills _BufferHDR block by block and builds the image from it; progress gets a step for
        /// the header and one a block. A file that can't be read sets Abort.
        /// </summary>
        private unsafe void LoadBRIVAVIK(string file, IProgress progress)
        {
            try
            {
                using (var zip = new ZipInputStream(File.OpenRead(file)))
                {
                    Header header = null;
                    ZipEntry entry;
                    // Each entry before the data entry is copied whole into memory. The loop stops
                    // with the zip positioned at the start of the data entry, which the reader
                    // below then consumes.
                    while ((entry = zip.GetNextEntry()) != null && entry.Name != DataEntry)
                    {
                        var bytes = new MemoryStream();
                        zip.CopyTo(bytes);
                        switch (entry.Name)
                        {
                            case HeaderEntry: header = Header.FromArray(bytes.ToArray()); break;
                            case ParametersEntry: DParameters = bytes.ToArray(); break;
                            case ProfileEntry: ColorProfile = bytes.ToArray(); break;
                            case ExifEntry: Exif = Exif.FromArray(bytes.ToArray()); break;
                        }
                    }
                    // A file without a header or without a data entry fails here, but parameters,
                    // profile or Exif already read stay set.
                    if (header == null || entry == null)
                        throw new InvalidDataException();

                    ImageType = header.ImageType;
                    LoadImageType = header.LoadImageType;
                    // On success there are seven progress steps: one for the header and one after
                    // each of the six blocks.
                    progress.Increase();

                    // The sizes come from the header, not the current image; 100 by 50 gives block
                    // 20000 and equal parts of 5000.
                    int block = header.Width * header.Height * 4;
                    var context = new ZipReadContext { iZipStream = zip };
                    var reader = new SectorReader
                    {
                        Context = context,
                        tmp = new byte[4],
                        size = block / 4,
                        size2 = block - 3 * (block / 4),
                        buffer1 = new byte[block],
                        buffer2 = new byte[block]
                    };

                    // The engine replaces the buffer through the field's address, so the field is
                    // pinned; the old buffer is freed before a new one of the header's size is
                    // made.
                    fixed (BufferHDR** bufferHDR = &_BufferHDR)
                    {
                        HDREngine.DeleteBufferHDR(bufferHDR);
                        HDREngine.NewBufferHDR(bufferHDR, header.Width, header.Height);
                    }
                    _Size = new Size(-1, -1);

                    // Each read step fills the pinned buffers from the zip, and the apply step
                    // after it uses them, so the calls must stay in these pairs and this order.
                    fixed (byte* data1 = reader.buffer1, data2 = reader.buffer2)
                    {
                        var worker = new DecompressionWorker { Owner = this, Reader = reader, Context = context, Pointers = new DataPointers { data1 = data1, data2 = data2 } };

                        reader.ReadGroup1First();
                        worker.ApplyBrivavikChunk1();
                        progress.Increase();
                        reader.ReadGroup2First();
                        worker.ApplyBrivavikChunk2();
                        progress.Increase();
                        reader.ReadGroup1Second();
                        worker.ApplyBrivavikChunk3();
                        progress.Increase();
                        reader.ReadGroup2Second();
                        worker.ApplyBrivavikChunk4();
                        progress.Increase();
                        reader.ReadGroup1Third();
                        worker.ApplyBrivavikChunk5();
                        progress.Increase();
                        reader.ReadGroup2Third();
                        worker.ApplyBrivavikChunk6();
                        progress.Increase();
                    }

                    // The engine builds the image from the buffer only after all six blocks are
                    // in, writing it to _StructHDR through the pinned field.
                    fixed (StructHDR** structHDR = &_StructHDR)
                        HDREngine.CreateHDR(_BufferHDR, header.Width, header.Height, structHDR, Environment.ProcessorCount);
                }
            }
            catch
            {
                // Any exception ends up here, from a missing file to a bad header or a short data
                // entry. By then _BufferHDR may already hold the new, partly filled buffer.
                Status->Abort = AbortLoaderError;
            }
        }
    }
}
