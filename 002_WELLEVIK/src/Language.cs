/*
 * Holds every user-interface string of the application as one object per language, with English
 * defaults built in and translations read from XML files. On first use, the static constructor
 * scans the Language folder under Program.Path, deserializes each file into a Language and names
 * its culture after the file. Set, or the Current setter, then picks one language. The setter
 * repoints CurrentDataBind so bound controls show its strings, raises LanguageChangedEvent and
 * switches the thread's UI culture. Save writes an instance in the same XML shape that FromFile
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Globalization;
using System.Windows.Forms;
using System.Threading;

namespace WELLEVIK
{
    /// <summary>
    /// One set of translated strings. Each public string property except UICulture is an XML
    /// element in a language file. Any element missing from a file keeps the English value the
    /// constructor assigned, because XmlSerializer builds the object through the parameterless
    /// constructor before filling in what it finds.
    /// </summary>
    [Serializable]
    public class Language
    {
        /// <summary>
        /// Culture name such as "en" or "de". It is not stored in the file; LoadLanguages takes it
        /// from the file name, so renaming a file changes the culture that Set matches it under.
        /// </summary>
        [XmlIgnore]
        public string UICulture { get; set; }            
        /// <summary>
        /// Acts as the identity of a language: Equals and GetHashCode use only this value, and
        /// LoadLanguages drops a file whose name duplicates one already loaded.
        /// </summary>
        public string LanguageName { get; set; }
        public string OpenImageLabel { get; set; }
        public string OpenImageTip { get; set; }
        public string SaveImageLabel { get; set; }
        public string SaveImageTip { get; set; }
        public string SaveImageAsLabel { get; set; }
        public string RotateRightLabel { get; set; }
        public string RotateRightTip { get; set; }
        public string RotateLeftLabel { get; set; }
        public string RotateLeftTip { get; set; }
        public string StartSeriesProcessLabel { get; set; }
        public string StartSeriesProcessTip { get; set; }
        /// <summary>
        /// The Demo variants hold the text saying the command is unavailable in the Home version,
        /// kept apart from the normal tip, which is empty in English.
        /// </summary>
        public string StartSeriesProcessTipDemo { get; set; }
        public string NextSeriesLabel { get; set; }
        public string NextSeriesTip { get; set; }
        public string StopSeriesLabel { get; set; }
        public string StopSeriesTip { get; set; }        
        public string BatchLabel { get; set; }
        public string BatchProcessLabel { get; set; }
        public string BatchProcessTip { get; set; }
        public string BatchProcessTipDemo { get; set; }
        public string MonitorProfileLabel { get; set; }
        public string MonitorProfileOnLabel { get; set; }
        public string MonitorProfileOffLabel { get; set; }
        public string MonitorProfileTip { get; set; }
        public string ResetDockPanelsLabel { get; set; }
        public string ResetDockPanelsTip { get; set; }        
        public string LanguageLabel { get; set; }
        public string LanguageTip { get; set; }
        public string SendEmailLabel { get; set; }
        public string SendEmailTip { get; set; }
        public string PresetsLabel { get; set; }
        public string HistoryLabel { get; set; }
        public string NavigatorLabel { get; set; }
        public string HistogramLabel { get; set; }
        public string LightLabel { get; set; }
        public string ColorLabel { get; set; }
        public string OKLabel { get; set; }
        public string CancelLabel { get; set; }
        public string BrightnessLabel { get; set; }
        public string LightsBrightnessLabel { get; set; }
        public string LightsBrightnessTip { get; set; }
        public string ContrastLabel { get; set; }
        public string HighlightProtectionLabel { get; set; }
        public string ShadowsLabel { get; set; }
        public string MidtoneContrastLabel { get; set; }
        public string LightsMidtoneContrastLabel { get; set; }
        public string LightsMidtoneContrastTip { get; set; }
        public string MicrodetailsLabel { get; set; }
        public string LightsMicrodetailsLabel { get; set; }
        public string LightsMicrodetailsTip { get; set; }
        public string MicrocontrastLabel { get; set; }
        public string BlackLabel { get; set; }
        public string SaturationLabel { get; set; }
        public string LightsSaturationLabel { get; set; }
        public string LightsSaturationTip { get; set; }
        public string HueLabel { get; set; }
        public string LightsHueLabel { get; set; }
        public string LightsHueTip { get; set; }
        public string WarmthLabel { get; set; }
        public string LightsWarmthLabel { get; set; }
        public string LightsWarmthTip { get; set; }
        public string WhiteBalanceLabel { get; set; }
        public string WhiteBalanceTip { get; set; }
        public string LightsWhiteBalanceLabel { get; set; }
        public string LightsWhiteBalanceTip { get; set; }
        public string SourceImagesLabel { get; set; }
        public string DestinationImagesLabel { get; set; }
        public string DirectoryLabel { get; set; }
        public string SourceDirectoryTip { get; set; }
        public string DestinationDirectoryTip { get; set; }
        public string DestinationDirectoryButtonTip { get; set; }
        public string ImageFormatLabel { get; set; }
        public string SourceImageFormatTip { get; set; }
        public string DestinationImageFormatTip { get; set; }
        public string ExposuresLabel { get; set; }
        public string ExposuresTip { get; set; }
        public string AlignmentLabel { get; set; }
        public string AlignmentTip { get; set; }
        public string DeghostingLabel { get; set; }
        public string DeghostingTip { get; set; }
        public string PanoramaModeLabel { get; set; }
        public string PanoramaModeTip { get; set; }
        public string SizeReductionLabel { get; set; }
        public string SizeReductionTip { get; set; }
        public string QualityLabel { get; set; }
        public string QualityTip { get; set; }
        public string ConvertToSRGBLabel { get; set; }
        public string ConvertToSRGBTip { get; set; }
        public string StartLabel { get; set; }
        public string StopLabel { get; set; }
        public string CloseLabel { get; set; }
        public string BatchProcessStopQuestion { get; set; }
        public string BatchProcessAbortQuestion { get; set; }
        public string BatchProcessCompletedMessage { get; set; }
        public string SeriesLabel { get; set; }
        public string SeriesProcessLabel { get; set; }
        public string SeriesProcessStopQuestion { get; set; }
        public string SeriesProcessAbortQuestion { get; set; }
        public string SeriesProcessPauseQuestion { get; set; }
        public string SeriesProcessCompletedMessage { get; set; }
        public string BatchAndSeriesProcessesAbortQuestion { get; set; }
        public string SourceDirectoryIsEmptyMessage { get; set; }
        public string WrongNumberOfFilesMessage { get; set; }
        public string WrongImageSizeMessage { get; set; }
        public string UndefinedErrorMessage { get; set; }
        public string NotEnoughMemoryMessage { get; set; }
        public string ErrorReadingImageMessage { get; set; }
        public string AlignmentImagesLabel { get; set; }
        public string AlignmentImagesTip { get; set; }
        public string DeghostingAndNoiseReductionLabel { get; set; }
        public string DeghostingAndNoiseReductionTip { get; set; }
        public string RegisteredToText { get; set; }
        public string CreateImageLabel { get; set; }
        public string SaveImageQuestion { get; set; }
        public string ImageQualityLabel { get; set; }
        public string BestQualityLabel { get; set; }
        public string HighQualityLabel { get; set; }
        public string MediumQualityLabel { get; set; }
        public string LowQualityLabel { get; set; }
        public string OtherQualityLabel { get; set; }
        public string InitializingLabel { get; set; }
        public string LoadingImageLabel { get; set; }
        public string LoadingImagesLabel { get; set; }
        public string AligningImagesLabel { get; set; }
        public string AnalyzingImagesLabel { get; set; }
        public string MergingImagesLabel { get; set; }
        public string ToneMappingLabel { get; set; }
        public string SavingImageLabel { get; set; }
        public string PresetLabel { get; set; }
        public string PresetNameLabel { get; set; }
        public string NewPresetLabel { get; set; }
        public string NewPresetTip { get; set; }
        public string UpdatePresetLabel { get; set; }
        public string UpdatePresetTip { get; set; }
        public string DeletePresetLabel { get; set; }
        public string DeletePresetTip { get; set; }
        public string RestoreFromDefaultLabel { get; set; }
        public string RestoreFromDefaultTip { get; set; }
        public string PresetNameAlredyExistsMessage { get; set; }      
        public string ThumbnailsLabel { get; set; }
        public string ThumbnailsTip { get; set; }
        public string DefaultPresetLabel { get; set; }
        public string DramaticPresetLabel { get; set; }
        public string InteriorPresetLabel { get; set; }
        public string LDRPresetLabel { get; set; }
        public string NaturalPresetLabel { get; set; }
        public string NeutralPresetLabel { get; set; }
        public string NightPresetLabel { get; set; }
        public string SoftPresetLabel { get; set; }
        public string RegistrationLabel { get; set; }
        public string UserNameLabel { get; set; }
        public string LicenseKeyLabel { get; set; }
        public string InvalidLicenseKeyMessage { get; set; }
        public string ClosingApplicationLabel { get; set; }
        public string ColorSpaceForRAWLabel { get; set; }
        public string ColorSpaceForRAWTip { get; set; }
        public string AboutLabel { get; set; }
        public string AboutTip { get; set; }

        /// <summary>
        /// Raised by the Current setter after CurrentDataBind has been repointed, with a null
        /// sender and null arguments, so handlers read Language.Current rather than the event data.
        /// Being static, it keeps its subscribers referenced until they unsubscribe.
        /// </summary>
        public static event EventHandler LanguageChangedEvent;
        /// <summary>
        /// Starts as a fresh English instance that is not in Languages, so Current stays English
        /// unless Set finds a loaded file with the requested culture.
        /// </summary>
        private static Language _Current = new Language();
        /// <summary>
        /// Bound controls read from this source, and the Current setter points it at the chosen
        /// language. Until then it shows a separate English instance, not _Current. The empty data
        /// member binds the whole object, as null does on .NET; Mono's BindingSource takes only "".
        /// </summary>
        public static System.Windows.Forms.BindingSource CurrentDataBind = new BindingSource(new Language(), "");
        /// <summary>
        /// Filled once by the static constructor from the language files. The built-in English
        /// instance is not added; English appears here only if a file supplies it.
        /// </summary>
        public static List<Language> Languages = new List<Language>();

        /// <summary>
        /// Runs before the first access to any static member. The static field initializers have
        /// already run, so Languages exists when LoadLanguages fills it. Current is still the
        /// default instance at this point, so the thread's UI culture is set to "en" whichever
        /// files were found.
        /// </summary>
        static Language()
        {
            LoadLanguages();
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(Current.UICulture);
        }

        /// <summary>
        /// Fills every string with its English text. XmlSerializer also calls this before reading a
        /// file, which gives translations their English fallback. For the same reason UICulture
        /// starts as "en" until LoadLanguages overwrites it.
        /// </summary>
        public Language()
        {
            //Interface
            UICulture = "en";
            LanguageName = "English";
            OpenImageLabel = "Open image";
            OpenImageTip = "You can drag and drop images from Windows Explorer into the application.";
            SaveImageLabel = "Save image";
            SaveImageTip = "";
            SaveImageAsLabel = "Save As...";
            RotateRightLabel = "Rotate to the right";
            RotateRightTip = "";
            RotateLeftLabel = "Rotate to the left";
            RotateLeftTip = "";
            StartSeriesProcessLabel = "Start series process";
            StartSeriesProcessTip = "";
            StartSeriesProcessTipDemo = "Series processing is not available in Home version.";
            NextSeriesLabel = "Next image";
            NextSeriesTip = "Save the current image and load the next.";
            StopSeriesLabel = "Stop series process";
            StopSeriesTip = "";
            BatchLabel = "Batch";
            BatchProcessLabel = "Batch process";
            BatchProcessTip = "";
            BatchProcessTipDemo = "Batch processing is not available in Home version.";
            MonitorProfileLabel = "Monitor color profile";
            MonitorProfileOnLabel = "Monitor color profile: On";
            MonitorProfileOffLabel = "Monitor color profile: Off";
            MonitorProfileTip = "";
            ResetDockPanelsLabel = "Reset dock panels";
            ResetDockPanelsTip = "";
            LanguageLabel = "User interface language";
            LanguageTip = "";
            SendEmailLabel = "Send email";
            SendEmailTip = "";
            PresetsLabel = "Presets";
            HistoryLabel = "History";
            NavigatorLabel = "Navigator";
            HistogramLabel = "Histogram";
            LightLabel = "Light";
            ColorLabel = "Color";
            OKLabel = "OK";
            CancelLabel = "Cancel";
            BrightnessLabel = "Brightness";
            LightsBrightnessLabel = "Lights Brightness";
            LightsBrightnessTip = "";
            ContrastLabel = "Contrast";
            HighlightProtectionLabel = "Highlight Protection";
            ShadowsLabel = "Shadows";
            MidtoneContrastLabel = "Midtone Contrast";
            LightsMidtoneContrastLabel = "Lights Midtone Contrast";
            LightsMidtoneContrastTip = "";
            MicrodetailsLabel = "Microdetails";
            LightsMicrodetailsLabel = "Lights Microdetails";
            LightsMicrodetailsTip = "";
            MicrocontrastLabel = "Microcontrast";
            BlackLabel = "Black";
            SaturationLabel = "Saturation";
            LightsSaturationLabel = "Lights Saturation";
            LightsSaturationTip = "";            
            HueLabel = "Hue";
            LightsHueLabel = "Lights Hue";
            LightsHueTip = "";
            WarmthLabel = "Warmth";
            LightsWarmthLabel = "Lights Warmth";
            LightsWarmthTip = "";
            WhiteBalanceLabel = "White Balance";
            WhiteBalanceTip = "Right click  in the main window to cancel set white balance.\n\nDouble click to reset the white balance.\n\nThis option also changes the white balance in the lights area.";
            LightsWhiteBalanceLabel = "Lights White Balance";
            LightsWhiteBalanceTip = "Right click  in the main window to cancel set white balance.\n\nDouble click to reset the white balance.";
            //Batch
            SourceImagesLabel = "Source";
            DestinationImagesLabel = "Destination";
            DirectoryLabel = "Directory";
            SourceDirectoryTip = "";
            DestinationDirectoryTip = "";
            DestinationDirectoryButtonTip = "The same as the source";
            ImageFormatLabel = "Image format";
            SourceImageFormatTip = "";
            DestinationImageFormatTip = "";
            ExposuresLabel = "Exposures";
            ExposuresTip = "";
            AlignmentLabel = "Alignment";
            AlignmentTip = "";
            DeghostingLabel = "Deghosting";
            DeghostingTip = "Deghosting and noise reduction";
            PanoramaModeLabel = "Panorama mode";
            PanoramaModeTip = "";
            SizeReductionLabel = "Size reduction";
            SizeReductionTip = "";
            QualityLabel = "Quality";
            QualityTip = "Image quality";
            ConvertToSRGBLabel = "Convert to sRGB";
            ConvertToSRGBTip = "Convert image to the sRGB IEC61966-2.1 color space (useful to upload at the Internet)";
            StartLabel = "Start";
            StopLabel = "Stop";
            CloseLabel = "Close";
            BatchProcessStopQuestion = "Do you want to stop the batch processing?";
            BatchProcessAbortQuestion = "Batch processing is running. Are you sure you want to quit?";
            // Composite format string: {0} is the count of generated images and {1} the count of
            // errors, so a translation must keep both placeholders. Formatted with 12 and 1, the
            // second line reads "Generated images 12, errors 1".
            BatchProcessCompletedMessage = "Batch processing completed.\r\nGenerated images {0}, errors {1}";
            SeriesLabel = "Series";
            SeriesProcessLabel = "Series process";
            SeriesProcessStopQuestion = "Do you want to stop the series processing?";
            SeriesProcessAbortQuestion = "Series processing is running. Are you sure you want to quit?";
            SeriesProcessPauseQuestion = "Series processing is running. Do you want to pause the series processing?";
            SeriesProcessCompletedMessage = "Series processing completed.";
            BatchAndSeriesProcessesAbortQuestion = "Batch and series processing is running. Are you sure you want to quit?";
            SourceDirectoryIsEmptyMessage = "There isn't any proper file in the source directory.";
            WrongNumberOfFilesMessage = "Wrong number of files.";
            WrongImageSizeMessage = "Wrong image size";
            UndefinedErrorMessage = "Undefined error.";
            NotEnoughMemoryMessage = "Not enough memory.";
            ErrorReadingImageMessage = "Error reading image.";
            AlignmentImagesLabel = "Alignment images";
            AlignmentImagesTip = "";
            DeghostingAndNoiseReductionLabel = "Deghosting and noise reduction";
            DeghostingAndNoiseReductionTip = "";
            RegisteredToText = "Registered to";
            CreateImageLabel = "Create image";
            SaveImageQuestion = "Would you like to save current image?";
            ImageQualityLabel = "Image quality";
            BestQualityLabel = "Best";
            HighQualityLabel = "High";
            MediumQualityLabel = "Medium";
            LowQualityLabel = "Low";
            OtherQualityLabel = "Other";
            InitializingLabel = "Initializing";
            LoadingImageLabel = "Loading image";
            LoadingImagesLabel = "Loading images";
            AligningImagesLabel = "Aligning images";
            AnalyzingImagesLabel = "Analyzing images";
            MergingImagesLabel = "Merging images";
            ToneMappingLabel = "Tone mapping";
            SavingImageLabel = "Saving image";
            PresetLabel = "Preset";
            PresetNameLabel = "Preset name";
            NewPresetLabel = "New preset";
            NewPresetTip = "";
            UpdatePresetLabel = "Update preset";
            UpdatePresetTip = "";
            DeletePresetLabel = "Delete preset";
            DeletePresetTip = "";
            RestoreFromDefaultLabel = "Restore from default";
            RestoreFromDefaultTip = "";        
            PresetNameAlredyExistsMessage = "The name already exists.";            
            ThumbnailsLabel = "Thumbnails";
            ThumbnailsTip = "";
            DefaultPresetLabel = "Default";
            DramaticPresetLabel = "Dramatic";
            InteriorPresetLabel = "Interior";
            LDRPresetLabel = "LDR";
            NaturalPresetLabel = "Natural";
            NeutralPresetLabel = "Neutral";
            NightPresetLabel = "Night";
            SoftPresetLabel = "Soft";            
            RegistrationLabel = "Registration";
            UserNameLabel = "User name";
            LicenseKeyLabel = "License key";            
            InvalidLicenseKeyMessage = "Invalid license key.";            
            ClosingApplicationLabel = "Closing application";

            ColorSpaceForRAWLabel = "Color space for RAW";
            ColorSpaceForRAWTip = "The output color space in the RAW converter.";

            AboutLabel = "About";
            AboutTip = "";
        }

        /// <summary>
        /// Searches Languages in order for an exact, case-sensitive match on UICulture. Because
        /// LoadLanguages lowercases file names, "DE" finds nothing while "de" finds de.xml. The
        /// first match becomes Current. With no match, Current is left unchanged and no event is
        /// raised.
        /// </summary>
        public static void Set(string culture)
        {
            foreach (Language lang in Languages)
            {
                if (lang.UICulture == culture)
                {
                    Current = lang;
                    break;
                }
            }
        }

        /// <summary>
        /// Writes this instance to fileName as indented UTF-16 XML, overwriting an existing file,
        /// without UICulture. Any exception from opening the file or serializing is caught and
        /// discarded, so the caller gets no sign of whether the file was written. Once opened, the
        /// writer is closed in finally.
        /// </summary>
        public void Save(string fileName)
        {
            StringBuilder sb = new StringBuilder();
            XmlSerializer Serializer = new XmlSerializer(typeof(Language));
            try
            {
                XmlTextWriter writer = new XmlTextWriter(fileName, System.Text.Encoding.Unicode);
                writer.Formatting = Formatting.Indented;
                try
                {
                    Serializer.Serialize(writer, this);
                }
                catch { }
                finally
                {
                    writer.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the deserialized Language, or null when the file does not exist or its content
        /// cannot be read as a Language. The exception is swallowed and the reader is still closed.
        /// The returned object's UICulture is the constructor's "en", because that property is not
        /// in the XML.
        /// </summary>
        public static Language FromFile(string fileName)
        {
            Language obj = null;
            if (File.Exists(fileName))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Language));
                XmlTextReader reader = new XmlTextReader(fileName);
                // With no resolver, references to external DTDs or entities in the file are not
                // fetched.
                reader.XmlResolver = null;
                try
                {
                    obj = (Language)serializer.Deserialize(reader);
                }
                catch { }
                finally
                {
                    reader.Close();
                }
            }
            return obj;
        }

        /// <summary>
        /// Reads every file in the Language folder, whatever its extension, and keeps each one that
        /// deserializes. Files that fail return null from FromFile and are skipped, and the
        /// try/catch around each file keeps one failure from stopping the loop. The order of
        /// Languages follows Directory.GetFiles, whose order is not guaranteed.
        /// </summary>
        private static void LoadLanguages()
        {
            // The folder sits directly under Program.Path; a missing folder leaves Languages
            // empty.
            string path = Program.Path + @"\Language";
            if (Directory.Exists(path))
            {
                string[] files = Directory.GetFiles(path);
                foreach (string file in files)
                {
                    try
                    {
                        Language lang = Language.FromFile(file);
                        if (lang != null)
                        {
                            // Contains uses the overridden Equals, so a later file with the same
                            // LanguageName is ignored and the first one read wins.
                            if (!Languages.Contains(lang))
                            {
                                FileInfo fi = new FileInfo(file);
                                // The culture is the file name without its extension, in lower
                                // case: "PT-BR.xml" has length 9 and extension length 4, so it
                                // gives "pt-br".
                                lang.UICulture = fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length).ToLower();
                                Languages.Add(lang);
                            }
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Setting runs four steps in order: it stores the value, points CurrentDataBind at it so
        /// bound controls reread their text, raises LanguageChangedEvent and finally switches the
        /// calling thread's UI culture. Event handlers therefore see the new Current but still the
        /// old thread culture.
        /// </summary>
        public static Language Current
        {
            get
            {
                return _Current;
            }
            set
            {
                _Current = value;
                CurrentDataBind.DataSource = value;
                if (LanguageChangedEvent != null)
                    LanguageChangedEvent(null, null);
                try
                {
                    // Only the calling thread is switched. A culture name that CultureInfo rejects
                    // throws and is ignored here, so the previous culture stays while the strings
                    // have already changed.
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(_Current.UICulture);
                }
                catch { }
            }
        }

        #region Equals GetHashCode
        /// <summary>
        /// Two languages are equal when their LanguageName texts match exactly. Culture and strings
        /// are not compared, which is what lets LoadLanguages detect duplicates.
        /// </summary>
        public override bool Equals(object obj)
        {
            return (obj is Language) ? LanguageName.Equals(((Language)obj).LanguageName) : false;
        }

        /// <summary>
        /// Hashes the same single field that Equals compares, so equal languages hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return LanguageName.GetHashCode();
        }
        #endregion
    }
}
