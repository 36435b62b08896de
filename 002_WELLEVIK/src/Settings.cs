/*
 * Holds user options for batch and series processing, the window and the UI culture as public
 * fields, which XmlSerializer stores in Settings.xml under the app data folder. Default is loaded
 * once, on first use of the class. Load falls back to built-in defaults when the file is missing
 * or unreadable, and Save writes Default, ignoring any error.
 */
using System.Drawing;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Windows.Forms;

namespace WELLEVIK
{
    public class Settings
    {
        /// <summary>
        /// Runs Load when the class is first used, so the UI culture is applied at that point.
        /// </summary>
        public static readonly Settings Default = Settings.Load();
        public bool BatchAligning = true;
        public bool BatchDeghosting = true;
        public int BatchResize = 1;
        public ImageType2 BatchInputFormat = ImageType2.RAW;
        public string BatchInputDirectory;
        public string BatchOutputDirectory;
        public bool BatchPanoramaMode = false;
        public int BatchOutputQuality = 90;
        public int BatchExposures = 3;
        public ImageType BatchOutputFormat;
        public bool BatchConvertProfile = false;

        public bool SeriesAligning = true;
        public bool SeriesDeghosting = true;
        public int SeriesResize = 1;
        public ImageType2 SeriesInputFormat = ImageType2.RAW;
        public string SeriesInputDirectory;
        public string SeriesOutputDirectory;
        public bool SeriesPanoramaMode = false;
        public int SeriesOutputQuality = 90;
        public int SeriesExposures = 3;
        public ImageType SeriesOutputFormat;
        public bool SeriesConvertProfile = false;

        public FormWindowState WindowState = FormWindowState.Maximized;
        public Point WindowLocation = new Point(0, 0);
        public Size WindowSize = new Size(1680, 1000);
        public string UICulture = "en";

        public string MonitorProfile;
        public bool Thumbnails = true;
        public ColorSpace RAWColorSpace = ColorSpace.AdobeRGB;

        static string _File
        {
            get
            {
                return Program.AppDataPath + "\\Settings.xml";
            }
        }

        public static Settings Load()
        {
            Settings settings = new Settings();
            if (System.IO.File.Exists(_File))
            {
                XmlSerializer s = new XmlSerializer(typeof(Settings));
                XmlTextReader r = new XmlTextReader(_File);
                // DTDs are rejected and no resolver is set, so reading the file can't pull in
                // external entities or documents.
                r.DtdProcessing = DtdProcessing.Prohibit;
                r.XmlResolver = null;

                try
                {
                    // If deserialising fails, the freshly built defaults are returned and the UI
                    // language is not set.
                    settings = (Settings)s.Deserialize(r);
                    Language.Set(settings.UICulture);
                }
                catch { }
                finally
                {
                    r.Close();
                }
            }

            return settings;
        }

        public static void Save()
        {
            XmlSerializer s = new XmlSerializer(typeof(Settings));

            try
            {
                // Creating the writer inside the outer try means a file that can't be opened is
                // also silently skipped.
                XmlTextWriter w = new XmlTextWriter(_File, Encoding.UTF8);
                try
                {
                    w.Formatting = Formatting.Indented;
                    // Always the shared Default instance is written, never another Settings
                    // object.
                    s.Serialize(w, Settings.Default);
                }
                catch { }
                finally
                {
                    w.Close();
                }
            }
            catch { }
        }
    }
}
