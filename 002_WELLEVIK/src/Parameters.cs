/*
 * Holds one set of image-adjustment settings (toggles, slider values, white-balance gains and
 * eight curve-point lists) and, through static members, manages the preset catalogue and the
 * single live settings object. The static constructor merges eight coded presets with presets read
 * from an XML file, sorts them by display label, and makes _Current a fresh Default with a
 * snapshot in _CurrentCopy. SetValues copies a chosen preset field by field into _Current,
 * refreshes the snapshot and raises ParamatersChangedEvent; Reset and SetParameters both go
 * through it. ImageParameters flattens the live values for processing, while Serialize, ToArray
 * and the preset file turn instances into XML and back.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Xml;

namespace WELLEVIK
{
    /// <summary>
    /// Equality, hashing and ordering all key on Name, so two instances with the same Name count as
    /// the same preset in List.Contains, Remove and the lookups below, whatever their other values.
    /// </summary>
    [Serializable]
    public class Parameters : IComparable
    {
        #region Static

        #region Curves

        /// <summary>
        /// Lookup tables shared by every instance, each with 360 float entries indexed 0 to 359.
        /// </summary>
        public static float[] SBrightnessTable = new float[360];
        public static float[] SMicrodetailsTable = new float[360];
        public static float[] SHueTable = new float[360];
        public static float[] SSaturationTable = new float[360];
        public static float[] SLightsBrightnessTable = new float[360];
        public static float[] SLightsMicrodetailsTable = new float[360];
        public static float[] SLightsHueTable = new float[360];
        public static float[] SLightsSaturationTable = new float[360];

        /// <summary>
        /// Static raw pointers shared by all instances; this class only declares them and never
        /// assigns or reads them.
        /// </summary>
        public unsafe static float* BrightnessTable;
        public unsafe static float* MicrodetailsTable;
        public unsafe static float* SaturationTable;
        public unsafe static float* HueTable;
        public unsafe static float* LightsBrightnessTable;
        public unsafe static float* LightsMicrodetailsTable;
        public unsafe static float* LightsSaturationTable;
        public unsafe static float* LightsHueTable;

        #endregion

        #region Static

        /// <summary>
        /// Backing field for Modify. SetValues copies it into _Current, and LoadPresets keeps a
        /// non-user preset from the file only when this flag is set.
        /// </summary>
        private bool _Modify;

        #endregion

        #region Parameters

        /// <summary>
        /// Backing field for Gamma, which always holds a value rounded to two decimals by the
        /// property setter.
        /// </summary>
        private float _Gamma;

        #endregion

        #region Point

        /// <summary>
        /// Curve points start as empty lists. The public setters store PointLCH.Clone of the
        /// assigned list rather than the list itself.
        /// </summary>
        private List<PointLCH> _BrightnessPoints = new List<PointLCH>();
        private List<PointLCH> _MicrodetailsPoints = new List<PointLCH>();
        private List<PointLCH> _SaturationPoints = new List<PointLCH>();
        private List<PointLCH> _HuePoints = new List<PointLCH>();

        private List<PointLCH> _LightsBrightnessPoints = new List<PointLCH>();
        private List<PointLCH> _LightsMicrodetailsPoints = new List<PointLCH>();
        private List<PointLCH> _LightsSaturationPoints = new List<PointLCH>();
        private List<PointLCH> _LightsHuePoints = new List<PointLCH>();

        #endregion

        #endregion

        /// <summary>
        /// Only the six white-balance gains get a non-zero start value (1.0); every other slider is
        /// 0, every toggle is false and Name is null until set.
        /// </summary>
        public Parameters()
        {
            WhiteBalanceR = 1.0f;
            WhiteBalanceG = 1.0f;
            WhiteBalanceB = 1.0f;

            LightsWhiteBalanceR = 1.0f;
            LightsWhiteBalanceG = 1.0f;
            LightsWhiteBalanceB = 1.0f;
        }

        public string Name { get; set; }
        public bool User { get; set; }
        /// <summary>
        /// Marks a built-in preset as changed, so that LoadPresets keeps it from the file instead
        /// of rebuilding it from code.
        /// </summary>
        public bool Modify { get { return _Modify; } set { _Modify = value; } }

        public bool Light { get; set; }
        public bool Color { get; set; }
        public bool NoiseReduction { get; set; }
        public bool UnsharpMask { get; set; }
        public bool GaussianBlur { get; set; }

        public float Brightness { get; set; }
        public float LightsBrightness { get; set; }
        public float Microdetails { get; set; }
        public float LightsMicrodetails { get; set; }
        public float Contrast { get; set; }
        /// <summary>
        /// Rounds on every assignment, so a stored 1.234 reads back as 1.23; SetValues and
        /// deserialization also pass through this rounding.
        /// </summary>
        public float Gamma { get { return _Gamma; } set { _Gamma = (float)Math.Round(value, 2); } }
        public float HighlightProtection { get; set; }
        public float ShadowProtection { get; set; }
        public float HighlightDetails { get; set; }
        public float Microcontrast { get; set; }
        public float Black { get; set; }
        public float MidtoneContrast { get; set; }

        public float ColorSaturation { get; set; }
        public float ColorLightsSaturation { get; set; }
        public float ColorHue { get; set; }
        public float ColorLightsHue { get; set; }
        public float ColorWarmth { get; set; }
        public float ColorLightsWarmth { get; set; }

        public float WhiteBalanceR { get; set; }
        public float WhiteBalanceG { get; set; }
        public float WhiteBalanceB { get; set; }

        public float LightsWhiteBalanceR { get; set; }
        public float LightsWhiteBalanceG { get; set; }
        public float LightsWhiteBalanceB { get; set; }

        public float NoiseReductionLuminance { get; set; }
        public float NoiseReductionChrominance { get; set; }

        public float UnsharpMaskIntensity { get; set; }
        public float UnsharpMaskRadius { get; set; }

        public float GaussianBlurIntensity { get; set; }
        public float GaussianBlurRadius { get; set; }

        /// <summary>
        /// The getter hands out the instance's own list, so edits to it change this object
        /// directly. Assigning goes through PointLCH.Clone, which is what Clone, SetValues and the
        /// static constructor rely on to avoid sharing lists.
        /// </summary>
        public List<PointLCH> BrightnessPoints { get { return _BrightnessPoints; } set { _BrightnessPoints = PointLCH.Clone(value); } }
        public List<PointLCH> MicrodetailsPoints { get { return _MicrodetailsPoints; } set { _MicrodetailsPoints = PointLCH.Clone(value); } }
        public List<PointLCH> SaturationPoints { get { return _SaturationPoints; } set { _SaturationPoints = PointLCH.Clone(value); } }
        public List<PointLCH> HuePoints { get { return _HuePoints; } set { _HuePoints = PointLCH.Clone(value); } }

        public List<PointLCH> LightsBrightnessPoints { get { return _LightsBrightnessPoints; } set { _LightsBrightnessPoints = PointLCH.Clone(value); } }
        public List<PointLCH> LightsMicrodetailsPoints { get { return _LightsMicrodetailsPoints; } set { _LightsMicrodetailsPoints = PointLCH.Clone(value); } }
        public List<PointLCH> LightsSaturationPoints { get { return _LightsSaturationPoints; } set { _LightsSaturationPoints = PointLCH.Clone(value); } }
        public List<PointLCH> LightsHuePoints { get { return _LightsHuePoints; } set { _LightsHuePoints = PointLCH.Clone(value); } }

        /// <summary>
        /// Per-instance notification raised only by Changed; it is separate from the static
        /// ParamatersChangedEvent that SetValues raises.
        /// </summary>
        public event EventHandler ParameterChanged;

        /// <summary>
        /// Raises ParameterChanged with a null EventArgs when a handler is attached; otherwise it
        /// does nothing.
        /// </summary>
        public void Changed()
        {
            if (ParameterChanged != null)
                ParameterChanged(this, null);
        }

        /// <summary>
        /// Builds a new value on every read. The five toggles and the static Original flag become
        /// bytes 1 or 0, the sliders are copied as they are, and no curve-point list is passed on.
        /// </summary>
        public ImageParameters ImageParameters
        {
            get
            {
                return new ImageParameters()
                {
                    Light = (byte)(Light ? 1 : 0),
                    Color = (byte)(Color ? 1 : 0),
                    NoiseReduction = (byte)(NoiseReduction ? 1 : 0),
                    UnsharpMask = (byte)(UnsharpMask ? 1 : 0),
                    GaussianBlur = (byte)(GaussianBlur ? 1 : 0),
                    Original = (byte)(Original ? 1 : 0),
                    Brightness = this.Brightness,
                    LightsBrightness = this.LightsBrightness,
                    Microdetails = this.Microdetails,
                    LightsMicrodetails = this.LightsMicrodetails,
                    Contrast = this.Contrast,
                    Gamma = this.Gamma,
                    HighlightProtection = this.HighlightProtection,
                    ShadowProtection = this.ShadowProtection,
                    HighlightDetails = this.HighlightDetails,
                    Microcontrast = this.Microcontrast,
                    Black = this.Black,
                    MidtoneContrast = this.MidtoneContrast,

                    ColorSaturation = this.ColorSaturation,
                    ColorLightsSaturation = this.ColorLightsSaturation,
                    ColorHue = this.ColorHue,
                    ColorLightsHue = this.ColorLightsHue,
                    ColorWarmth = this.ColorWarmth,
                    ColorLightsWarmth = this.ColorLightsWarmth,

                    WhiteBalanceR = this.WhiteBalanceR,
                    WhiteBalanceG = this.WhiteBalanceG,
                    WhiteBalanceB = this.WhiteBalanceB,

                    LightsWhiteBalanceR = this.LightsWhiteBalanceR,
                    LightsWhiteBalanceG = this.LightsWhiteBalanceG,
                    LightsWhiteBalanceB = this.LightsWhiteBalanceB,

                    NoiseReductionLuminance = this.NoiseReductionLuminance,
                    NoiseReductionChrominance = this.NoiseReductionChrominance,

                    UnsharpMaskIntensity = this.UnsharpMaskIntensity,
                    UnsharpMaskRadius = this.UnsharpMaskRadius,

                    GaussianBlurIntensity = this.GaussianBlurIntensity,
                    GaussianBlurRadius = this.GaussianBlurRadius
                };
            }
        }

        /// <summary>
        /// MemberwiseClone copies every field, including the list references. Re-assigning each
        /// list through its setter then stores PointLCH.Clone's result in the copy, so the copy
        /// does not keep the references MemberwiseClone copied.
        /// </summary>
        public Parameters Clone()
        {
            Parameters parameters = (Parameters)this.MemberwiseClone();
            parameters.BrightnessPoints = this.BrightnessPoints;
            parameters.MicrodetailsPoints = this.MicrodetailsPoints;
            parameters.SaturationPoints = this.SaturationPoints;
            parameters.HuePoints = this.HuePoints;
            parameters.LightsBrightnessPoints = this.LightsBrightnessPoints;
            parameters.LightsMicrodetailsPoints = this.LightsMicrodetailsPoints;
            parameters.LightsSaturationPoints = this.LightsSaturationPoints;
            parameters.LightsHuePoints = this.LightsHuePoints;
            return parameters;
        }

        /// <summary>
        /// Only the Name matters. Two presets with equal names but different slider values compare
        /// equal, and anything that is not a Parameters compares unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            Parameters parameters = obj as Parameters;
            return parameters != null && this.Name.Equals(parameters.Name);
        }

        /// <summary>
        /// Matches Equals by hashing only Name, so Name must be set before an instance goes into a
        /// hashed collection.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Name.GetHashCode();
        }

        /// <summary>
        /// The eight built-in names map to labels from the current language, and any other name is
        /// shown as it is. The preset list is sorted by this text, so its order changes with the
        /// language.
        /// </summary>
        public override string ToString()
        {
            switch (Name)
            {
                case "Default": return Language.Current.DefaultPresetLabel;
                case "Dramatic": return Language.Current.DramaticPresetLabel;
                case "Interior": return Language.Current.InteriorPresetLabel;
                case "LDR": return Language.Current.LDRPresetLabel;
                case "Natural": return Language.Current.NaturalPresetLabel;
                case "Neutral": return Language.Current.NeutralPresetLabel;
                case "Night": return Language.Current.NightPresetLabel;
                case "Soft": return Language.Current.SoftPresetLabel;
                default: return Name;
            }
        }

        #region IComparable Members

        /// <summary>
        /// Orders by Name with string.CompareTo and returns -1 for a non-Parameters argument. The
        /// list sorts in this class compare ToString labels instead.
        /// </summary>
        public int CompareTo(object o)
        {
            Parameters parameters = o as Parameters;
            if (parameters != null)
                return this.Name.CompareTo(parameters.Name);
            else
                return -1;
        }

        #endregion

        #region Static

        #region Parameters

        /// <summary>
        /// Returns the stored list entry itself, not a copy, so changes to the result alter the
        /// catalogue. An unknown name yields a newly built Default.
        /// </summary>
        public static Parameters GetParameters(string name)
        {
            foreach (Parameters parameters in _PresetsList)
            {
                if (parameters.Name == name)
                    return parameters;
            }

            return Parameters.Default;
        }

        /// <summary>
        /// Each test builds a fresh built-in instance just to read its Name, and a match returns
        /// that new instance. For example, a preset named "Night" gets an untouched coded Night
        /// back, and a user name such as "Mine" gets null.
        /// </summary>
        public static Parameters GetDefault(Parameters parameters)
        {
            if (Parameters.Default.Name == parameters.Name)
                return Parameters.Default;

            if (Parameters.Dramatic.Name == parameters.Name)
                return Parameters.Dramatic;

            if (Parameters.Interior.Name == parameters.Name)
                return Parameters.Interior;

            if (Parameters.LDR.Name == parameters.Name)
                return Parameters.LDR;

            if (Parameters.Natural.Name == parameters.Name)
                return Parameters.Natural;

            if (Parameters.Neutral.Name == parameters.Name)
                return Parameters.Neutral;

            if (Parameters.Night.Name == parameters.Name)
                return Parameters.Night;

            if (Parameters.Soft.Name == parameters.Name)
                return Parameters.Soft;

            return null;
        }

        #region Current

        [NonSerialized]
        private static bool _Original = false;
        [NonSerialized]
        private static Parameters _CurrentCopy;
        [NonSerialized]
        private static Parameters _Current;
        
        /// <summary>
        /// Global flag read by ImageParameters and sent to processing as byte 1 or 0; it is not
        /// stored per instance.
        /// </summary>
        public static bool Original { get { return _Original; } set { _Original = value; } }
        /// <summary>
        /// Snapshot that Reset restores and that SetValues uses when it is given null; SetValues
        /// replaces it after each application.
        /// </summary>
        public static Parameters CurrentCopy { get { return _CurrentCopy; } }
        /// <summary>
        /// The one live settings object. SetValues overwrites its fields in place, so holders of
        /// this reference see every change without re-reading the property.
        /// </summary>
        public static Parameters Current { get { return _Current; } }

        #endregion

        #region List

        [NonSerialized]
        private static List<Parameters> _PresetsList = new List<Parameters>();

        /// <summary>
        /// Returns the live list, not a copy. AddPreset and RemovePreset also write it to disk,
        /// while direct edits through this property are not saved by themselves.
        /// </summary>
        public static List<Parameters> PresetsList { get { return _PresetsList; } }

        #endregion

        #region Memory

        /// <summary>
        /// Set by SetValues: true when a separate snapshot was supplied, false otherwise.
        /// </summary>
        public static bool History = false;

        #endregion

        #region Static Constructor

        /// <summary>
        /// Runs once before first use. The field initializer for _PresetsList has already run, so
        /// the loaded and coded presets can be added to it here.
        /// </summary>
        static Parameters()
        {
            List<Parameters> parametersList = new List<Parameters>();

            // Each of these property reads builds a new object, so the catalogue never shares
            // instances with later calls to Default, Night and the others.
            parametersList.Add(Default);
            parametersList.Add(Dramatic);
            parametersList.Add(Interior);
            parametersList.Add(LDR);
            parametersList.Add(Natural);
            parametersList.Add(Neutral);
            parametersList.Add(Night);
            parametersList.Add(Soft);

            // LoadPresets returns only entries marked User or Modify, and an empty list when the
            // file is missing or unreadable.
            List<Parameters> presetsList = LoadPresets();
            if (presetsList != null)
            {
                foreach (Parameters parameters in presetsList)
                {
                    // A non-user entry from the file is a changed built-in. Because Equals
                    // compares Name, it removes the coded preset of the same name, so a saved,
                    // changed "Night" takes the coded Night's place. User presets are added
                    // without that check, even if their name matches a built-in.
                    if (!parameters.User)
                    {
                        if (parametersList.Contains(parameters))
                            parametersList.Remove(parameters);
                    }

                    _PresetsList.Add(parameters);
                }
            }

            // Coded presets not replaced above are added after the loaded ones, and then
            // everything is ordered by display label.
            _PresetsList.AddRange(parametersList);
            _PresetsList.Sort((p1, p2) => p1.ToString().CompareTo(p2.ToString()));

            // Default builds a new instance here, so _Current is not the "Default" entry in the
            // list and editing it leaves the catalogue unchanged.
            _Current = Parameters.Default;
            // Each list is assigned to itself so that it goes through the setter and is replaced
            // by PointLCH.Clone's result.
            _Current.BrightnessPoints = Parameters.Current.BrightnessPoints;
            _Current.MicrodetailsPoints = Parameters.Current.MicrodetailsPoints;
            _Current.SaturationPoints = Parameters.Current.SaturationPoints;
            _Current.HuePoints = Parameters.Current.HuePoints;

            _Current.LightsBrightnessPoints = Parameters.Current.LightsBrightnessPoints;
            _Current.LightsMicrodetailsPoints = Parameters.Current.LightsMicrodetailsPoints;
            _Current.LightsSaturationPoints = Parameters.Current.LightsSaturationPoints;
            _Current.LightsHuePoints = Parameters.Current.LightsHuePoints;
            // The first snapshot equals the starting state, so Reset before any change restores
            // Default's values.
            _CurrentCopy = Parameters.Current.Clone();

            // Labels depend on the language, so a language change re-sorts the list to keep it in
            // display order.
            Language.LanguageChangedEvent += new EventHandler(Language_LanguageChangedEvent);
        }

        private static void Language_LanguageChangedEvent(object sender, EventArgs e)
        {
            Parameters.PresetsList.Sort((p1, p2) => p1.ToString().CompareTo(p2.ToString()));
        }

        #endregion

        #region Methods

        /// <summary>
        /// Matches by Name only. When a catalogue entry shares _Current's name it is returned even
        /// if _Current has since been edited; otherwise _Current itself comes back.
        /// </summary>
        public static Parameters GetCurrentParameters()
        {
            foreach (Parameters parameters in _PresetsList)
            {
                if (parameters.Equals(Parameters._Current))
                    return parameters;
            }

            return Parameters._Current;
        }

        /// <summary>
        /// Re-applies the snapshot. Because SetValues is called without a separate copy, the
        /// snapshot is then rebuilt from the restored _Current.
        /// </summary>
        public static void Reset()
        {
            SetValues(Parameters._CurrentCopy);
        }

        /// <summary>
        /// Applies a catalogue preset by name; an unknown name applies a fresh Default through
        /// GetParameters.
        /// </summary>
        public static void SetParameters(string name)
        {
            SetValues(GetParameters(name));
        }

        /// <summary>
        /// Static notification raised with null sender and arguments at the end of each SetValues
        /// call.
        /// </summary>
        public static event EventHandler ParamatersChangedEvent;

        /// <summary>
        /// Copies every setting from parameters into the existing _Current instead of replacing it,
        /// then refreshes the snapshot and notifies listeners. copyParameters, when given, becomes
        /// the snapshot in place of the newly applied state.
        /// </summary>
        public static void SetValues(Parameters parameters, Parameters copyParameters)
        {
            Parameters.History = copyParameters != null;

            // A null source means "restore the snapshot", which is how Reset ends up here.
            if (parameters == null)
                parameters = Parameters.CurrentCopy;

            _Current.Modify = parameters.Modify;

            // Name is copied but User is not, so _Current keeps its own User value while taking on
            // the source's name.
            _Current.Name = parameters.Name;
            _Current.Light = parameters.Light;
            _Current.Color = parameters.Color;
            _Current.NoiseReduction = parameters.NoiseReduction;
            _Current.UnsharpMask = parameters.UnsharpMask;
            _Current.GaussianBlur = parameters.GaussianBlur;

            _Current.Brightness = parameters.Brightness;
            _Current.LightsBrightness = parameters.LightsBrightness;
            _Current.Microdetails = parameters.Microdetails;
            _Current.LightsMicrodetails = parameters.LightsMicrodetails;
            _Current.Contrast = parameters.Contrast;
            _Current.Gamma = parameters.Gamma;
            _Current.HighlightProtection = parameters.HighlightProtection;
            _Current.ShadowProtection = parameters.ShadowProtection;
            _Current.HighlightDetails = parameters.HighlightDetails;
            _Current.Microcontrast = parameters.Microcontrast;
            _Current.Black = parameters.Black;
            _Current.MidtoneContrast = parameters.MidtoneContrast;

            _Current.ColorSaturation = parameters.ColorSaturation;
            _Current.ColorLightsSaturation = parameters.ColorLightsSaturation;
            _Current.ColorHue = parameters.ColorHue;
            _Current.ColorLightsHue = parameters.ColorLightsHue;
            _Current.ColorWarmth = parameters.ColorWarmth;
            _Current.ColorLightsWarmth = parameters.ColorLightsWarmth;

            _Current.WhiteBalanceR = parameters.WhiteBalanceR;
            _Current.WhiteBalanceG = parameters.WhiteBalanceG;
            _Current.WhiteBalanceB = parameters.WhiteBalanceB;

            _Current.LightsWhiteBalanceR = parameters.LightsWhiteBalanceR;
            _Current.LightsWhiteBalanceG = parameters.LightsWhiteBalanceG;
            _Current.LightsWhiteBalanceB = parameters.LightsWhiteBalanceB;


            _Current.NoiseReductionLuminance = parameters.NoiseReductionLuminance;
            _Current.NoiseReductionChrominance = parameters.NoiseReductionChrominance;

            _Current.UnsharpMaskIntensity = parameters.UnsharpMaskIntensity;
            _Current.UnsharpMaskRadius = parameters.UnsharpMaskRadius;

            _Current.GaussianBlurIntensity = parameters.GaussianBlurIntensity;
            _Current.GaussianBlurRadius = parameters.GaussianBlurRadius;

            // These assignments go through the setters, so _Current gets cloned lists rather than
            // the source's own.
            _Current.BrightnessPoints = parameters.BrightnessPoints;
            _Current.MicrodetailsPoints = parameters.MicrodetailsPoints;
            _Current.SaturationPoints = parameters.SaturationPoints;
            _Current.HuePoints = parameters.HuePoints;

            _Current.LightsBrightnessPoints = parameters.LightsBrightnessPoints;
            _Current.LightsMicrodetailsPoints = parameters.LightsMicrodetailsPoints;
            _Current.LightsSaturationPoints = parameters.LightsSaturationPoints;
            _Current.LightsHuePoints = parameters.LightsHuePoints;

            // Without a separate copy the snapshot is the state just applied. With one, the
            // snapshot is a clone of that copy, so a later Reset goes back to it rather than to
            // this state.
            if (copyParameters == null)
                _CurrentCopy = _Current.Clone();
            else
                _CurrentCopy = copyParameters.Clone();

            // Raised only after _Current and the snapshot are both updated, so handlers read
            // consistent values.
            if (ParamatersChangedEvent != null)
                ParamatersChangedEvent(null, null);
        }

        /// <summary>
        /// Shorthand for applying a preset with no separate snapshot, so the snapshot becomes the
        /// applied state.
        /// </summary>
        public static void SetValues(Parameters parameters)
        {
            Parameters.SetValues(parameters, null);
        }

        #region Default

        /// <summary>
        /// Every read returns a new object, so callers can change the result freely. All eight
        /// coded presets have every toggle on, Gamma 1, unit white-balance gains and the same
        /// noise-reduction, unsharp-mask and blur values.
        /// </summary>
        public static Parameters Default { get { return new Parameters() { Name = "Default", User = false, Light = true, Color = true, NoiseReduction = true, UnsharpMask = true, GaussianBlur = true, Brightness = 0, LightsBrightness = 0, Microdetails = 30, LightsMicrodetails = 30, Contrast = 0, Gamma = 1, HighlightProtection = 0, ShadowProtection = 30, HighlightDetails = 50, Microcontrast = 20, Black = 20, MidtoneContrast = 50, ColorSaturation = 0, ColorLightsSaturation = 0, ColorHue = 0, ColorLightsHue = 0, ColorWarmth = 0, ColorLightsWarmth = 0, WhiteBalanceR = 1.0f, WhiteBalanceG = 1.0f, WhiteBalanceB = 1.0f, LightsWhiteBalanceR = 1.0f, LightsWhiteBalanceG = 1.0f, LightsWhiteBalanceB = 1.0f, NoiseReductionLuminance = 0, NoiseReductionChrominance = 0, UnsharpMaskIntensity = 0, UnsharpMaskRadius = 5, GaussianBlurIntensity = 0, GaussianBlurRadius = 15 }; } }

        #endregion

        #region Dramatic

        /// <summary>
        /// Differs from Default in Microdetails 50, LightsMicrodetails 75 and HighlightDetails 75.
        /// </summary>
        public static Parameters Dramatic { get { return new Parameters() { Name = "Dramatic", User = false, Light = true, Color = true, NoiseReduction = true, UnsharpMask = true, GaussianBlur = true, Brightness = 0, LightsBrightness = 0, Microdetails = 50, LightsMicrodetails = 75, Contrast = 0, Gamma = 1, HighlightProtection = 0, ShadowProtection = 30, HighlightDetails = 75, Microcontrast = 20, Black = 20, MidtoneContrast = 50, ColorSaturation = 0, ColorLightsSaturation = 0, ColorHue = 0, ColorLightsHue = 0, ColorWarmth = 0, ColorLightsWarmth = 0, WhiteBalanceR = 1.0f, WhiteBalanceG = 1.0f, WhiteBalanceB = 1.0f, LightsWhiteBalanceR = 1.0f, LightsWhiteBalanceG = 1.0f, LightsWhiteBalanceB = 1.0f, NoiseReductionLuminance = 0, NoiseReductionChrominance = 0, UnsharpMaskIntensity = 0, UnsharpMaskRadius = 5, GaussianBlurIntensity = 0, GaussianBlurRadius = 15 }; } }

        #endregion

        #region Interior

        /// <summary>
        /// Compared with Default: lower microdetail (10 and 15), HighlightDetails 40, stronger
        /// Microcontrast 40, Black 0 and MidtoneContrast 30.
        /// </summary>
        public static Parameters Interior { get { return new Parameters() { Name = "Interior", User = false, Light = true, Color = true, NoiseReduction = true, UnsharpMask = true, GaussianBlur = true, Brightness = 0, LightsBrightness = 0, Microdetails = 10, LightsMicrodetails = 15, Contrast = 0, Gamma = 1, HighlightProtection = 0, ShadowProtection = 30, HighlightDetails = 40, Microcontrast = 40, Black = 0, MidtoneContrast = 30, ColorSaturation = 0, ColorLightsSaturation = 0, ColorHue = 0, ColorLightsHue = 0, ColorWarmth = 0, ColorLightsWarmth = 0, WhiteBalanceR = 1.0f, WhiteBalanceG = 1.0f, WhiteBalanceB = 1.0f, LightsWhiteBalanceR = 1.0f, LightsWhiteBalanceG = 1.0f, LightsWhiteBalanceB = 1.0f, NoiseReductionLuminance = 0, NoiseReductionChrominance = 0, UnsharpMaskIntensity = 0, UnsharpMaskRadius = 5, GaussianBlurIntensity = 0, GaussianBlurRadius = 15 }; } }

        #endregion

        #region LDR

        /// <summary>
        /// The only coded preset with non-zero Brightness (30) and HighlightProtection (60); it
        /// also sets ShadowProtection and MidtoneContrast to 0.
        /// </summary>
        public static Parameters LDR { get { return new Parameters() { Name = "LDR", User = false, Light = true, Color = true, NoiseReduction = true, UnsharpMask = true, GaussianBlur = true, Brightness = 30, LightsBrightness = 0, Microdetails = 0, LightsMicrodetails = 20, Contrast = 0, Gamma = 1, HighlightProtection = 60, ShadowProtection = 0, HighlightDetails = 20, Microcontrast = 30, Black = 20, MidtoneContrast = 0, ColorSaturation = 0, ColorLightsSaturation = 0, ColorHue = 0, ColorLightsHue = 0, ColorWarmth = 0, ColorLightsWarmth = 0, WhiteBalanceR = 1.0f, WhiteBalanceG = 1.0f, WhiteBalanceB = 1.0f, LightsWhiteBalanceR = 1.0f, LightsWhiteBalanceG = 1.0f, LightsWhiteBalanceB = 1.0f, NoiseReductionLuminance = 0, NoiseReductionChrominance = 0, UnsharpMaskIntensity = 0, UnsharpMaskRadius = 5, GaussianBlurIntensity = 0, GaussianBlurRadius = 15 }; } }

        #endregion

        #region Natural

        public static Parameters Natural { get { return new Parameters() { Name = "Natural", User = false, Light = true, Color = true, NoiseReduction = true, UnsharpMask = true, GaussianBlur = true, Brightness = 0, LightsBrightness = 0, Microdetails = 15, LightsMicrodetails = 15, Contrast = 0, Gamma = 1, HighlightProtection = 0, ShadowProtection = 30, HighlightDetails = 30, Microcontrast = 10, Black = 20, MidtoneContrast = 30, ColorSaturation = 0, ColorLightsSaturation = 0, ColorHue = 0, ColorLightsHue = 0, ColorWarmth = 0, ColorLightsWarmth = 0, WhiteBalanceR = 1.0f, WhiteBalanceG = 1.0f, WhiteBalanceB = 1.0f, LightsWhiteBalanceR = 1.0f, LightsWhiteBalanceG = 1.0f, LightsWhiteBalanceB = 1.0f, NoiseReductionLuminance = 0, NoiseReductionChrominance = 0, UnsharpMaskIntensity = 0, UnsharpMaskRadius = 5, GaussianBlurIntensity = 0, GaussianBlurRadius = 15 }; } }

        #endregion

        #region Neutral

        /// <summary>
        /// Every adjustment slider is 0, leaving only the shared unit white balance and the fixed
        /// radii.
        /// </summary>
        public static Parameters Neutral { get { return new Parameters() { Name = "Neutral", User = false, Light = true, Color = true, NoiseReduction = true, UnsharpMask = true, GaussianBlur = true, Brightness = 0, LightsBrightness = 0, Microdetails = 0, LightsMicrodetails = 0, Contrast = 0, Gamma = 1, HighlightProtection = 0, ShadowProtection = 0, HighlightDetails = 0, Microcontrast = 0, Black = 0, MidtoneContrast = 0, ColorSaturation = 0, ColorLightsSaturation = 0, ColorHue = 0, ColorLightsHue = 0, ColorWarmth = 0, ColorLightsWarmth = 0, WhiteBalanceR = 1.0f, WhiteBalanceG = 1.0f, WhiteBalanceB = 1.0f, LightsWhiteBalanceR = 1.0f, LightsWhiteBalanceG = 1.0f, LightsWhiteBalanceB = 1.0f, NoiseReductionLuminance = 0, NoiseReductionChrominance = 0, UnsharpMaskIntensity = 0, UnsharpMaskRadius = 5, GaussianBlurIntensity = 0, GaussianBlurRadius = 15 }; } }

        #endregion

        #region Night

        /// <summary>
        /// Microdetails and LightsMicrodetails 50, HighlightDetails 75 and a lower ShadowProtection
        /// of 20 compared with Default's 30.
        /// </summary>
        public static Parameters Night { get { return new Parameters() { Name = "Night", User = false, Light = true, Color = true, NoiseReduction = true, UnsharpMask = true, GaussianBlur = true, Brightness = 0, LightsBrightness = 0, Microdetails = 50, LightsMicrodetails = 50, Contrast = 0, Gamma = 1, HighlightProtection = 0, ShadowProtection = 20, HighlightDetails = 75, Microcontrast = 30, Black = 20, MidtoneContrast = 50, ColorSaturation = 0, ColorLightsSaturation = 0, ColorHue = 0, ColorLightsHue = 0, ColorWarmth = 0, ColorLightsWarmth = 0, WhiteBalanceR = 1.0f, WhiteBalanceG = 1.0f, WhiteBalanceB = 1.0f, LightsWhiteBalanceR = 1.0f, LightsWhiteBalanceG = 1.0f, LightsWhiteBalanceB = 1.0f, NoiseReductionLuminance = 0, NoiseReductionChrominance = 0, UnsharpMaskIntensity = 0, UnsharpMaskRadius = 5, GaussianBlurIntensity = 0, GaussianBlurRadius = 15 }; } }

        #endregion

        #region Soft

        /// <summary>
        /// No microdetail or microcontrast, with HighlightDetails and MidtoneContrast at 30.
        /// </summary>
        public static Parameters Soft { get { return new Parameters() { Name = "Soft", User = false, Light = true, Color = true, NoiseReduction = true, UnsharpMask = true, GaussianBlur = true, Brightness = 0, LightsBrightness = 0, Microdetails = 0, LightsMicrodetails = 0, Contrast = 0, Gamma = 1, HighlightProtection = 0, ShadowProtection = 30, HighlightDetails = 30, Microcontrast = 0, Black = 20, MidtoneContrast = 30, ColorSaturation = 0, ColorLightsSaturation = 0, ColorHue = 0, ColorLightsHue = 0, ColorWarmth = 0, ColorLightsWarmth = 0, WhiteBalanceR = 1.0f, WhiteBalanceG = 1.0f, WhiteBalanceB = 1.0f, LightsWhiteBalanceR = 1.0f, LightsWhiteBalanceG = 1.0f, LightsWhiteBalanceB = 1.0f, NoiseReductionLuminance = 0, NoiseReductionChrominance = 0, UnsharpMaskIntensity = 0, UnsharpMaskRadius = 5, GaussianBlurIntensity = 0, GaussianBlurRadius = 15 }; } }

        #endregion

        #endregion

        #region Presets

        /// <summary>
        /// Built fresh on each read from the user's application-data folder; save and load both use
        /// this single fixed file.
        /// </summary>
        private static string _File { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\BRIVAVIK-HDR\\Presets2.xml"; } }

        /// <summary>
        /// Writes this instance as XML text into a StringBuilder. Errors are swallowed, so a
        /// failure returns whatever was written so far, possibly an empty string.
        /// </summary>
        public string Serialize()
        {
            StringBuilder stringBuffer = new StringBuilder();
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(Parameters));
            try
            {
                XmlTextWriter xmlTextWriter = new XmlTextWriter(new StringWriter(stringBuffer));
                try
                {
                    xmlSerializer.Serialize(xmlTextWriter, this);
                }
                catch { }
                finally { xmlTextWriter.Close(); }
            }
            catch { }
            return stringBuffer.ToString();
        }

        /// <summary>
        /// Reverse of Serialize. It returns null instead of throwing when the text is not valid XML
        /// for this type.
        /// </summary>
        public static Parameters Deserialize(string s)
        {
            Parameters parameters = null;
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(Parameters));
            XmlTextReader xmlTextReader = new XmlTextReader(new StringReader(s));
            // With no resolver, the reader does not fetch external resources that the document
            // refers to.
            xmlTextReader.XmlResolver = null;
            try
            {
                parameters = (Parameters)xmlSerializer.Deserialize(xmlTextReader);
            }
            catch { }
            finally { xmlTextReader.Close(); }
            return parameters;
        }

        /// <summary>
        /// Writes the whole catalogue, coded presets included, as indented UTF-8 XML. Any failure,
        /// such as a missing folder, is swallowed and nothing is reported.
        /// </summary>
        private static void SavePresets()
        {
        	XmlSerializer xmlSerializer = new XmlSerializer(typeof(List<Parameters>));
        	try
        	{
        		XmlTextWriter xmlTextWriter = new XmlTextWriter(_File, System.Text.Encoding.UTF8);
           		try
            	{
            		xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
            		xmlSerializer.Serialize(xmlTextWriter, _PresetsList);
            	}
            	catch{}
           		finally { xmlTextWriter.Close();}
            }
        	catch{}
       	}
        
        /// <summary>
        /// Reads the preset file and keeps only entries that are user presets or changed built-ins.
        /// Unchanged built-ins in the file are dropped, because the static constructor rebuilds
        /// them from code.
        /// </summary>
        private static List<Parameters> LoadPresets()
        {
            List<Parameters> parametersList = new List<Parameters>();

            // A missing file is not an error; it yields the same empty list as an unreadable one.
            if (System.IO.File.Exists(_File))
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(List<Parameters>));
            	XmlTextReader xmlTextReader = new XmlTextReader(_File);
                xmlTextReader.XmlResolver = null;

                try
            	{
                	List<Parameters> list = (List<Parameters>) xmlSerializer.Deserialize(xmlTextReader);

                	foreach (Parameters p in list)
                	{
                    	// For example, a file holding Default (neither flag), a changed Night
                    	// (Modify) and a user "Mine" (User) yields [Night, Mine].
                    	if ((p.User) || (p.Modify))
                    	{
                        	parametersList.Add(p);
                    	}
                	}
                }
            	catch{}
            	finally { xmlTextReader.Close();}
            }

            return parametersList;
        }

        /// <summary>
        /// No duplicate check is made: adding a second preset with an existing Name leaves both in
        /// the list. The list is re-sorted by label and then saved at once.
        /// </summary>
        public static void AddPreset(Parameters parameters)
        {
            _PresetsList.Add(parameters);
            _PresetsList.Sort((p1, p2) => p1.ToString().CompareTo(p2.ToString()));

            SavePresets();
        }
        
        /// <summary>
        /// Removes the first entry whose Name matches, not necessarily the same object. The list
        /// stays sorted, so only a save follows.
        /// </summary>
        public static void RemovePreset(Parameters parameters)
        {
            _PresetsList.Remove(parameters);

            SavePresets();
        }

        /// <summary>
        /// Serializes this instance to indented UTF-8 XML bytes; the result is XML even though the
        /// local name suggests a binary format. Any failure returns null.
        /// </summary>
        public byte[] ToArray()
        {
            byte[] buffer = null;
            XmlSerializer binaryFormatter = new XmlSerializer(typeof(Parameters));
            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    XmlTextWriter xmlTextWriter = new XmlTextWriter(stream, System.Text.Encoding.UTF8);
                    try
                    {
                    	xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                        binaryFormatter.Serialize(xmlTextWriter, this);
                        buffer = stream.ToArray();
                    }
                    catch { }
                    finally { xmlTextWriter.Close(); }
                }
            }
            catch { }

            return buffer;
        }

        /// <summary>
        /// Returns null for a null buffer or for bytes that do not deserialize; a failure inside
        /// the inner try is swallowed and falls through to the final return.
        /// </summary>
        public static Parameters FromArray(byte[] buffer)
        {
        	if (buffer != null)
        	{
        		try
        		{
        			using (MemoryStream stream = new MemoryStream(buffer))
        			{
        				XmlSerializer binaryFormatter = new XmlSerializer(typeof(Parameters));
                		XmlTextReader xmlTextReader = new XmlTextReader(stream);
                		xmlTextReader.XmlResolver = null;
                		try { return (Parameters)binaryFormatter.Deserialize(xmlTextReader); }
                		catch { }
                		finally { xmlTextReader.Close(); }
        			}
        		}
        		catch { return null; }
        	}
        	return null;
        }
        #endregion

        #endregion

        #endregion
    }
}
