/*
 * Runs the loader for the file named in the first argument on a worker thread, and ends the whole
 * process once that thread finishes or the parent process, whose id is the second argument, exits.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Reflection;

namespace WELLEVIK
{
    class Program
    {
        public static string Path
        {
            get { return System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        [STAThread]
        static void Main(string[] args)
        {
            Process parent = Process.GetProcessById(int.Parse(args[1]));

            Thread thread = new Thread(() =>
            {
                Loader loader = new Loader(args[0].Replace("\"", ""));
                loader.Messenger();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            // Polls every 100 ms; Kill then ends the process without waiting for other threads.
            while (parent.HasExited == false && thread.IsAlive == true)
            {
                Thread.Sleep(100);
            }
            if (thread.IsAlive == true)
            {
                thread.Abort();
            }
            Process.GetCurrentProcess().Kill();
        }
    }
}
