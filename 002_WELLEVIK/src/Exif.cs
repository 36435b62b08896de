/*
 * Reads an image file's metadata through ExifToolWrapper's text output, turns each tag into a
 * typed field, and writes those fields into a WPF BitmapMetadata by EXIF tag number. The
 * constructor does all parsing. Rational and SRational pack a fraction into 64 bits, numerator low
 * and denominator high, and small structs map exiftool's labels to numeric codes. CopyTo builds
 * query paths rooted at "/app1" and TifCopyTo builds paths without that prefix; both skip every
 * null value, so a tag that was absent or failed to parse is never written. ToArray and FromArray
 * round-trip the whole object through XML bytes.
 */
using System;
using System.IO;
using System.Xml;
using System.IO.Ports;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;

namespace WELLEVIK
{
    /// <summary>
    /// Holds one image's values as public fields so that XmlSerializer writes them all; a null
    /// field, or a wrapper whose Value is null, marks a tag that was absent or unreadable.
    /// </summary>
    [Serializable]
    public class Exif
    {
        /// <summary>
        /// Kept as the exact text exiftool printed for DateTimeOriginal and passed to SetQuery
        /// unchanged as a string.
        /// </summary>
        public string DateTimeGenerated = null;
        public string CameraMaker = null;
        public string CameraModel = null;
        /// <summary>
        /// A default Rational has Value and Values null and _Precision 0, so a tag the constructor
        /// never fills prints as an empty string and CopyTo skips it.
        /// </summary>
        public Rational FNumber = new Rational();
        public Rational ExposureTime = new Rational();
        /// <summary>
        /// Null when the tag is absent or its text isn't a single whole number from 0 to 65535.
        /// </summary>
        public ushort? ISO = null;
        /// <summary>
        /// The only signed fraction here, so it uses SRational, which keeps a negative numerator.
        /// </summary>
        public SRational ExposureBias = new SRational();
        public Rational FocalLength = new Rational();
        public Rational ApertureValue = new Rational();
        public Rational MaxApertureValue = new Rational();

        /// <summary>
        /// Each wrapper holds the numeric code chosen from exiftool's label, or null for a label
        /// its switch doesn't list.
        /// </summary>
        public MeteringModeType MeteringMode = new MeteringModeType();
        public FlashType Flash = new FlashType();
        public ExposureProgramType ExposureProgram = new ExposureProgramType();
        public WhiteBalanceType WhiteBalance = new WhiteBalanceType();
        public ColorSpaceType ColorSpace = new ColorSpaceType();
        /// <summary>
        /// Null when absent or unparsed; otherwise written as a ushort under key 41989.
        /// </summary>
        public ushort? FocalLengthIn35mmFormat = null;

        public string Artist = null;
        public string LensMake = null;
        public string LensModel = null;
        /// <summary>
        /// Always read, but written only when the caller's orientation flag is true.
        /// </summary>
        public OrientationType Orientation = new OrientationType();

        /// <summary>
        /// Filled through the separator constructor, so its parts live in Values and Value stays
        /// null; the same holds for GPSLatitude and GPSLongitude, and CopyTo writes Values for all
        /// three.
        /// </summary>
        public Rational GPSTimeStamp = new Rational();
        public string GPSMapDatum = null;
        public string GPSDateStamp = null;
        public GPSAltitudeRefType GPSAltitudeRef = new GPSAltitudeRefType();
        /// <summary>
        /// Unlike the coordinates, altitude is a single fraction in Value.
        /// </summary>
        public Rational GPSAltitude = new Rational();
        /// <summary>
        /// Reference letters stay as exiftool's text, such as "N" or "E", and are written as
        /// strings.
        /// </summary>
        public string GPSLatitudeRef = null;
        public Rational GPSLatitude = new Rational();
        public string GPSLongitudeRef = null;
        public Rational GPSLongitude = new Rational();

        /// <summary>
        /// Reads every tag through ExifToolWrapper and maps its text form to a field. A missing or
        /// unparseable tag leaves the field null rather than throwing.
        /// </summary>
        public Exif(string file)
        {
            // One Run collects the file's tags; each Find below looks one up by name, and a null
            // result means the tag is absent.
            ExifToolWrapper exif = new ExifToolWrapper();
            exif.Run(file, true);

            // Text tags are copied only when found, so a missing one keeps its null initializer.
            ExifTagItem? tag = exif.Find("DateTimeOriginal"); if (tag != null) DateTimeGenerated = ((ExifTagItem)tag).value;
            tag = exif.Find("Make"); if (tag != null) CameraMaker = ((ExifTagItem)tag).value;
            tag = exif.Find("Model"); if (tag != null) CameraModel = ((ExifTagItem)tag).value;
            // Precision 1 selects the decimal parser: "5.6" stores 56 in the low half and 10 in
            // the high half, and ToString prints "5.6".
            tag = exif.Find("FNumber"); FNumber = new Rational(tag == null ? null : ((ExifTagItem)tag).value, 1);
            // Exposure time arrives as a fraction such as "1/250", so precision -1 selects the "/"
            // parser. That stores the denominator in the high 32 bits and the numerator in the low
            // 32 bits. A long exposure arrives as a decimal such as "0.5" or "15".
            tag = exif.Find("ExposureTime"); ExposureTime = new Rational(tag == null ? null : ((ExifTagItem)tag).value);
            // A failed parse is swallowed, leaving ISO null.
            tag = exif.Find("ISO"); if (tag != null) { try { ISO = ushort.Parse(((ExifTagItem)tag).value); } catch { } }
            // Exposure compensation arrives as "0", "-1", "+1/3", "-2/3" or "-0.7".
            tag = exif.Find("ExposureCompensation"); ExposureBias = new SRational(tag == null ? null : ((ExifTagItem)tag).value, 1);
            // Precision 0 prints a whole number; the parser keeps only the first token, so "50.0
            // mm" stores 500 over 10 and prints "50".
            tag = exif.Find("FocalLength"); FocalLength = new Rational(tag == null ? null : ((ExifTagItem)tag).value, 0);
            // exiftool prints both apertures as f-numbers, while their tags hold APEX units.
            tag = exif.Find("Aperture"); ApertureValue = new Rational(tag == null ? null : Apex(((ExifTagItem)tag).value), 2);
            tag = exif.Find("MaxApertureValue"); MaxApertureValue = new Rational(tag == null ? null : Apex(((ExifTagItem)tag).value), 2);

            // Each label constructor compares exiftool's text exactly, case included; any other
            // text, or null for a missing tag, yields a null code that CopyTo skips.
            tag = exif.Find("MeteringMode"); MeteringMode = new MeteringModeType(tag == null ? null : ((ExifTagItem)tag).value);
            tag = exif.Find("Flash"); Flash = new FlashType(tag == null ? null : ((ExifTagItem)tag).value);
            tag = exif.Find("ExposureProgram"); ExposureProgram = new ExposureProgramType(tag == null ? null : ((ExifTagItem)tag).value);
            tag = exif.Find("WhiteBalance"); WhiteBalance = new WhiteBalanceType(tag == null ? null : ((ExifTagItem)tag).value);
            tag = exif.Find("ColorSpace"); ColorSpace = new ColorSpaceType(tag == null ? null : ((ExifTagItem)tag).value);
            // Only the text before the first space is parsed, so "75 mm" gives 75, while a decimal
            // such as "52.5" fails and leaves the field null.
            tag = exif.Find("FocalLengthIn35mmFormat"); if (tag != null) { try { FocalLengthIn35mmFormat = ushort.Parse(((ExifTagItem)tag).value.Split(' ')[0]); } catch { } }

            tag = exif.Find("Artist"); if (tag != null) Artist = ((ExifTagItem)tag).value;
            tag = exif.Find("LensMake"); if (tag != null) LensMake = ((ExifTagItem)tag).value;
            tag = exif.Find("LensModel"); if (tag != null) LensModel = ((ExifTagItem)tag).value;
            // exiftool's orientation label, such as "Rotate 90 CW", becomes its code, here 6.
            tag = exif.Find("Orientation"); Orientation = new OrientationType(tag == null ? null : ((ExifTagItem)tag).value);

            // Splitting "12:34:56" at ':' gives three entries in Values, each over 1; a part like
            // "56.5" becomes 565 over 10.
            tag = exif.Find("GPSTimeStamp"); GPSTimeStamp = new Rational(tag == null ? null : ((ExifTagItem)tag).value, ':');
            tag = exif.Find("GPSMapDatum"); if (tag != null) GPSMapDatum = ((ExifTagItem)tag).value;
            tag = exif.Find("GPSDateStamp"); if (tag != null) GPSDateStamp = ((ExifTagItem)tag).value;
            // exiftool prints altitude as a number, " m ", then the reference, such as "123.4 m
            // Above Sea Level".
            tag = exif.Find("GPSAltitude");
            if (tag != null)
            {
                // The two-slot array is a fallback only. If the split succeeds it is replaced by
                // however many parts the split returned, so a value with no " m " separator, such
                // as "123.4 m" without its reference, yields one part and no reference.
                string[] Altitude = new string[2];
                try
                {
                    Altitude = ((ExifTagItem)tag).value.Split(new string[] { " m " }, StringSplitOptions.RemoveEmptyEntries);
                }
                catch { }
                // Rational keeps only the first space-separated token, so "123.4" and a leftover
                // "123.4 m" both store 1234 over 10, which precision 0 prints as "123". If the
                // split threw, Altitude[0] is null and Value stays null.
                GPSAltitude = new Rational(Altitude[0], 0);
                // The text after " m " maps "Above Sea Level" to 0 and "Below Sea Level" to 1;
                // anything else gives null.
                GPSAltitudeRef = new GPSAltitudeRefType(Altitude.Length > 1 ? Altitude[1] : null);
            }
            tag = exif.Find("GPSLatitude");
            if (tag != null)
            {
                string[] Latitude = new string[2];
                try
                {
                    // Turns a form like `52 deg 31' 12.34" N` into "52 31 12.34" and "N". The
                    // degree marker becomes a space, the minute mark is dropped, and the text is
                    // split at the closing second mark, which a value without its reference ends with.
                    Latitude = ((ExifTagItem)tag).value.Replace(" deg ", " ").Replace("'", "").Split(new string[] { "\" ", "\"" }, StringSplitOptions.RemoveEmptyEntries);
                }
                catch { }
                // Splitting at spaces gives one fraction per part: "52 31 12.34" becomes 52 over
                // 1, 31 over 1 and 1234 over 100. If the split threw, Latitude[0] is null and
                // Values stays null.
                GPSLatitude = new Rational(Latitude[0], ' ');
                // A value without a reference after its closing second mark splits into one part,
                // so the reference stays null.
                GPSLatitudeRef = Latitude.Length > 1 ? Latitude[1] : null;
            }
            // Same conversion as latitude: `13 deg 24' 56.78" E` gives "13 24 56.78" and "E", then
            // 13, 24 and 5678 over 100.
            tag = exif.Find("GPSLongitude");
            if (tag != null)
            {
                string[] Longitude = new string[2];
                try
                {
                    Longitude = ((ExifTagItem)tag).value.Replace(" deg ", " ").Replace("'", "").Split(new string[] { "\" ", "\"" }, StringSplitOptions.RemoveEmptyEntries);
                }
                catch { }
                GPSLongitude = new Rational(Longitude[0], ' ');
                GPSLongitudeRef = Longitude.Length > 1 ? Longitude[1] : null;
            }
            tag = null;
        }

        /// <summary>
        /// The APEX value 2 log2(N) of the f-number N, as text with two decimals: "5.6" gives
        /// "4.97". Text that is no number gives null.
        /// </summary>
        private static string Apex(string fNumber)
        {
            double value;
            // Invariant culture reads "5.6" the same on any locale and makes the result always use
            // '.', which the Rational parser counts decimals after.
            if (!double.TryParse(fNumber, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)) return null;
            // An f-number below 1 gives a negative result, such as "-0.58" for 0.8, which the
            // unsigned Rational parser cannot read, so its Value stays null.
            return (2 * Math.Log(value, 2)).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor; an object built this way keeps
        /// the field initializers until deserialization overwrites the fields that the XML holds.
        /// </summary>
        public Exif()
        {
        }

        /// <summary>
        /// Writes each non-null field into the "/app1" paths by tag number. SetInfo and SetGPS call
        /// SetQuery only for a non-null value and nothing is removed, so a tag whose field is null
        /// keeps whatever the metadata already held.
        /// </summary>
        public void CopyTo(BitmapMetadata metadata, bool orientation)
        {
            // Keys 271, 272, 274 and 315 are at or below 4096 and take the shorter path; every
            // other key in this list is above it and takes the "/subifd" path.
            SetInfo(DateTimeGenerated, metadata, 36867);
            SetInfo(CameraMaker, metadata, 271);
            SetInfo(CameraModel, metadata, 272);
            // Rationals pass their packed ulong, numerator low and denominator high; a null Value
            // boxes to null and is skipped.
            SetInfo(FNumber.Value, metadata, 33437);
            SetInfo(ExposureTime.Value, metadata, 33434);
            // ISO and FocalLengthIn35mmFormat box as ushort when set and as null otherwise.
            SetInfo(ISO, metadata, 34855);
            SetInfo(ExposureBias.Value, metadata, 37380);
            SetInfo(FocalLength.Value, metadata, 37386);
            SetInfo(ApertureValue.Value, metadata, 37378);
            SetInfo(MaxApertureValue.Value, metadata, 37381);
            SetInfo(MeteringMode.Value, metadata, 37383);
            SetInfo(Flash.Value, metadata, 37385);
            SetInfo(ExposureProgram.Value, metadata, 34850);
            SetInfo(WhiteBalance.Value, metadata, 41987);
            SetInfo(FocalLengthIn35mmFormat, metadata, 41989);
            SetInfo(Artist, metadata, 315);
            SetInfo(LensMake, metadata, 42035);
            SetInfo(LensModel, metadata, 42036);
            // With false, no orientation entry is written by this call.
            if (orientation) SetInfo(Orientation.Value, metadata, 274);

            // Time, latitude and longitude pass their whole Values array, one packed fraction per
            // part; a null array skips the tag.
            SetGPS(GPSTimeStamp.Values, metadata, 7);
            SetGPS(GPSMapDatum, metadata, 18);
            SetGPS(GPSDateStamp, metadata, 29);
            // The altitude reference boxes as a byte, the type GPSAltitudeRefType stores.
            SetGPS(GPSAltitudeRef.Value, metadata, 5);
            SetGPS(GPSAltitude.Value, metadata, 6);
            SetGPS(GPSLatitudeRef, metadata, 1);
            SetGPS(GPSLatitude.Values, metadata, 2);
            SetGPS(GPSLongitudeRef, metadata, 3);
            SetGPS(GPSLongitude.Values, metadata, 4);
        }
        /// <summary>
        /// The same tags and values as CopyTo, in the same order, through paths that start at
        /// "/ifd" instead of "/app1/ifd".
        /// </summary>
        public void TifCopyTo(BitmapMetadata metadata, bool orientation)
        {
            TifSetInfo(DateTimeGenerated, metadata, 36867);
            TifSetInfo(CameraMaker, metadata, 271);
            TifSetInfo(CameraModel, metadata, 272);
            TifSetInfo(FNumber.Value, metadata, 33437);
            TifSetInfo(ExposureTime.Value, metadata, 33434);
            TifSetInfo(ISO, metadata, 34855);
            TifSetInfo(ExposureBias.Value, metadata, 37380);
            TifSetInfo(FocalLength.Value, metadata, 37386);
            TifSetInfo(ApertureValue.Value, metadata, 37378);
            TifSetInfo(MaxApertureValue.Value, metadata, 37381);
            TifSetInfo(MeteringMode.Value, metadata, 37383);
            TifSetInfo(Flash.Value, metadata, 37385);
            TifSetInfo(ExposureProgram.Value, metadata, 34850);
            TifSetInfo(WhiteBalance.Value, metadata, 41987);
            TifSetInfo(FocalLengthIn35mmFormat, metadata, 41989);
            TifSetInfo(Artist, metadata, 315);
            TifSetInfo(LensMake, metadata, 42035);
            TifSetInfo(LensModel, metadata, 42036);
            if (orientation) TifSetInfo(Orientation.Value, metadata, 274);

            TifSetGPS(GPSTimeStamp.Values, metadata, 7);
            TifSetGPS(GPSMapDatum, metadata, 18);
            TifSetGPS(GPSDateStamp, metadata, 29);
            TifSetGPS(GPSAltitudeRef.Value, metadata, 5);
            TifSetGPS(GPSAltitude.Value, metadata, 6);
            TifSetGPS(GPSLatitudeRef, metadata, 1);
            TifSetGPS(GPSLatitude.Values, metadata, 2);
            TifSetGPS(GPSLongitudeRef, metadata, 3);
            TifSetGPS(GPSLongitude.Values, metadata, 4);
        }

        /// <summary>
        /// Builds the same path that SetInfo builds for a key, and returns null when the metadata
        /// doesn't contain that query rather than calling GetQuery on it.
        /// </summary>
        private object GetInfo(BitmapMetadata metadata, int key)
        {
            string type = "";
            // 4096 splits the keys used here: the low ones, from 271 to 315, take the shorter
            // path.
            if (key > 4096)
            {
                type = "/app1/ifd/exif/subifd:{uint=" + key.ToString() + "}";
            }
            else
            {
                type = "/app1/ifd/exif:{uint=" + key.ToString() + "}";
            }

            if (metadata.ContainsQuery(type))
            {
                return metadata.GetQuery(type);
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Returns at once on null, so callers can pass every field and only those that hold a
        /// value reach SetQuery.
        /// </summary>
        private void SetInfo(object value, BitmapMetadata metadata, int key)
        {
            if (value == null) return;
            string type = "";
            if (key > 4096)
            {
                type = "/app1/ifd/exif/subifd:{uint=" + key.ToString() + "}";
            }
            else
            {
                type = "/app1/ifd/exif:{uint=" + key.ToString() + "}";
            }
            metadata.SetQuery(type, value);
        }
        /// <summary>
        /// Matches SetInfo, but the paths start at "/ifd".
        /// </summary>
        private void TifSetInfo(object value, BitmapMetadata metadata, int key)
        {
            if (value == null) return;
            string type = "";
            if (key > 4096)
            {
                type = "/ifd/exif/subifd:{uint=" + key.ToString() + "}";
            }
            else
            {
                type = "/ifd/exif:{uint=" + key.ToString() + "}";
            }
            metadata.SetQuery(type, value);
        }
        /// <summary>
        /// GPS tags share one path prefix, and the key alone picks the entry, with no 4096 split.
        /// </summary>
        private void SetGPS(object value, BitmapMetadata metadata, int key)
        {
            if (value == null) return;
            metadata.SetQuery("/app1/ifd/gps/subifd:{uint=" + key.ToString() + "}", value);
        }
        private void TifSetGPS(object value, BitmapMetadata metadata, int key)
        {
            if (value == null) return;
            metadata.SetQuery("/ifd/gps/subifd:{uint=" + key.ToString() + "}", value);
        }

        /// <summary>
        /// Save exif as an array
        /// </summary>
        public byte[] ToArray()
        {
            // Serializes every public field, including the nested structs' Value, Values and
            // _Precision, to indented UTF-8 XML. Any failure is swallowed and the method returns
            // null.
            byte[] arrBytExif = null;
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(Exif));
            try
            {
                using (MemoryStream MS = new MemoryStream())
                {
                    // The using block disposes only the stream, so the writer is closed in
                    // finally.
                    XmlTextWriter XTW = new XmlTextWriter(MS, System.Text.Encoding.UTF8);
                    try
                    {
                        XTW.Formatting = Formatting.Indented;
                        serializer.Serialize(XTW, this);
                        // Taken inside the try, so a failed Serialize leaves the result null.
                        arrBytExif = MS.ToArray();
                    }
                    catch { }
                    finally { XTW.Close(); }
                }
            }
            catch
            {
            }
            return arrBytExif;
        }
        /// <summary>
        /// Extract Exif from buffer
        /// </summary>
        public static Exif FromArray(byte[] buffer)
        {
            // Returns null for a null buffer, for XML that doesn't deserialize as Exif, or for any
            // other failure; a failed Deserialize is swallowed and falls through to the last
            // return.
            if (buffer != null)
            {
                try
                {
                    using (MemoryStream MS = new MemoryStream(buffer))
                    {
                        System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(Exif));
                        XmlTextReader XTR = new XmlTextReader(MS);
                        // With no resolver, a DTD or external entity named in the buffer isn't
                        // fetched.
                        XTR.XmlResolver = null;
                        try
                        {
                            return (Exif)serializer.Deserialize(XTR);
                        }
                        catch { }
                        finally { XTR.Close(); }
                    }
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// An unsigned fraction packed into a ulong, with the numerator in the low 32 bits and the
        /// denominator in the high 32 bits. Value holds one fraction and Values holds several, one
        /// per part of a multi-part tag.
        /// </summary>
        [Serializable]
        public struct Rational
        {
            public ulong? Value;
            public ulong[] Values;

            /// <summary>
            /// A value of -1 makes ToString print "n/d". Any other value prints a decimal with that
            /// many digits. Public, so that ToArray and FromArray keep it.
            /// </summary>
            public int _Precision;

            public Rational(string value)
                : this(value, -1)
            {
            }

            /// <summary>
            /// Parses each part as a decimal into Values, with _Precision -1. Null input throws
            /// inside the try and leaves Values null.
            /// </summary>
            public Rational(string value, char separator)
            {
                Value = null;
                Values = null;
                _Precision = -1;
                try
                {
                    string[] strs = value.Split(separator);
                    Values = new ulong[strs.Length];
                    for (int i = 0; i < strs.Length; i++)
                    {
                        // The digits after the first '.' or ',' set the power of ten: "12.34" has
                        // two, so it becomes 1234 plus 100 shifted into the high half.
                        int decimals = strs[i].IndexOf('.');
                        if (decimals < 0) decimals = strs[i].IndexOf(',');
                        if (decimals >= 0)
                        {
                            decimals = strs[i].Length - decimals - 1;
                        }
                        else
                        {
                            decimals = 0;
                        }
                        // Both marks are removed before parsing, so "12,34" reads the same as
                        // "12.34".
                        Values[i] = ulong.Parse(strs[i].Replace(".", "").Replace(",", "")) + ((ulong)(Math.Pow(10, decimals)) << 32);
                    }
                }
                catch { }
            }

            /// <summary>
            /// Null or empty text leaves Value null but still records the precision, so ToString
            /// prints an empty string.
            /// </summary>
            public Rational(string value, int precision)
            {
                Value = null;
                Values = null;
                _Precision = precision;
                if (String.IsNullOrEmpty(value)) return;
                // Input without a '/', such as "0.5", takes the decimal parser.
                if (precision == -1 && value.IndexOf('/') >= 0)
                {
                    string[] strs = value.Split('/');
                    // strs[1] is the denominator: "1/250" gives 250 shifted left 32 plus 1. Text
                    // with several '/' uses only its first two parts.
                    try { Value = ((ulong.Parse(strs[1])) << 32) + ulong.Parse(strs[0]); }
                    catch { }
                }
                else
                {
                    // Only the first space-separated token is parsed, which drops a unit such as "
                    // mm"; a minus sign makes ulong.Parse throw, leaving Value null.
                    value = value.Split(' ')[0];
                    try
                    {
                        int decimals = value.IndexOf('.');
                        if (decimals < 0) decimals = value.IndexOf(',');
                        if (decimals >= 0)
                        {
                            decimals = value.Length - decimals - 1;
                        }
                        else
                        {
                            decimals = 0;
                        }
                        Value = ulong.Parse(value.Replace(".", "").Replace(",", "")) + ((ulong)(Math.Pow(10, decimals)) << 32);
                    }
                    catch { }
                }
            }

            public Rational(object value)
                : this(value, -1)
            {
            }

            /// <summary>
            /// Unboxes a ulong; a value boxed as any other type throws InvalidCastException.
            /// </summary>
            public Rational(object value, int precision)
            {
                Values = null;
                if (value != null) Value = (ulong)value; else Value = null;
                _Precision = precision;
            }

            /// <summary>
            /// Compares Value only; Values and _Precision are ignored, so "5.6" read at precision 1
            /// equals "5.6" read at precision 2, and two coordinate Rationals with null Value are
            /// equal whatever their Values.
            /// </summary>
            public static bool operator ==(Rational v1, Rational v2)
            {
                return (v1.Value == v2.Value);
            }

            public static bool operator !=(Rational v1, Rational v2)
            {
                return (v1.Value != v2.Value);
            }

            public override bool Equals(object obj)
            {
                return (obj is Rational) && (Value.Equals(((Rational)obj).Value));
            }

            /// <summary>
            /// The low 32 bits, the numerator, serve as hash, so equal Values give equal hashes.
            /// </summary>
            public override int GetHashCode()
            {
                return ((Value == null) ? 0 : ((int)Value));
            }

            /// <summary>
            /// At -1 it prints the stored halves, so "0.5" parsed at -1 prints "5/10". Otherwise
            /// both halves are cast to int and divided as float: 1234 over 100 at precision 1
            /// prints "12.3", formatted in the current culture.
            /// </summary>
            public override string ToString()
            {
                if (Value == null) return String.Empty;
                if (_Precision == -1)
                    return string.Format("{0}/{1}", (uint)Value, (uint)(Value >> 32));
                else
                {
                    string format = "{0:F" + _Precision + "}";
                    return string.Format(format, ((float)(int)Value) / ((int)(Value >> 32)));
                }
            }
        }

        /// <summary>
        /// The signed counterpart of Rational for a single fraction: the low 32 bits hold the
        /// numerator's two's-complement bits and the high 32 bits hold the signed denominator.
        /// </summary>
        [Serializable]
        public struct SRational
        {
            public long? Value;

            /// <summary>
            /// As Rational's, public so that ToArray and FromArray keep it.
            /// </summary>
            public int _Precision;

            public SRational(string value)
                : this(value, -1)
            {
            }

            /// <summary>
            /// "-2/3" becomes 3 shifted left 32 plus 0xFFFFFFFE, the 32 bits of -2; "0" at
            /// precision 1 has no '/', so it becomes 0 over 1.
            /// </summary>
            public SRational(string value, int precision)
            {
                Value = null;
                _Precision = precision;
                if (String.IsNullOrEmpty(value)) return;
                // A fraction such as "-2/3" takes the "/" parser whatever the precision.
                if (precision == -1 || value.IndexOf('/') >= 0)
                {
                    // With precision -1 and no '/', strs has one part, so reading strs[1] throws
                    // and Value stays null.
                    string[] strs = value.Split('/');
                    // The numerator's 32 bits alone go in the low half, so that a negative one
                    // doesn't borrow from the denominator.
                    try { Value = ((long.Parse(strs[1])) << 32) + (uint)long.Parse(strs[0]); }
                    catch { }
                }
                else
                {
                    string[] strs = value.Split('/');
                    try
                    {
                        int decimals = value.IndexOf('.');
                        if (decimals < 0) decimals = value.IndexOf(',');
                        if (decimals >= 0)
                        {
                            decimals = value.Length - decimals - 1;
                        }
                        else
                        {
                            decimals = 0;
                        }
                        // Signed decimal input such as "-0.7" becomes the 32 bits of -7 plus
                        // (10 << 32). Casting the low half back to int recovers -7.
                        Value = (uint)long.Parse(value.Replace(".", "").Replace(",", "")) + ((long)(Math.Pow(10, decimals)) << 32);
                    }
                    catch { }
                }
            }

            public SRational(object value)
                : this(value, -1)
            {
            }

            /// <summary>
            /// Unboxes a long; a value boxed as any other type throws.
            /// </summary>
            public SRational(object value, int precision)
            {
                if (value != null) Value = (long)value; else Value = null;
                _Precision = precision;
            }

            public static bool operator ==(SRational v1, SRational v2)
            {
                return (v1.Value == v2.Value);
            }

            public static bool operator !=(SRational v1, SRational v2)
            {
                return (v1.Value != v2.Value);
            }

            public override bool Equals(object obj)
            {
                // Nullable Equals treats two null Values as equal, matching the == operator.
                return (obj is SRational) && (Value.Equals(((SRational)obj).Value));
            }

            public override int GetHashCode()
            {
                return ((Value == null) ? 0 : ((int)Value));
            }

            /// <summary>
            /// At -1 both halves print as signed ints, so "-2/3" prints "-2/3". Otherwise the
            /// quotient is rounded to _Precision places: -2 over 3 at precision 1 prints "-0.7",
            /// and 0 over 1 prints "0".
            /// </summary>
            public override string ToString()
            {
                if (Value == null) return String.Empty;
                if (_Precision == -1)
                    return string.Format("{0}/{1}", (int)Value, (int)(Value >> 32));
                else
                {
                    string format = "{0}";
                    return string.Format(format, Math.Round((double)(((float)(int)Value) / ((int)(Value >> 32))), _Precision));
                }
            }
        }

        /// <summary>
        /// Maps exiftool's exposure program labels to codes 0 to 9. ToString prints its own
        /// descriptions, which differ from the input labels: "Program AE" reads as 2 and prints
        /// "Normal program".
        /// </summary>
        [Serializable]
        public struct ExposureProgramType
        {
            public ushort? Value;

            public ExposureProgramType(string value)
            {
                switch (value)
                {
                    case "Not Defined":
                        this.Value = 0;
                        break;
                    case "Manual":
                        this.Value = 1;
                        break;
                    case "Program AE":
                        this.Value = 2;
                        break;
                    case "Aperture-priority AE":
                        this.Value = 3;
                        break;
                    case "Shutter speed priority AE":
                        this.Value = 4;
                        break;
                    case "Creative (Slow speed)":
                        this.Value = 5;
                        break;
                    case "Action (High speed)":
                        this.Value = 6;
                        break;
                    case "Portrait":
                        this.Value = 7;
                        break;
                    case "Landscape":
                        this.Value = 8;
                        break;
                    case "Bulb":
                        this.Value = 9;
                        break;
                    default:
                        this.Value = null;
                        break;
                }
            }

            /// <summary>
            /// Unboxes a ushort; a value boxed as any other type throws.
            /// </summary>
            public ExposureProgramType(object value)
            {
                if (value != null) this.Value = (ushort)value;
                else this.Value = null;
            }

            public static bool operator ==(ExposureProgramType v1, ExposureProgramType v2)
            {
                return (v1.Value == v2.Value);
            }

            public static bool operator !=(ExposureProgramType v1, ExposureProgramType v2)
            {
                return (v1.Value != v2.Value);
            }

            public override bool Equals(object obj)
            {
                return (obj is ExposureProgramType) && (Value.Equals(((ExposureProgramType)obj).Value));
            }

            public override int GetHashCode()
            {
                return ((Value == null) ? 0 : ((int)Value));
            }

            public override string ToString()
            {
                // A null Value matches no case, so it prints "Other", as does code 9, "Bulb".
                switch (Value)
                {
                    case 0: return "Not defined";
                    case 1: return "Manual";
                    case 2: return "Normal program";
                    case 3: return "Aperture priority";
                    case 4: return "Shutter priority";
                    case 5: return "Creative program";
                    case 6: return "Action program";
                    case 7: return "Portrait mode";
                    case 8: return "Landscape mode";
                    default: return "Other";
                }
            }
        }
        /// <summary>
        /// Labels map to codes 0 to 6, and "Other" maps to 255.
        /// </summary>
        [Serializable]
        public struct MeteringModeType
        {
            public ushort? Value;

            public MeteringModeType(string value)
            {
                switch (value)
                {
                    case "Unknown":
                        this.Value = 0;
                        break;
                    case "Average":
                        this.Value = 1;
                        break;
                    case "Center-weighted average":
                        this.Value = 2;
                        break;
                    case "Spot":
                        this.Value = 3;
                        break;
                    case "Multi-spot":
                        this.Value = 4;
                        break;
                    case "Multi-segment":
                        this.Value = 5;
                        break;
                    case "Partial":
                        this.Value = 6;
                        break;
                    case "Other":
                        this.Value = 255;
                        break;
                    default:
                        this.Value = null;
                        break;
                }
            }

            public MeteringModeType(object value)
            {
                if (value != null) this.Value = (ushort)value;
                else this.Value = null;
            }

            public static bool operator ==(MeteringModeType v1, MeteringModeType v2)
            {
                return (v1.Value == v2.Value);
            }

            public static bool operator !=(MeteringModeType v1, MeteringModeType v2)
            {
                return (v1.Value != v2.Value);
            }

            public override bool Equals(object obj)
            {
                return (obj is MeteringModeType) && (Value.Equals(((MeteringModeType)obj).Value));
            }

            public override int GetHashCode()
            {
                return ((Value == null) ? 0 : ((int)Value));
            }

            public override string ToString()
            {
                // Code 255, a null Value and any unlisted code print "Other"; code 5, read from
                // "Multi-segment", prints "Pattern".
                switch (Value)
                {
                    case 0: return "Uknow";
                    case 1: return "Average";
                    case 2: return "Center weighted average";
                    case 3: return "Spot";
                    case 4: return "Multi spot";
                    case 5: return "Pattern";
                    case 6: return "Partial";
                    default: return "Other";
                }
            }
        }
        /// <summary>
        /// Maps each combined exiftool flash label to its whole code, such as "Auto, Fired" to
        /// 0x0019.
        /// </summary>
        [Serializable]
        public struct FlashType
        {
            public ushort? Value;

            public FlashType(string value)
            {
                switch (value)
                {
                    case "No Flash": this.Value = 0x0000; break;
                    case "Fired": this.Value = 0x0001; break;
                    case "Fired, Return not detected": this.Value = 0x0005; break;
                    case "Fired, Return detected": this.Value = 0x0007; break;
                    case "On, Did not fire": this.Value = 0x0008; break;
                    case "On, Fired": this.Value = 0x0009; break;
                    case "On, Return not detected": this.Value = 0x000D; break;
                    case "On, Return detected": this.Value = 0x000F; break;
                    case "Off, Did not fire": this.Value = 0x0010; break;
                    case "Off, Did not fire, Return not detected": this.Value = 0x0014; break;
                    case "Auto, Did not fire": this.Value = 0x0018; break;
                    case "Auto, Fired": this.Value = 0x0019; break;
                    case "Auto, Fired, Return not detected": this.Value = 0x001D; break;
                    case "Auto, Fired, Return detected": this.Value = 0x001F; break;
                    case "No flash function": this.Value = 0x0020; break;
                    case "Off, No flash function": this.Value = 0x0030; break;
                    case "Fired, Red-eye reduction": this.Value = 0x0041; break;
                    case "Fired, Red-eye reduction, Return not detected": this.Value = 0x0045; break;
                    case "Fired, Red-eye reduction, Return detected": this.Value = 0x0047; break;
                    case "On, Red-eye reduction": this.Value = 0x0049; break;
                    case "On, Red-eye reduction, Return not detected": this.Value = 0x004D; break;
                    case "On, Red-eye reduction, Return detected": this.Value = 0x004F; break;
                    case "Off, Red-eye reduction": this.Value = 0x0050; break;
                    case "Auto, Did not fire, Red-eye reduction": this.Value = 0x0058; break;
                    case "Auto, Fired, Red-eye reduction": this.Value = 0x0059; break;
                    case "Auto, Fired, Red-eye reduction, Return not detected": this.Value = 0x005D; break;
                    case "Auto, Fired, Red-eye reduction, Return detected": this.Value = 0x005F; break;
                    default: this.Value = null; break;
                }
            }

            public FlashType(object value)
            {
                if (value != null) this.Value = (ushort)value;
                else this.Value = null;
            }

            public static bool operator ==(FlashType v1, FlashType v2)
            {
                return (v1.Value == v2.Value);
            }

            public static bool operator !=(FlashType v1, FlashType v2)
            {
                return (v1.Value != v2.Value);
            }

            public override bool Equals(object obj)
            {
                return (obj is FlashType) && (Value.Equals(((FlashType)obj).Value));
            }

            public override int GetHashCode()
            {
                return ((Value == null) ? 0 : ((int)Value));
            }

            public override string ToString()
            {
                // Lists fewer codes than the constructor: 0x0008, 0x0014, 0x0030, 0x0050, 0x0058
                // and 0x005F, as well as a null Value, print "Other".
                switch (Value)
                {
                    case 0x0000: return "Flash did not fire";
                    case 0x0001: return "Flash fired";
                    case 0x0005: return "Strobe return light not detected";
                    case 0x0007: return "Strobe return light detected";
                    case 0x0009: return "Flash fired, compulsory flash mode";
                    case 0x000D: return "Flash fired, compulsory flash mode, return light not detected";
                    case 0x000F: return "Flash fired, compulsory flash mode, return light detected";
                    case 0x0010: return "Flash did not fire, compulsory flash mode";
                    case 0x0018: return "Flash did not fire, auto mode";
                    case 0x0019: return "Flash fired, auto mode";
                    case 0x001D: return "Flash fired, auto mode, return light not detected";
                    case 0x001F: return "Flash fired, auto mode, return light detected";
                    case 0x0020: return "No flash function";
                    case 0x0041: return "Flash fired, red-eye reduction mode";
                    case 0x0045: return "Flash fired, red-eye reduction mode, return light not detected";
                    case 0x0047: return "Flash fired, red-eye reduction mode, return light detected";
                    case 0x0049: return "Flash fired, compulsory flash mode, red-eye reduction mode";
                    case 0x004D: return "Flash fired, compulsory flash mode, red-eye reduction mode, return light not detected";
                    case 0x004F: return "Flash fired, compulsory flash mode, red-eye reduction mode, return light detected";
                    case 0x0059: return "Flash fired, auto mode, red-eye reduction mode";
                    case 0x005D: return "Flash fired, auto mode, return light not detected, red-eye reduction mode";
                    default: return "Other";
                }
            }
        }

        /// <summary>
        /// Only "Auto" (0) and "Manual" (1) are recognized; any other text gives null.
        /// </summary>
        [Serializable]
        public struct WhiteBalanceType
        {
            public ushort? Value;

            public WhiteBalanceType(string value)
            {
                switch (value)
                {
                    case "Auto":
                        this.Value = 0;
                        break;
                    case "Manual":
                        this.Value = 1;
                        break;
                    default:
                        this.Value = null;
                        break;
                }
            }
            public WhiteBalanceType(object value)
            {
                if (value != null) this.Value = (ushort)value;
                else this.Value = null;
            }
            public static bool operator ==(WhiteBalanceType v1, WhiteBalanceType v2)
            {
                return (v1.Value == v2.Value);
            }
            public static bool operator !=(WhiteBalanceType v1, WhiteBalanceType v2)
            {
                return (v1.Value != v2.Value);
            }
            public override bool Equals(object obj)
            {
                return (obj is WhiteBalanceType) && (Value.Equals(((WhiteBalanceType)obj).Value));
            }
            public override int GetHashCode()
            {
                return ((Value == null) ? 0 : ((int)Value));
            }

            public override string ToString()
            {
                // Unlike the exposure and metering wrappers, an unset or unknown code prints null,
                // not "Other".
                switch (Value)
                {
                    case 0: return "Auto";
                    case 1: return "Manual";
                    default: return null;
                }
            }
        }
        /// <summary>
        /// Each label maps to a code and ToString gives back the same label; any other text or code
        /// gives null.
        /// </summary>
        [Serializable]
        public struct ColorSpaceType
        {
            public ushort? Value;

            public ColorSpaceType(string value)
            {
                switch (value)
                {
                    case "sRGB":
                        this.Value = 1;
                        break;
                    case "Adobe RGB":
                        this.Value = 2;
                        break;
                    case "Wide Gamut RGB":
                        this.Value = 0xfffd;
                        break;
                    case "ICC Profile":
                        this.Value = 0xfffe;
                        break;
                    case "Uncalibrated":
                        this.Value = 0xffff;
                        break;
                    default:
                        this.Value = null;
                        break;
                }
            }

            public ColorSpaceType(object value)
            {
                if (value != null) this.Value = (ushort)value;
                else this.Value = null;
            }

            public static bool operator ==(ColorSpaceType v1, ColorSpaceType v2)
            {
                return (v1.Value == v2.Value);
            }

            public static bool operator !=(ColorSpaceType v1, ColorSpaceType v2)
            {
                return (v1.Value != v2.Value);
            }

            public override bool Equals(object obj)
            {
                return (obj is ColorSpaceType) && (Value.Equals(((ColorSpaceType)obj).Value));
            }

            public override int GetHashCode()
            {
                return ((Value == null) ? 0 : ((int)Value));
            }

            public override string ToString()
            {
                switch (Value)
                {
                    case 1: return "sRGB";
                    case 2: return "Adobe RGB";
                    case 0xfffd: return "Wide Gamut RGB";
                    case 0xfffe: return "ICC Profile";
                    case 0xffff: return "Uncalibrated";
                    default: return null;
                }
            }
        }
        /// <summary>
        /// Codes 1 to 8 round-trip: ToString prints exactly the label the constructor accepts.
        /// </summary>
        [Serializable]
        public struct OrientationType
        {
            public ushort? Value;

            public OrientationType(string value)
            {
                switch (value)
                {
                    case "Horizontal (normal)": this.Value = 1; break;
                    case "Mirror horizontal": this.Value = 2; break;
                    case "Rotate 180": this.Value = 3; break;
                    case "Mirror vertical": this.Value = 4; break;
                    case "Mirror horizontal and rotate 270 CW": this.Value = 5; break;
                    case "Rotate 90 CW": this.Value = 6; break;
                    case "Mirror horizontal and rotate 90 CW": this.Value = 7; break;
                    case "Rotate 270 CW": this.Value = 8; break;
                    default: this.Value = null; break;
                }
            }
            public OrientationType(object value)
            {
                if (value != null) this.Value = (ushort)value;
                else this.Value = null;
            }

            public static bool operator ==(OrientationType v1, OrientationType v2)
            {
                return (v1.Value == v2.Value);
            }

            public static bool operator !=(OrientationType v1, OrientationType v2)
            {
                return (v1.Value != v2.Value);
            }

            public override bool Equals(object obj)
            {
                return (obj is OrientationType) && (Value.Equals(((OrientationType)obj).Value));
            }

            public override int GetHashCode()
            {
                return ((Value == null) ? 0 : ((int)Value));
            }

            public override string ToString()
            {
                switch (Value)
                {
                    case 1: return "Horizontal (normal)";
                    case 2: return "Mirror horizontal";
                    case 3: return "Rotate 180";
                    case 4: return "Mirror vertical";
                    case 5: return "Mirror horizontal and rotate 270 CW";
                    case 6: return "Rotate 90 CW";
                    case 7: return "Mirror horizontal and rotate 90 CW";
                    case 8: return "Rotate 270 CW";
                    default: return null;
                }
            }
        }

        /// <summary>
        /// Stored as a byte, so CopyTo passes SetQuery a boxed byte. The labels are the text
        /// exiftool prints after " m " in an altitude.
        /// </summary>
        [Serializable]
        public struct GPSAltitudeRefType
        {
            public byte? Value;

            public GPSAltitudeRefType(string value)
            {
                switch (value)
                {
                    case "Above Sea Level": this.Value = 0; break;
                    case "Below Sea Level": this.Value = 1; break;
                    default: this.Value = null; break;
                }
            }

            public GPSAltitudeRefType(object value)
            {
                // Unboxes a byte; a value boxed as any other type throws.
                if (value != null) this.Value = (byte)value;
                else this.Value = null;
            }

            public static bool operator ==(GPSAltitudeRefType v1, GPSAltitudeRefType v2)
            {
                return (v1.Value == v2.Value);
            }

            public static bool operator !=(GPSAltitudeRefType v1, GPSAltitudeRefType v2)
            {
                return (v1.Value != v2.Value);
            }

            public override bool Equals(object obj)
            {
                return (obj is GPSAltitudeRefType) && (Value.Equals(((GPSAltitudeRefType)obj).Value));
            }

            public override int GetHashCode()
            {
                return ((Value == null) ? 0 : ((int)Value));
            }

            public override string ToString()
            {
                switch (Value)
                {
                    case 0: return "Above Sea Level";
                    case 1: return "Below Sea Level";
                    default: return null;
                }
            }
        }
    }
}
