using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using WELLEVIK;
using Xunit;

namespace BRIVAVIK.Tests
{
    /// <summary>
    /// Presets, languages, settings, zip files, file kinds and curve points, as the program and its
    /// parent program use them. A fresh load runs in an application domain of its own, where the
    /// classes' static state starts anew.
    /// </summary>
    [Collection("Parameters.Current")]
    public class SharedClassesTests
    {
        static T InFreshDomain<T>(CrossAppDomainDelegate callback)
        {
            AppDomain domain = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(callback);
                return (T)domain.GetData("result");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Moves a user's file aside while a test writes its own there.
        /// </summary>
        static void WithFileAside(string file, Action action)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string aside = file + ".aside";
            if (File.Exists(file)) File.Move(file, aside);
            try { action(); }
            finally
            {
                File.Delete(file);
                if (File.Exists(aside)) File.Move(aside, file);
            }
        }

        static void AddPreset()
        {
            var preset = new Parameters { Name = "Mine", User = true, Brightness = 12 };
            preset.BrightnessPoints = new List<PointLCH> { new PointLCH(10, 20f, 30) };
            Parameters.AddPreset(preset);
        }

        static void ReadPreset()
        {
            Parameters preset = Parameters.GetParameters("Mine");
            AppDomain.CurrentDomain.SetData("result", preset.Name + " " + preset.Brightness + " " + preset.BrightnessPoints[0].X + " " + preset.BrightnessPoints[0].Y);
        }

        [Fact]
        public void AUserPresetIsSavedToPresets2AndReadByAFreshLoad()
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRIVAVIK-HDR", "Presets2.xml");
            WithFileAside(file, () =>
            {
                InFreshDomain<object>(AddPreset);
                Assert.True(File.Exists(file));
                Assert.Equal("Mine 12 10 20", InFreshDomain<string>(ReadPreset));
            });
        }

        [Fact]
        public void PresetsAreSetResetAndCarriedAsBytes()
        {
            Parameters.SetValues(Parameters.Night, Parameters.Soft);
            Assert.Equal("Night", Parameters.Current.Name);
            Assert.True(Parameters.History);
            Parameters.Reset();
            Assert.Equal("Soft", Parameters.Current.Name);
            Assert.Equal(Parameters.Soft.HighlightDetails, Parameters.Current.HighlightDetails);
            Assert.False(Parameters.History);

            Parameters preset = Parameters.Dramatic;
            preset.Gamma = 1.234f;
            preset.HuePoints = new List<PointLCH> { new PointLCH(5, -20f, 30) };
            Parameters copy = Parameters.FromArray(preset.ToArray());
            Assert.Equal("Dramatic", copy.Name);
            Assert.Equal(1.23f, copy.Gamma);
            Assert.Equal(preset.HuePoints, copy.HuePoints);
            Assert.Equal(preset.HighlightDetails, Parameters.Deserialize(preset.Serialize()).HighlightDetails);
            Assert.Null(Parameters.FromArray(new byte[] { 1, 2, 3 }));
        }

        static void SetLanguage()
        {
            Language.Set("sv");
            AppDomain.CurrentDomain.SetData("result", Language.Current.UICulture + " " + Language.Current.SavingImageLabel);
        }

        [Fact]
        public void ASavedLanguageFileIsFoundBySet()
        {
            string folder = Path.Combine(Program.Path, "Language");
            Directory.CreateDirectory(folder);
            new Language { LanguageName = "Svenska", SavingImageLabel = "Sparar bilden" }.Save(Path.Combine(folder, "sv.xml"));
            try
            {
                Assert.Equal("sv Sparar bilden", InFreshDomain<string>(SetLanguage));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void SettingsAreSavedAndLoaded()
        {
            WithFileAside(Path.Combine(Program.AppDataPath, "Settings.xml"), () =>
            {
                Settings.Default.BatchResize = 3;
                Settings.Default.MonitorProfile = "monitor.icc";
                Settings.Default.RAWColorSpace = ColorSpace.ProPhoto;
                Settings.Save();
                Settings loaded = Settings.Load();
                Assert.Equal(3, loaded.BatchResize);
                Assert.Equal("monitor.icc", loaded.MonitorProfile);
                Assert.Equal(ColorSpace.ProPhoto, loaded.RAWColorSpace);
            });
        }

        [Fact]
        public void ZipUtilZipsAFolderAndSkipsAnEntryThatClimbsOut()
        {
            string folder = TestImages.NewFolder();
            string source = Path.Combine(folder, "source");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "first");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "second");
            string zip = Path.Combine(folder, "files.zip");
            ZipUtil.ZipFiles(source, zip, "secret");

            string target = Path.Combine(folder, "target");
            ZipUtil.UnZipFiles(zip, target, "secret", true);
            Assert.Equal("first", File.ReadAllText(Path.Combine(target, "source", "a.txt")));
            Assert.Equal("second", File.ReadAllText(Path.Combine(target, "source", "sub", "b.txt")));
            Assert.False(File.Exists(zip));

            using (var stream = new ZipOutputStream(File.Create(zip)))
            {
                stream.PutNextEntry(new ZipEntry("../outside.txt"));
                stream.Write(new byte[] { 1 }, 0, 1);
            }
            ZipUtil.UnZipFiles(zip, target, null, false);
            Assert.False(File.Exists(Path.Combine(folder, "outside.txt")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void FileKindsAndCurvePoints()
        {
            Assert.True(Types.IsJpeg("A.JPG"));
            Assert.True(Types.IsRaw("shot.cr2"));
            Assert.True(Types.IsHdr("scene.exr"));
            Assert.False(Types.IsTiff("photo.jpg.bak"));
            Assert.Equal(new[] { "b.nef" }, Types.GetFiles(new[] { "a.jpg", "b.nef", "c.brivavik" }, ImageType2.RAW));

            var point = new PointLCH(360, 50, 720, 201);
            Assert.Equal(179, point.X);
            Assert.Equal(50f, point.Y);
            Assert.Equal(358, point.GetX(720));
            Assert.Equal(50, point.GetY(201));
        }
    }
}
