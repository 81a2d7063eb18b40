/*
 * xUnit tests that drive RatingColumnHandler the way Explorer and regasm would. The constructor
 * gives each test its own temp directory and resets the shared registry settings to 80, 0 and 90,
 * which is why parallel runs are turned off. Select hands files to the handler through a
 * DropDataObject, and Invoke builds a menu and then runs one command number. Results are checked
 * by loading the JPEG files written beside the inputs and reading their size, pixels or byte
 * length.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Privibex.Shell;
using ShellLib;
using Xunit;

// The tests share the settings under HKCU\Software\Image Right.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImageProcess.Tests
{
    public class RatingColumnHandlerTests : IDisposable
    {
        /// <summary>
        /// With 100 here, the handler's six commands get ids 101 to 106.
        /// </summary>
        const int idCmdFirst = 100;
        /// <summary>
        /// The folder has a unique name for each test class instance, and Dispose removes it with
        /// everything the handler wrote into it.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ImageProcess.Tests-" + Guid.NewGuid().ToString("N"));

        public RatingColumnHandlerTests()
        {
            Directory.CreateDirectory(dir);
            // The resize value of 80 is the percent behind command 4. The sizes expected below are
            // the truncated products, for example 101 × 80% = 80.8 → 80 and 51 × 80% = 40.8 → 40.
            SetSettings(80, 0, 90);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // Image Right's options dialog writes these DWORDs.
        static void SetSettings(int appResize, int appResizeMethod, int appSaveQuality)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Image Right"))
            {
                key.SetValue("appResize", appResize, RegistryValueKind.DWord);
                key.SetValue("appResizeMethod", appResizeMethod, RegistryValueKind.DWord);
                key.SetValue("appSaveQuality", appSaveQuality, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// The reddish noise is seeded with width × height, so two images of the same size get the
        /// same pixels. The noise also gives the JPEG encoder detail to spend bytes on.
        /// </summary>
        string MakeImage(string name, int width, int height, ImageFormat format)
        {
            string path = Path.Combine(dir, name);
            using (Bitmap bmp = new Bitmap(width, height))
            {
                Random random = new Random(width * height);
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        bmp.SetPixel(x, y, Color.FromArgb(200 + random.Next(56), random.Next(80), random.Next(80)));
                bmp.Save(path, format);
            }
            return path;
        }

        // Explorer's part: hand the selection over, build the menu, then invoke the item.
        static RatingColumnHandler Select(params string[] files)
        {
            // Mirrors ExplorerHost.Menu. The reference from GetIUnknownForObject is released as
            // soon as Initialize has returned.
            RatingColumnHandler handler = new RatingColumnHandler();
            IntPtr dataObject = Marshal.GetIUnknownForObject(new DropDataObject(files));
            ((IShellExtInit)handler).Initialize(IntPtr.Zero, dataObject, 0);
            Marshal.Release(dataObject);
            return handler;
        }

        static void Invoke(RatingColumnHandler handler, int verb)
        {
            ((IContextMenu)handler).QueryContextMenu(Helpers.CreatePopupMenu(), 0, idCmdFirst, idCmdFirst + 100, CMF.CMF_NORMAL);
            IntPtr pici = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(INVOKECOMMANDINFO)));
            INVOKECOMMANDINFO info = new INVOKECOMMANDINFO();
            info.verb = (IntPtr)verb;
            Marshal.StructureToPtr(info, pici, false);
            ((IContextMenu)handler).InvokeCommand(pici);
            Marshal.FreeHGlobal(pici);
        }

        static Bitmap Load(string path)
        {
            Bitmap bmp = new Bitmap(path);
            // Checks that the file was actually encoded as JPEG, not just named .jpg. The caller
            // disposes the bitmap.
            Assert.Equal(ImageFormat.Jpeg.Guid, bmp.RawFormat.Guid);
            return bmp;
        }

        // regasm's part: it calls the function that carries the attribute.
        static void CallRegistrationFunction(Type attribute)
        {
            // Unlike the Single in ExplorerHost, this calls every method that carries the
            // attribute and does nothing when none does.
            foreach (MethodInfo method in typeof(RatingColumnHandler).GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
                if (method.IsDefined(attribute, false))
                    method.Invoke(null, new object[] { @"HKEY_CLASSES_ROOT\CLSID\{" + typeof(RatingColumnHandler).GUID + "}" });
        }

        [Fact]
        public void Register_WritesHandlerKeysAndMissingSettings_UnregisterRemovesThem()
        {
            string clsid = "{" + typeof(RatingColumnHandler).GUID + "}";
            string menuHandler = @"*\shellex\ContextMenuHandlers\Image Process";
            string columnHandler = @"Folder\shellex\ColumnHandlers\" + clsid;
            // Starts from parent keys that are present, and handler keys and settings that are
            // absent. Passing false lets the deletes pass when a key is already gone.
            Registry.ClassesRoot.CreateSubKey(@"*\shellex\ContextMenuHandlers").Close();
            Registry.ClassesRoot.CreateSubKey(@"Folder\shellex\ColumnHandlers").Close();
            Registry.ClassesRoot.DeleteSubKey(menuHandler, false);
            Registry.ClassesRoot.DeleteSubKey(columnHandler, false);
            Registry.CurrentUser.DeleteSubKeyTree("Software\\Image Right", false);

            CallRegistrationFunction(typeof(ComRegisterFunctionAttribute));

            Assert.Equal(clsid, Registry.ClassesRoot.OpenSubKey(menuHandler).GetValue(""));
            Assert.Equal("Image Process", Registry.ClassesRoot.OpenSubKey(columnHandler).GetValue(""));
            RegistryKey settings = Registry.CurrentUser.OpenSubKey("Software\\Image Right");
            // With no settings key present, registration writes 80, 0 and 90, the same values the
            // constructor sets.
            Assert.Equal(new object[] { 80, 0, 90 }, new[] { settings.GetValue("appResize"), settings.GetValue("appResizeMethod"), settings.GetValue("appSaveQuality") });

            // Registering again, over the menu handler key that is there.
            SetSettings(55, 1, 70);
            Registry.ClassesRoot.DeleteSubKey(columnHandler);
            CallRegistrationFunction(typeof(ComRegisterFunctionAttribute));
            // Settings that are already present survive a second registration, and the deleted
            // column key is written again.
            Assert.Equal(55, Registry.CurrentUser.OpenSubKey("Software\\Image Right").GetValue("appResize"));
            Assert.NotNull(Registry.ClassesRoot.OpenSubKey(columnHandler));

            CallRegistrationFunction(typeof(ComUnregisterFunctionAttribute));
            // Unregistering removes both handler keys. The settings key is not checked.
            Assert.Null(Registry.ClassesRoot.OpenSubKey(menuHandler));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(columnHandler));
        }

        [Fact]
        public void Column_IndexZeroIsImageProcess_OthersAreNot()
        {
            RatingColumnHandler handler = new RatingColumnHandler();
            SHCOLUMNINFO info;

            Assert.Equal(0, handler.Initialize(new LPCSHCOLUMNINIT()));
            Assert.Equal(0, handler.GetColumnInfo(0, out info));
            Assert.Equal("Image Process", info.wszTitle);
            Assert.Equal("Image Process ShellEX for Image Right", info.wszDescription);
            Assert.Equal(typeof(RatingColumnHandler).GUID, info.scid.fmtid);
            Assert.Equal(SHCOLSTATE.TYPE_STR, info.csFlags);
            // Asking for index 1 returns 1, not 0: the handler has one column.
            Assert.Equal(1, handler.GetColumnInfo(1, out info));
        }

        [Fact]
        public void Menu_AddsSubmenuWithSixCommands()
        {
            HMenu menu = Helpers.CreatePopupMenu();
            // An item that is already in the menu. The handler's popup lands after it, at index 1.
            Helpers.AppendMenu(menu, MFMENU.MF_UNCHECKED, (IntPtr)1, "Open");

            int result = ((IContextMenu)Select(MakeImage("a.jpg", 8, 8, ImageFormat.Jpeg))).QueryContextMenu(menu, 0, idCmdFirst, idCmdFirst + 100, CMF.CMF_NORMAL);

            // The result is 7 when the popup with six commands is added. The next theory shows 1
            // when nothing is added.
            Assert.Equal(7, result);
            MenuItem popup = menu.items[1];
            Assert.Equal("이미지 처리", popup.text);
            // The fourth text carries the 80 from the settings.
            Assert.Equal(new[] { "50% 리사이즈", "60% 리사이즈", "70% 리사이즈", "미리 설정한 비율 : 80% 리사이즈", "BMP/PNG/GIF --------> JPG 변환", "그레이스케일 변환" },
                         popup.subMenu.items.ConvertAll(item => item.text));
            Assert.Equal(new[] { 101, 102, 103, 104, 105, 106 }, popup.subMenu.items.ConvertAll(item => (int)item.id));
        }

        [Theory]
        [InlineData(CMF.CMF_DEFAULTONLY, false)]
        [InlineData(CMF.CMF_DEFAULTONLY | CMF.CMF_EXPLORE, true)]
        public void Menu_OnlyForAFullMenuOrExplore(CMF flags, bool added)
        {
            HMenu menu = Helpers.CreatePopupMenu();

            int result = ((IContextMenu)Select(MakeImage("a.jpg", 8, 8, ImageFormat.Jpeg))).QueryContextMenu(menu, 0, idCmdFirst, idCmdFirst + 100, flags);

            Assert.Equal(added ? 7 : 1, result);
            Assert.Equal(added ? 1 : 0, menu.items.Count);
        }

        [Theory]
        [InlineData(1, "_re50.jpg", 50, 25)]
        [InlineData(2, "_re60.jpg", 60, 30)]
        [InlineData(3, "_re70.jpg", 70, 35)]
        [InlineData(4, "_resized.jpg", 80, 40)]
        public void Resize_WritesJpgBesideEachFile(int verb, string suffix, int width, int height)
        {
            string first = MakeImage("photo.jpg", 101, 51, ImageFormat.Jpeg);
            // The upper-case name shows that outputs keep the file's base name as it is, plus the
            // suffix and .jpg.
            string second = MakeImage("PHOTO2.JPG", 101, 51, ImageFormat.Jpeg);

            Invoke(Select(first, second), verb);

            foreach (string name in new[] { "photo", "PHOTO2" })
                using (Bitmap bmp = Load(Path.Combine(dir, name + suffix)))
                    Assert.Equal(new Size(width, height), bmp.Size);
        }

        [Fact]
        public void NoSettings_CommandsUseTheRegistrationDefaults()
        {
            string file = MakeImage("photo.jpg", 101, 51, ImageFormat.Jpeg);
            // With the settings removed, command 4 still resizes to 80% (101×51 → 80×40).
            Registry.CurrentUser.DeleteSubKeyTree("Software\\Image Right", false);

            Invoke(Select(file), 4);

            using (Bitmap bmp = Load(Path.Combine(dir, "photo_resized.jpg")))
                Assert.Equal(new Size(80, 40), bmp.Size);
        }

        [Fact]
        public void Convert_BmpPngGifToJpgOfTheSameSize()
        {
            // Each file has its own size, so each output can be matched to its source: file i is
            // (30 + i) × (20 + i).
            string[] files = { MakeImage("b.bmp", 30, 20, ImageFormat.Bmp), MakeImage("p.png", 31, 21, ImageFormat.Png), MakeImage("g.gif", 32, 22, ImageFormat.Gif) };

            Invoke(Select(files), 5);

            for (int i = 0; i < files.Length; i++)
                using (Bitmap bmp = Load(Path.ChangeExtension(files[i], null) + "_converted.jpg"))
                    Assert.Equal(new Size(30 + i, 20 + i), bmp.Size);
        }

        [Fact]
        public void Convert_TransparentAreasBecomeWhite()
        {
            string png = Path.Combine(dir, "t.png");
            using (Bitmap bmp = new Bitmap(2, 1))
            {
                // Pixel (1, 0) keeps the new bitmap's fully transparent colour.
                bmp.SetPixel(0, 0, Color.Blue);
                bmp.Save(png, ImageFormat.Png);
            }
            // A 2x1 GIF89a: a blue pixel, then one of the transparent colour (GDI+ writes no transparency to a GIF).
            string gif = Path.Combine(dir, "u.gif");
            File.WriteAllBytes(gif, Convert.FromBase64String("R0lGODlhAgABAIAAAAAA/wAAACH5BAEAAAEALAAAAAACAAEAAAICRAoAOw=="));

            Invoke(Select(png, gif), 5);

            foreach (string name in new[] { "t", "u" })
                using (Bitmap bmp = Load(Path.Combine(dir, name + "_converted.jpg")))
                {
                    // Pixel (1, 0) is the transparent one in both files. The threshold of 200
                    // leaves room for JPEG error around pure white.
                    Color c = bmp.GetPixel(1, 0);
                    Assert.True(c.R > 200 && c.G > 200 && c.B > 200, name + ": " + c);
                }
        }

        [Fact]
        public void Grayscale_WritesJpgWithEqualChannels()
        {
            Invoke(Select(MakeImage("c.jpg", 40, 30, ImageFormat.Jpeg)), 6);

            using (Bitmap bmp = Load(Path.Combine(dir, "c_grayscale.jpg")))
            {
                Assert.Equal(new Size(40, 30), bmp.Size);
                // Samples every fifth pixel. A difference of up to 2 between channels allows for
                // JPEG rounding.
                for (int y = 0; y < bmp.Height; y += 5)
                    for (int x = 0; x < bmp.Width; x += 5)
                    {
                        Color c = bmp.GetPixel(x, y);
                        Assert.InRange(c.R - c.G, -2, 2);
                        Assert.InRange(c.B - c.G, -2, 2);
                    }
            }
        }

        [Fact]
        public void SaveQuality_ReachesTheEncoder()
        {
            string file = MakeImage("q.jpg", 200, 200, ImageFormat.Jpeg);
            // Both runs write the same output, and the second run replaces the first.
            string output = Path.Combine(dir, "q_re50.jpg");

            SetSettings(80, 0, 100);
            Invoke(Select(file), 1);
            long high = new FileInfo(output).Length;
            SetSettings(80, 0, 10);
            Invoke(Select(file), 1);
            long low = new FileInfo(output).Length;

            // Quality 10 must give less than half the bytes of quality 100.
            Assert.True(low * 2 < high, "quality 10 gave " + low + " bytes, quality 100 " + high);
        }
    }
}
