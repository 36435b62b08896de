/*
 * Console entry point that runs either as an interactive master or as a slave started with a
 * parent process id and a shared-buffer name. Master mode creates the engine's static buffers on a
 * background thread, parses flags and file paths, merges the files through HDRManager while
 * ProgressBox draws a dotted bar, applies the chosen preset and saves a JPEG or TIFF next to the
 * inputs. Slave mode opens the named buffers, runs a message loop on an STA thread and kills its
 * own process once the parent exits or the loop ends. Init is set by whichever thread finishes
 * preparing the buffers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace WELLEVIK
{
    public class Program
    {
        /// <summary>
        /// Output path built from the last sorted input name, the file count and the format
        /// extension.
        /// </summary>
        private static string _FileName;
        
        /// <summary>
        /// Volatile because a worker thread sets it while other threads may read it.
        /// </summary>
        public static volatile bool Init = false;
        
        /// <summary>
        /// Set by GenerateHDR, and left null when generation fails.
        /// </summary>
        private static HDRManager _HDR = null;
        
		private static UnsafeImage _Image = default(UnsafeImage);
		
		/// <summary>
		/// True only in slave mode; it selects the edition word shown in Name.
		/// </summary>
		private static bool _Slave = false;
		
		/// <summary>
		/// Console title and banner text: "Lite" in master mode, "Pro" in slave mode.
		/// </summary>
		public static string Name
		{
			get
			{
			   return String.Format("BRIVAVIK-HDR {0} v{1}", !Program._Slave ? "Lite" : "Pro", "1.3.13"); 
			}
		}
		
		public static string Path
		{
			get
			{
				return System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			}
		}
		
		/// <summary>
		/// The per-user application data folder plus a fixed subfolder name; Main creates it at
		/// startup if it is missing.
		/// </summary>
		public static string AppDataPath
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\BRIVAVIK-HDR_Lite";
            }
        }


		/// <summary>
		/// Builds the merged image with an AdobeRGB colour space and the console progress box.
		/// </summary>
		public static void GenerateHDR(string[] files, bool align, int resize, bool deghosting, bool panorama)
        {
            var progressBox = new ProgressBox();
            Program._HDR = new HDRManager(files, resize, align, deghosting, panorama, ColorSpace.AdobeRGB);
            // On failure the manager is disposed and _HDR is cleared, which Master later treats as
            // an error.
            if (!Program._HDR.GenerateHDR(progressBox))
            {
                Program._HDR.Dispose();
                Program._HDR = null;
            }
        }

		/// <summary>
		/// Runs the console workflow: parse options, collect inputs, generate and save. Any
		/// exception inside the try prints ERROR and waits for a key.
		/// </summary>
		private unsafe static void Master(string[] args)
        {
            // Buffer creation runs in the background at lower priority; as a background thread it
            // does not keep the process alive.
            new Thread(() =>
            {
                // The buffer name is "0" followed by a new GUID, so each master run gets a fresh
                // name.
                HDREngine.CreateStaticBuffers("0" + Guid.NewGuid().ToString(), Environment.ProcessorCount);
                Program.Init = true;
            }) { Priority = ThreadPriority.BelowNormal, IsBackground = true }.Start();

            StatusOperation* status = null;
            HDREngine.GetStatusPointer(&status);
            try
            {
                var process = Process.GetCurrentProcess();
                process.PriorityClass = ProcessPriorityClass.BelowNormal;
                Console.Title = Program.Name;

                // Input paths in full form, collected in the second pass over args.
                var _FileNames = new List<string>();
                // Counts recognised options; args.Length minus add gives the number of arguments
                // taken as files.
                int add = 0;
                bool align = true;
                bool deghosting = true;
                bool panorama = false;
                bool tiff = false;
                bool tiff16 = false;
                int resize = 1;
                bool help = false;
                bool srgb = false;
                // The preset defaults to Default, and when several preset flags are given the last
                // one wins.
                Parameters Preset = Parameters.Default;

                // First pass: sets flags only. Later flags override earlier ones; for example,
                // "-tiff8 -jpeg" ends with tiff false.
                if (args.Length > 0)
                {
                    foreach (string arg in args)
                    {
                        // Matching ignores case, so "-X2" works the same as "-x2".
                        switch (arg.ToLower())
                        {
                            case "--help":
                                help = true;
                                add++;
                                break;
                            case "/help":
                                help = true;
                                add++;
                                break;
                            case "/h":
                                help = true;
                                add++;
                                break;
                            case "-h":
                                help = true;
                                add++;
                                break;
                            case "-da":
                                align = false;
                                add++;
                                break;
                            case "-dd":
                                deghosting = false;
                                add++;
                                break;
                            case "-pm":
                                panorama = true;
                                add++;
                                break;
                            case "-srgb":
                                srgb = true;
                                add++;
                                break;
                            case "-jpeg":
                                tiff = false;
                                add++;
                                break;
                            case "-tiff8":
                                tiff = true;
                                tiff16 = false;
                                add++;
                                break;
                            case "-tiff16":
                                tiff = true;
                                tiff16 = true;
                                add++;
                                break;
                            case "-x1":
                                resize = 1;
                                add++;
                                break;
                            case "-x2":
                                resize = 2;
                                add++;
                                break;
                            case "-x3":
                                resize = 3;
                                add++;
                                break;
                            case "-x4":
                                resize = 4;
                                add++;
                                break;
                            case "-default":
                                Preset = Parameters.Default;
                                add++;
                                break;
                            case "-dramatic":
                                Preset = Parameters.Dramatic;
                                add++;
                                break;
                            case "-interior":
                                Preset = Parameters.Interior;
                                add++;
                                break;
                            case "-ldr":
                                Preset = Parameters.LDR;
                                add++;
                                break;
                            case "-natural":
                                Preset = Parameters.Natural;
                                add++;
                                break;
                            case "-neutral":
                                Preset = Parameters.Neutral;
                                add++;
                                break;
                            case "-night":
                                Preset = Parameters.Night;
                                add++;
                                break;
                            case "-soft":
                                Preset = Parameters.Soft;
                                add++;
                                break;
                            default:
                                // Any other argument that starts with '-' stops the run with a
                                // message; arguments that do not start with '-' are left for the
                                // file pass. An empty argument throws here and ends in the ERROR
                                // handler.
                                if (arg.ToLower()[0] == '-')
                                {
                                    Console.ForegroundColor = ConsoleColor.Red;
                                    Console.WriteLine("Wrong parameter.");
                                    Console.ReadKey();
                                    Console.ForegroundColor = ConsoleColor.White;
                                    return;
                                }
                                break;
                        }
                    }
                }

                // When no file arguments remain, the usage text is shown and the program waits for
                // a key; for example, "-x2 -tiff8" gives add 2 out of 2 arguments.
                if (args.Length - add == 0 && !help)
                {
                    Console.WriteLine(Program.Name);
                    Console.WriteLine("Copyright (c) 2011 Jan Example");
                    Console.WriteLine("www.hdr-tool.example");
                    Console.WriteLine();
                    Console.WriteLine("Drag and drop the exposure files or exr/hdr file on the application icon.");
                    Console.WriteLine();
                    Console.WriteLine("Options:");
                    Console.WriteLine("-da       Disable alignment");
                    Console.WriteLine("-dd       Disable deghosting");
                    Console.WriteLine("-pm       Panorama mode");
                    Console.WriteLine("-srgb     Convert color profile to sRGB IEC61966-2.1");
                    Console.WriteLine();
                    Console.WriteLine("Size reduction:");
                    Console.WriteLine("-x1 -x2 -x3 -x4");
                    Console.WriteLine();
                    Console.WriteLine("Presets:");
                    Console.WriteLine("-default");
                    Console.WriteLine("-dramatic");
                    Console.WriteLine("-interior");
                    Console.WriteLine("-ldr");
                    Console.WriteLine("-natural");
                    Console.WriteLine("-neutral");
                    Console.WriteLine("-night");
                    Console.WriteLine("-soft");
                    Console.WriteLine();
                    Console.WriteLine("Output formats:");
                    Console.WriteLine("-jpeg     JPEG (default)");
                    Console.WriteLine("-tiff8    TIFF 8-bit format");
                    Console.Write("-tiff16   TIFF 16-bit format");
                    Console.ReadKey();
                    return;
                }

                // A help flag together with file arguments prints the option list and exits
                // without waiting for a key.
                if (help)
                {
                    Console.WriteLine();
                    Console.WriteLine(Program.Name);
                    Console.WriteLine("Copyright (c) 2011 Jan Example");
                    Console.WriteLine("www.hdr-tool.example");
                    Console.WriteLine();
                    Console.WriteLine("Options:");
                    Console.WriteLine("-da       Disable alignment");
                    Console.WriteLine("-dd       Disable deghosting");
                    Console.WriteLine("-pm       Panorama mode");
                    Console.WriteLine("-srgb     Convert color profile to sRGB IEC61966-2.1");
                    Console.WriteLine();
                    Console.WriteLine("Size reduction:");
                    Console.WriteLine("-x1 -x2 -x3 -x4");
                    Console.WriteLine();
                    Console.WriteLine("Presets:");
                    Console.WriteLine("-default");
                    Console.WriteLine("-dramatic");
                    Console.WriteLine("-interior");
                    Console.WriteLine("-ldr");
                    Console.WriteLine("-natural");
                    Console.WriteLine("-neutral");
                    Console.WriteLine("-night");
                    Console.WriteLine("-soft");
                    Console.WriteLine();
                    Console.WriteLine("Output formats:");
                    Console.WriteLine("-jpeg     JPEG (default)");
                    Console.WriteLine("-tiff8    TIFF 8-bit format");
                    Console.WriteLine("-tiff16   TIFF 16-bit format");
                    Console.WriteLine();
                    return;
                }


                FileInfo fi = null;
                // Second pass: skips the known options and takes every other argument as a file.
                // The help flags need no skip case, because a help run has already returned above.
                foreach (string arg in args)
                {
                    // A continue inside the switch moves to the next argument of the foreach.
                    switch (arg.ToLower())
                    {
                        case "-da":
                            continue;
                        case "-dd":
                            continue;
                        case "-pm":
                            continue;
                        case "-srgb":
                            continue;
                        case "-jpeg":
                            continue;
                        case "-tiff8":
                            continue;
                        case "-tiff16":
                            continue;
                        case "-x1":
                            continue;
                        case "-x2":
                            continue;
                        case "-x3":
                            continue;
                        case "-x4":
                            continue;
                        case "-default":
                            continue;
                        case "-dramatic":
                            continue;
                        case "-interior":
                            continue;
                        case "-ldr":
                            continue;
                        case "-natural":
                            continue;
                        case "-neutral":
                            continue;
                        case "-night":
                            continue;
                        case "-soft":
                            continue;
                    }
                    // Relative paths are resolved against the current directory through FileInfo.
                    fi = new FileInfo(arg);
                    _FileNames.Add(fi.FullName);
                    // Collection stops at the first argument that Types.IsHdr accepts, with that
                    // file included; for "a.exr b.jpg" only a.exr is used.
                    if (Types.IsHdr(arg))
                    {
                        break;
                    }
                }
                // Sorting by full path puts the exposures in name order before they are merged.
                _FileNames.Sort();
                // A single input has nothing to align or deghost against, so both steps are
                // switched off.
                if (_FileNames.Count == 1)
                {
                    align = false;
                    deghosting = false;
                }
                // The list cannot be empty here, because at least one non-option argument reached
                // this loop.
                fi = new FileInfo(_FileNames[_FileNames.Count - 1]);
                Program.GenerateHDR(_FileNames.ToArray(), align, resize, deghosting, panorama);
                // A sorted copy provides the last name and the count for the output file.
                List<string> names = new List<string>(_FileNames);
                names.Sort();
                fi = new FileInfo(names[names.Count - 1]);
                // Drops the extension of the path and appends the frame count. For example,
                // C:\p\IMG_3.JPG with 3 files gives C:\p\IMG_3-HDR(3).jpg.
                _FileName = string.Format("{0}-HDR({1}).{2}", fi.FullName.Substring(0, fi.FullName.Length - fi.Extension.Length), names.Count, !tiff ? "jpg" : "tif");
                
                // Null means GenerateHDR failed; throwing sends control to the ERROR handler.
                if (Program._HDR != null)
                {
                    Console.WriteLine();
                    Console.Write(Language.Current.SavingImageLabel + "...");
                }
                else
                {
                    throw new Exception();
                }

                // Makes the chosen preset the current parameter set before saving, and the save
                // calls also receive it.
                Parameters.SetValues(Preset);
                if(tiff)
                {
                    if (tiff16)
                    {
                            Program._HDR.SaveTiff16(_FileName, srgb, Preset);
                    }
                    else
                    {
                            Program._HDR.SaveTiff8(_FileName, srgb, Preset);
                    }
                }
                else
                {
                    // JPEG output always uses quality 95.
                    int? quality = 95;
                    Program._HDR.SaveJpeg(_FileName, quality.Value, srgb, Preset);
                }
            }
            catch
            {
                // Catches every failure: generation, a missing file, a bad argument or a save
                // error.
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine();
                Console.WriteLine("ERROR");
                Console.ReadKey();
            }
            // Resets the console colour after both the normal and the error path.
            Console.ForegroundColor = ConsoleColor.White;
        }

        /// <summary>
        /// Slave mode: args[1] is the parent's process id and args[2] the shared-buffer name. A
        /// non-numeric id or a parent that no longer exists throws from the first line.
        /// </summary>
        private static void Slave(string[] args)
        {
            var process = Process.GetProcessById(int.Parse(args[1]));

            // Opens the buffers created under that name; this thread is not a background thread.
            var master = new Thread(() => { HDREngine.OpenStaticBuffers(args[2]); Program.Init = true; });
            master.Priority = ThreadPriority.BelowNormal;
            master.Start();
            
            // The messenger loop runs on its own thread, set to STA before it starts.
            var messenger = new Thread(() => 
            {
                Slave slave = new Slave();
                slave.Messenger();
            });
            messenger.SetApartmentState(ApartmentState.STA);
            messenger.Start();
            
            // Polls every 100 ms until the parent process exits or the messenger returns.
            while (!process.HasExited && messenger.IsAlive)
            {
                Thread.Sleep(100);
            }
            
            // The messenger is stopped only if the parent exit ended the wait.
            if (messenger.IsAlive)
            {
                messenger.Abort();
            }
            // Killing the process ends every thread that is still running, including the
            // buffer-opening thread.
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Sets the UI language, makes sure the data folder exists, then picks the mode.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            Language.Set(Settings.Default.UICulture);
            if(!Directory.Exists(Program.AppDataPath))
            {
                Directory.CreateDirectory(Program.AppDataPath);
            }

            // Slave mode needs exactly three arguments with "-slave" first (case ignored);
            // anything else runs the console master.
            if (args.Length == 3 && args[0].ToLower() == "-slave")
            {
                Program._Slave = true;
                Program.Slave(args);
            }
            else
            {
                Program.Master(args);
            }
        }
        
     
        /// <summary>
        /// Console progress bar: each stage prints its label followed by dots that grow to fill a
        /// 79-column line, redrawn in place with a carriage return.
        /// </summary>
        private class ProgressBox : IProgress
        {
            /// <summary>
            /// Cancel handlers added and removed through the synchronized event accessors.
            /// </summary>
            private EventHandler ag;
            
            /// <summary>
            /// Step count of the current stage; SetValue and Increase divide by it, so it must be
            /// nonzero.
            /// </summary>
            private int Maximum;
            
            /// <summary>
            /// Steps done in the current stage.
            /// </summary>
            private int Position;
            
            /// <summary>
            /// Number of dots now drawn; a line is redrawn only when this changes.
            /// </summary>
            private int Current;
            
            private bool Result;
            
            private string Label;
            
            /// <summary>
            /// Set by Close and polled by Show on another thread, hence volatile.
            /// </summary>
            private volatile bool _Close;
            
            private delegate void CloseHandler(bool result);
            
            private delegate void HideHandler();
            
            private delegate void IncreaseHandler();
            
            private delegate void InitHandler(string label, int max);
            
            private delegate void SetAllValuesHandler(string label, int maxValue, int value);
            
            private delegate void SetValueHandler(int value);
            
            /// <summary>
            /// The accessors are synchronized, so adding and removing handlers from different
            /// threads does not lose updates.
            /// </summary>
            public event EventHandler Cancel
            {
                [MethodImpl(MethodImplOptions.Synchronized)]
                add
                {
                    ag += value;
                }

                [MethodImpl(MethodImplOptions.Synchronized)]
                remove
                {
                    ag -= value;
                }
            }

            /// <summary>
            /// Starts a new stage. If a previous stage exists, its line is first completed with
            /// dots and ended with a newline.
            /// </summary>
            public void Init(string label, int max)
            {
                if (Label != null)
                {
                    // Full width for the old label: for example, "Aligning" (8 characters) gets 71
                    // dots, 79 characters in all.
                    Current = 79 - Label.Length;
                    var stringBuilder = new StringBuilder();
                    stringBuilder.Append(Label);
                    for (int i = 0; i < Current; i++)
                    {
                        stringBuilder.Append(".");
                    }
                    // The carriage return rewrites the line from its start, and output is capped
                    // at 79 characters so a long label does not wrap.
                    Console.Write("\r{0}", stringBuilder.Length < 80 ? stringBuilder.ToString() : stringBuilder.ToString().Substring(0, 79));
                    Console.WriteLine();
                }
                // The new label is printed with no dots, and Position restarts at 0.
                Console.Write(label);
                Maximum = max;
                Position = 0;
                Label = label;
            }

            /// <summary>
            /// Sets the absolute step and redraws the bar if its dot count changed.
            /// </summary>
            public void SetValue(int value)
            {
                Position = value;
                // Dots scale with progress; for example, a 9-character label, Maximum 10 and
                // Position 5 give 70 * 5 / 10 = 35 dots. A label longer than 79 characters gives a
                // negative count and no dots.
                int current = (79 - Label.Length) * Position / Maximum;
                if (current != Current)
                {
                    Current = current;
                    var stringBuilder = new StringBuilder();
                    stringBuilder.Append(Label);
                    for (int i = 0; i < Current; i++)
                    {
                        stringBuilder.Append(".");
                    }
                    Console.Write("\r{0}", stringBuilder.Length < 80 ? stringBuilder.ToString() : stringBuilder.ToString().Substring(0, 79));
                }
            }

            public void SetValue(string label, int maxValue, int value)
            {
            }

            /// <summary>
            /// Advances one step and redraws with the same rule as SetValue.
            /// </summary>
            public void Increase()
            {
                Position++;
                int current = (79 - Label.Length) * Position / Maximum;
                if(current != Current)
                {
                    Current = current;
                    var stringBuilder = new StringBuilder();
                    stringBuilder.Append(Label);
                    for(int i = 0; i < Current; i++)
                    {
                        stringBuilder.Append(".");
                    }
                    Console.Write("\r{0}", stringBuilder.Length < 80 ? stringBuilder.ToString() : stringBuilder.ToString().Substring(0, 79));
                }
            }

            public void Hide()
            { 
            }
            
            /// <summary>
            /// Blocks the calling thread, checking every 10 ms, until Close is called, then returns
            /// the result passed to Close.
            /// </summary>
            public bool Show()
            {
                while (!this._Close)
                {
                    Thread.Sleep(10);
                }
                return Result;
            }

            /// <summary>
            /// Stores the result before setting the volatile flag, so a Show that sees the flag
            /// also sees the result.
            /// </summary>
            public void Close(bool result)
            {
                this.Result = result;
                _Close = true;
            }

            public void Dispose()
            {
            }
        }
	}
}
