/*
 * Adds an "image processing" submenu to Explorer's right-click menu for every file type and
 * registers a one-string-column provider for folders. When Explorer initializes the extension, it
 * fetches the selected file list (CF_HDROP) from the data object and stores its handle in m_hDrop.
 * InvokeCommand later reads the files back from that handle and, depending on which submenu item
 * was chosen, writes a resized, JPG-converted or grayscale JPG copy next to each file. Resize
 * percentage, interpolation method and JPG quality are read from a settings key under
 * HKEY_CURRENT_USER, which RegisterServer creates with defaults when it is absent.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using Microsoft.Win32;
using ShellLib;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Diagnostics;


namespace Privibex.Shell
{
    /// <summary>
    /// Shell extension handler that adds an image processing context menu and a custom column in Explorer.
    /// </summary>
    [ComVisible(true),
     Guid("344EC0D4-0469-4a7d-BC7C-70A7122D89DD")]
    public class RatingColumnHandler : ShellLib.ColumnProvider, IShellExtInit, IContextMenu
    {
        /// <summary>
        /// HRESULT values returned by the column and initialization methods; S_FALSE is the code
        /// GetColumnInfo uses to report that there is no column at an index or that building the
        /// column failed.
        /// </summary>
        const int S_OK = 0;
        const int S_FALSE = 1;
        /// <summary>
        /// Read once when the object is constructed and used only for the label of the fourth menu
        /// item; 80 is used when the key or the value is missing, and the cast expects the value to
        /// be stored as an integer.
        /// </summary>
        private int OptResizePer = (int)(Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Image Right", true)?.GetValue("appResize") ?? 80);

        /// <summary>
        /// The dataobject from which we get the data.
        /// </summary>
        protected ShellLib.IDataObject m_dataObject = null;

        /// <summary>
        /// The handle of the dropped file list.
        /// </summary>
        private uint m_hDrop;

        #region ColumnProvider implementation

        /// <summary>
        /// Initializes the column handler.
        /// </summary>
        /// <remarks>
        /// This function is called by the Shell after the class is created, to give it a chance to 
        /// initialize itself.
        /// </remarks>
        public override int Initialize(LPCSHCOLUMNINIT psci)
        {
            // The column initialization data in psci is ignored; the handler keeps no per-folder
            // state.
            return S_OK;  
        }

        /// <summary>
        /// Returns information about a particular column.
        /// </summary>
        /// <remarks>
        /// This function is called by the Shell to find the information about a given colum. 
        /// </remarks>
        public override int GetColumnInfo(int dwIndex, out SHCOLUMNINFO psci)
        {
            // The out parameter must be assigned before any return, so an empty SHCOLUMNINFO is
            // created even for the index that is rejected next.
            psci = new SHCOLUMNINFO();

            // Only column index 0 exists; Explorer calls with increasing indexes, and S_FALSE for
            // index 1 and above ends the enumeration.
            if (dwIndex != 0)
                return S_FALSE;

            try
            {            
                //this is the indexed column
                psci.scid.fmtid = this.GetType().GUID;
                // The column is identified by the class GUID as format ID together with property
                // ID 0.
                psci.scid.pid = 0;
                // The column's values are reported as strings (BSTR), matching SHCOLSTATE.TYPE_STR
                // below.
                psci.vt = (uint) (VarEnum.VT_BSTR  ); 
                psci.fmt = LVCFMT.LEFT;
                // Default width of the column, in characters.
                psci.cChars = 40;
                psci.csFlags = SHCOLSTATE.TYPE_STR;
                psci.wszTitle = "Image Process";
                psci.wszDescription = "Image Process ShellEX for Image Right";
                                
            }
            catch (Exception ex)
            {
                // Any failure while filling the structure is shown to the user, and the column is
                // reported as not available.
                MessageBox.Show(ex.Message);
                return S_FALSE;
            }

            return S_OK;    
        }

        #endregion

        #region IContextMenu Members

        /// <summary>
        /// Adds a submenu of six commands to the shell menu and returns the count used to reserve
        /// command IDs, which InvokeCommand later receives back as offsets 1 to 6.
        /// </summary>
        int IContextMenu.QueryContextMenu(HMenu hMenu, int iMenu, int idCmdFirst, int idCmdLast, CMF uFlags)
        {
            // Starts at 1, so offset 0 is never used; each AppendMenu below post-increments it,
            // giving the six items offsets 1 to 6 and leaving cIds at 7.
            int cIds =1;

            // Items are added for a normal menu, when none of the default-only, verbs-only or
            // no-verbs flags is set, and also whenever the explore flag is set, even if one of
            // those flags is present.
            if ((uFlags & (CMF.CMF_DEFAULTONLY | CMF.CMF_VERBSONLY | CMF.CMF_NOVERBS)) == 0 || ((uFlags & CMF.CMF_EXPLORE) != 0))
            {
                // add context menu items
                HMenu subMenu = Helpers.CreatePopupMenu();
                // Command IDs are idCmdFirst plus the offset; with idCmdFirst = 100, the six items
                // get 100+1 to 100+6, that is 101 to 106.
                Helpers.AppendMenu(subMenu, MFMENU.MF_UNCHECKED, (IntPtr)(idCmdFirst + cIds++), "50% 리사이즈");
                Helpers.AppendMenu(subMenu, MFMENU.MF_UNCHECKED, (IntPtr)(idCmdFirst + cIds++), "60% 리사이즈");
                Helpers.AppendMenu(subMenu, MFMENU.MF_UNCHECKED, (IntPtr)(idCmdFirst + cIds++), "70% 리사이즈");
                // The percentage in this label comes from the field read at construction, while
                // the resize itself uses the value read again in InvokeCommand, so the label may
                // not match if the setting changed in between.
                Helpers.AppendMenu(subMenu, MFMENU.MF_UNCHECKED, (IntPtr)(idCmdFirst + cIds++), "미리 설정한 비율 : "+OptResizePer.ToString()+"% 리사이즈");
                Helpers.AppendMenu(subMenu, MFMENU.MF_UNCHECKED, (IntPtr)(idCmdFirst + cIds++), "BMP/PNG/GIF --------> JPG 변환");
                Helpers.AppendMenu(subMenu, MFMENU.MF_UNCHECKED, (IntPtr)(idCmdFirst + cIds++), "그레이스케일 변환");
                // The popup is inserted by position at index 6 of the host menu, after the first
                // six existing entries.
                Helpers.InsertMenu(hMenu, 6, MFMENU.MF_POPUP | MFMENU.MF_BYPOSITION, subMenu.handle, "이미지 처리");
            }


            // Returns 7 when the submenu was added and 1 when it was skipped.
            return cIds;
        }

        /// <summary>
        /// Leaves commandString untouched, so no verb name or help text is supplied for any of the
        /// items.
        /// </summary>
        void IContextMenu.GetCommandString(int idCmd, uint uFlags, int pwReserved, StringBuilder commandString, int cchMax)
        {
        }

        /// <summary>
        /// Runs the command chosen from the submenu on every file in the stored drop list. Each
        /// case loops over the files, skips those with an unsupported extension after a message,
        /// and otherwise loads the image, draws it onto a new bitmap and saves the result as a new
        /// file beside the original. Any exception ends the whole batch silently, because the outer
        /// catch is empty.
        /// </summary>
        void IContextMenu.InvokeCommand(IntPtr pici)
        {
            try
            {
                // Copies the native invoke information into a managed struct so that its verb
                // field can be read.
                INVOKECOMMANDINFO cmdInfo = (INVOKECOMMANDINFO)Marshal.PtrToStructure(pici, typeof(INVOKECOMMANDINFO));
                StringBuilder stringBuilder = new StringBuilder(1024);
                // Passing uint.MaxValue as the index makes DragQueryFile return the number of
                // files in the drop rather than a file name.
                uint fileCount = Helpers.DragQueryFile(m_hDrop, uint.MaxValue, null, 0);
                int lowHei, lowWid;
                Image img;
                Bitmap bmpResized;
                Graphics gfnResized;
                EncoderParameters ep;
                ImageAttributes imgAttributes;
                
                //사용자 설정 - 임의 % 리사이즈 + 알고리즘 + 품질설정

                int appResize = Convert.ToInt32(Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Image Right", true)?.GetValue("appResize") ?? 80);
                // The three settings are read fresh on each invocation, with defaults of 80
                // percent, method 0 and quality 90 when the key or a value is missing.
                int appResizeMethod = (int)(Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Image Right", true)?.GetValue("appResizeMethod") ?? 0);
                int appSaveQuality = (int)(Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Image Right", true)?.GetValue("appSaveQuality") ?? 90);

                // The verb holds the command offset set up in QueryContextMenu; any value other
                // than 1 to 6 reaches the default case and nothing is done.
                switch ((uint)cmdInfo.verb)
                {
                    // Offset 1: writes each JPG at half its width and height.
                    case 1: //50% 리사이즈
                        for (uint i = 0; i < fileCount; i++)
                    {

                        //0. 파일담기
                        Helpers.DragQueryFile(m_hDrop, i, stringBuilder, stringBuilder.Capacity + 1);


                        //1. JPG파일판단
                        string ext = Path.GetExtension(stringBuilder.ToString()).ToLower();

                        // The extension is lower-cased first, so "photo.JPG" is accepted, but
                        // ".jpeg" and every other extension is skipped.
                        if (ext != ".jpg")
                        {
                            // The message is shown once for each skipped file, not once per batch,
                            // and the loop then continues with the next file.
                            MessageBox.Show("선택한 파일 중에 다른 형식의 파일이 있습니다." + System.Environment.NewLine + "다른 형식은 무시되고 JPG파일만 처리됩니다." + System.Environment.NewLine + "(리사이즈는 JPG파일만 가능합니다.)",
                                                "이미지 라이트 - 오류",
                                                MessageBoxButtons.OK,
                                                MessageBoxIcon.Asterisk);
                            continue;
                        }

                        // Pauses 100 ms before loading each accepted file.
                        Thread.Sleep(100);
                        // The image keeps its source file open until img is disposed.
                        img = Image.FromFile(stringBuilder.ToString());
                        // Integer division rounds down: a 1001 x 751 image gives 500 x 375. A
                        // 1-pixel side gives 0, the Bitmap constructor then throws, and the outer
                        // catch stops the remaining files.
                        lowHei = img.Height/2;
                        lowWid = img.Width/2;
                        // The new bitmap is created at the target size; drawing the source into
                        // its full rectangle performs the scaling.
                        bmpResized = new Bitmap(lowWid, lowHei);
                        gfnResized = Graphics.FromImage(bmpResized);
                        

                        // Setting 0 selects bicubic interpolation and any other value selects
                        // bilinear; the other three quality settings are the same in both
                        // branches.
                        if (appResizeMethod == 0)
                        {
                            gfnResized.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            gfnResized.SmoothingMode = SmoothingMode.HighQuality;
                            gfnResized.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            gfnResized.CompositingQuality = CompositingQuality.HighQuality;

                        }
                        else
                        {
                            
                            gfnResized.InterpolationMode = InterpolationMode.HighQualityBilinear;
                            gfnResized.SmoothingMode = SmoothingMode.HighQuality;
                            gfnResized.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            gfnResized.CompositingQuality = CompositingQuality.HighQuality;
                        }
                        
                        // Stretches the whole source image into the target rectangle, so the
                        // aspect ratio follows from scaling width and height by the same factor.
                        gfnResized.DrawImage(img, new Rectangle(0, 0, bmpResized.Width, bmpResized.Height));
                        
                        // A single quality parameter taken from the settings is passed to the
                        // encoder on save.
                        ep = new EncoderParameters(1);
                        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, appSaveQuality);


                        // The graphics object and the source image are released before saving;
                        // disposing img also releases the source file.
                        gfnResized.Dispose();                        
                        img.Dispose();
                        // The extension is taken again without lower-casing so that Replace
                        // matches the path text exactly as written, e.g. "a\photo.JPG" becomes
                        // "a\photo_re50.jpg".
                        ext = Path.GetExtension(stringBuilder.ToString());
                        // Saves with the encoder at index 1 of the installed encoder list and the
                        // quality parameter; the output gets a new name, so the original file is
                        // left in place.
                        bmpResized.Save(stringBuilder.ToString().Replace(ext, "_re50.jpg"), ImageCodecInfo.GetImageEncoders()[1], ep);                        
                        bmpResized.Dispose();
                        ep.Dispose();

                    }
                        // Forces a collection after the batch to reclaim memory from the images
                        // processed in the loop.
                        GC.Collect();
                        break;
                    // Offset 2: the same pipeline as offset 1, but scaling to 60 percent and
                    // saving with the suffix "_re60".
                    case 2:
                        for (uint i = 0; i < fileCount; i++)
                        {

                            //0. 파일담기
                            Helpers.DragQueryFile(m_hDrop, i, stringBuilder, stringBuilder.Capacity + 1);

                            //1. JPG파일판단
                            string ext = Path.GetExtension(stringBuilder.ToString()).ToLower();

                            if (ext != ".jpg")
                            {
                                MessageBox.Show("선택한 파일 중에 다른 형식의 파일이 있습니다." + System.Environment.NewLine + "다른 형식은 무시되고 JPG파일만 처리됩니다." + System.Environment.NewLine + "(리사이즈는 JPG파일만 가능합니다.)",
                                                    "이미지 라이트 - 오류",
                                                    MessageBoxButtons.OK,
                                                    MessageBoxIcon.Asterisk);
                                continue;
                            }

                            
                            Thread.Sleep(100);
                            img = Image.FromFile(stringBuilder.ToString());
                            // Multiplying before dividing keeps precision: a width of 1001 gives
                            // 1001 * 6 / 10 = 600.
                            lowHei = img.Height * 6 / 10;
                            lowWid = img.Width * 6 / 10;
                            bmpResized = new Bitmap(lowWid, lowHei);
                            gfnResized = Graphics.FromImage(bmpResized);
                            

                            if (appResizeMethod == 0)
                            {
                                gfnResized.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                gfnResized.SmoothingMode = SmoothingMode.HighQuality;
                                gfnResized.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                gfnResized.CompositingQuality = CompositingQuality.HighQuality;

                            }
                            else
                            {

                                gfnResized.InterpolationMode = InterpolationMode.HighQualityBilinear;
                                gfnResized.SmoothingMode = SmoothingMode.HighQuality;
                                gfnResized.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                gfnResized.CompositingQuality = CompositingQuality.HighQuality;
                            }
                            
                            gfnResized.DrawImage(img, new Rectangle(0, 0, bmpResized.Width, bmpResized.Height));

                            ep = new EncoderParameters(1);
                            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, appSaveQuality);
                            

                            gfnResized.Dispose();
                            img.Dispose();
                            ext = Path.GetExtension(stringBuilder.ToString());
                            bmpResized.Save(stringBuilder.ToString().Replace(ext, "_re60.jpg"), ImageCodecInfo.GetImageEncoders()[1], ep);
                            bmpResized.Dispose();
                            ep.Dispose();
                            
                        }
                        GC.Collect();
                        break;
                // Offset 3: the same pipeline at 70 percent, saved with the suffix "_re70".
                case 3:
                        for (uint i = 0; i < fileCount; i++)
                        {

                            //0. 파일담기
                            Helpers.DragQueryFile(m_hDrop, i, stringBuilder, stringBuilder.Capacity + 1);

                            //1. JPG파일판단
                            string ext = Path.GetExtension(stringBuilder.ToString()).ToLower();

                            if (ext != ".jpg")
                            {
                                MessageBox.Show("선택한 파일 중에 다른 형식의 파일이 있습니다." + System.Environment.NewLine + "다른 형식은 무시되고 JPG파일만 처리됩니다." + System.Environment.NewLine + "(리사이즈는 JPG파일만 가능합니다.)",
                                                    "이미지 라이트 - 오류",
                                                    MessageBoxButtons.OK,
                                                    MessageBoxIcon.Asterisk);
                                continue;
                            }

                            Thread.Sleep(100);
                            img = Image.FromFile(stringBuilder.ToString());
                            // For example, 4000 x 3000 becomes 2800 x 2100.
                            lowHei = img.Height * 7 / 10;
                            lowWid = img.Width * 7 / 10;
                            bmpResized = new Bitmap(lowWid, lowHei);
                            gfnResized = Graphics.FromImage(bmpResized);
                            

                            if (appResizeMethod == 0)
                            {
                                gfnResized.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                gfnResized.SmoothingMode = SmoothingMode.HighQuality;
                                gfnResized.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                gfnResized.CompositingQuality = CompositingQuality.HighQuality;

                            }
                            else
                            {

                                gfnResized.InterpolationMode = InterpolationMode.HighQualityBilinear;
                                gfnResized.SmoothingMode = SmoothingMode.HighQuality;
                                gfnResized.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                gfnResized.CompositingQuality = CompositingQuality.HighQuality;
                            }
                            
                            gfnResized.DrawImage(img, new Rectangle(0, 0, bmpResized.Width, bmpResized.Height));
                            ep = new EncoderParameters(1);
                            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, appSaveQuality);
                            
                            gfnResized.Dispose();
                            img.Dispose();
                            ext = Path.GetExtension(stringBuilder.ToString());
                            bmpResized.Save(stringBuilder.ToString().Replace(ext, "_re70.jpg"), ImageCodecInfo.GetImageEncoders()[1], ep);
                            bmpResized.Dispose();
                            ep.Dispose();
                            
                        }
                        GC.Collect();
                        break;
                // Offset 4: scales by the percentage stored in the settings, saved with the suffix
                // "_resized".
                case 4:
                        for (uint i = 0; i < fileCount; i++)
                        {

                            //0. 파일담기
                            Helpers.DragQueryFile(m_hDrop, i, stringBuilder, stringBuilder.Capacity + 1);

                            //1. JPG파일판단
                            string ext = Path.GetExtension(stringBuilder.ToString()).ToLower();

                            if (ext != ".jpg")
                            {
                                MessageBox.Show("선택한 파일 중에 다른 형식의 파일이 있습니다." + System.Environment.NewLine + "다른 형식은 무시되고 JPG파일만 처리됩니다." + System.Environment.NewLine + "(리사이즈는 JPG파일만 가능합니다.)",
                                                    "이미지 라이트 - 오류",
                                                    MessageBoxButtons.OK,
                                                    MessageBoxIcon.Asterisk);
                                continue;
                            }

                            
                            Thread.Sleep(100);
                            img = Image.FromFile(stringBuilder.ToString());
                            // With the default of 80, 4000 x 3000 becomes 3200 x 2400. A stored
                            // value of 0 gives zero dimensions, which makes the Bitmap constructor
                            // throw and ends the batch through the outer catch.
                            lowHei = img.Height * appResize / 100;
                            lowWid = img.Width * appResize / 100;

                            bmpResized = new Bitmap(lowWid, lowHei);
                            gfnResized = Graphics.FromImage(bmpResized);
                            

                            if (appResizeMethod == 0)
                            {
                                gfnResized.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                gfnResized.SmoothingMode = SmoothingMode.HighQuality;
                                gfnResized.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                gfnResized.CompositingQuality = CompositingQuality.HighQuality;

                            }
                            else
                            {

                                gfnResized.InterpolationMode = InterpolationMode.HighQualityBilinear;
                                gfnResized.SmoothingMode = SmoothingMode.HighQuality;
                                gfnResized.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                gfnResized.CompositingQuality = CompositingQuality.HighQuality;
                            }
                            
                            gfnResized.DrawImage(img, new Rectangle(0, 0, bmpResized.Width, bmpResized.Height));

                            ep = new EncoderParameters(1);
                            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, appSaveQuality);
                            

                            gfnResized.Dispose();
                            img.Dispose();
                            ext = Path.GetExtension(stringBuilder.ToString());
                            bmpResized.Save(stringBuilder.ToString().Replace(ext, "_resized.jpg"), ImageCodecInfo.GetImageEncoders()[1], ep);
                            bmpResized.Dispose();
                            ep.Dispose();
                            
                        }
                        GC.Collect();
                        break;
                    // Offset 5: re-encodes BMP, GIF and PNG files at their original size with the
                    // JPG suffix "_converted"; the JPG files that the other commands accept are
                    // skipped here.
                    case 5:
                        for (uint i = 0; i < fileCount; i++)
                        {

                            //0. 파일담기
                            Helpers.DragQueryFile(m_hDrop, i, stringBuilder, stringBuilder.Capacity + 1);

                            string ext = Path.GetExtension(stringBuilder.ToString()).ToLower();

                            // A BMP is drawn onto the new bitmap without clearing it first.
                            if (ext == ".bmp")
                            {
                                Thread.Sleep(100);
                                img = Image.FromFile(stringBuilder.ToString());
                                // Width and height are kept unchanged, so the draw only copies the
                                // pixels into a fresh bitmap for saving.
                                lowHei = img.Height;
                                lowWid = img.Width;

                                bmpResized = new Bitmap(lowWid, lowHei);
                                gfnResized = Graphics.FromImage(bmpResized);
                                

                                if (appResizeMethod == 0)
                                {
                                    gfnResized.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                    gfnResized.SmoothingMode = SmoothingMode.HighQuality;
                                    gfnResized.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                    gfnResized.CompositingQuality = CompositingQuality.HighQuality;

                                }
                                else
                                {

                                    gfnResized.InterpolationMode = InterpolationMode.HighQualityBilinear;
                                    gfnResized.SmoothingMode = SmoothingMode.HighQuality;
                                    gfnResized.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                    gfnResized.CompositingQuality = CompositingQuality.HighQuality;
                                }

                                gfnResized.DrawImage(img, new Rectangle(0, 0, bmpResized.Width, bmpResized.Height));

                                ep = new EncoderParameters(1);
                                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, appSaveQuality);

                                gfnResized.Dispose();
                                img.Dispose();
                                ext = Path.GetExtension(stringBuilder.ToString());
                                bmpResized.Save(stringBuilder.ToString().Replace(ext, "_converted.jpg"), ImageCodecInfo.GetImageEncoders()[1], ep);
                                bmpResized.Dispose();
                                ep.Dispose();
                            }
                            else if(ext == ".gif")
                            {
                                Thread.Sleep(100);
                                img = Image.FromFile(stringBuilder.ToString());
                                lowHei = img.Height;
                                lowWid = img.Width;

                                bmpResized = new Bitmap(lowWid, lowHei);
                                gfnResized = Graphics.FromImage(bmpResized);
                                // The canvas is filled with white first so that transparent GIF
                                // pixels come out white once the alpha channel is dropped on
                                // saving.
                                gfnResized.Clear(Color.White);
                                
                                if (appResizeMethod == 0)
                                {
                                    gfnResized.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                    gfnResized.SmoothingMode = SmoothingMode.HighQuality;
                                    gfnResized.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                    gfnResized.CompositingQuality = CompositingQuality.HighQuality;

                                }
                                else
                                {

                                    gfnResized.InterpolationMode = InterpolationMode.HighQualityBilinear;
                                    gfnResized.SmoothingMode = SmoothingMode.HighQuality;
                                    gfnResized.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                    gfnResized.CompositingQuality = CompositingQuality.HighQuality;
                                }

                                gfnResized.DrawImage(img, new Rectangle(0, 0, bmpResized.Width, bmpResized.Height));

                                ep = new EncoderParameters(1);
                                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, appSaveQuality);

                                gfnResized.Dispose();
                                img.Dispose();
                                ext = Path.GetExtension(stringBuilder.ToString());
                                bmpResized.Save(stringBuilder.ToString().Replace(ext, "_converted.jpg"), ImageCodecInfo.GetImageEncoders()[1], ep);
                                bmpResized.Dispose();
                                ep.Dispose();
                            }
                            else if (ext == ".png")
                            {

                                Thread.Sleep(100);
                                img = Image.FromFile(stringBuilder.ToString());
                                lowHei = img.Height;
                                lowWid = img.Width;

                                bmpResized = new Bitmap(lowWid, lowHei);
                                gfnResized = Graphics.FromImage(bmpResized);
                                // The same white background is used for PNG files, so their
                                // transparent areas end up white as well.
                                gfnResized.Clear(Color.White);
                                
                                if (appResizeMethod == 0)
                                {
                                    gfnResized.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                    gfnResized.SmoothingMode = SmoothingMode.HighQuality;
                                    gfnResized.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                    gfnResized.CompositingQuality = CompositingQuality.HighQuality;

                                }
                                else
                                {

                                    gfnResized.InterpolationMode = InterpolationMode.HighQualityBilinear;
                                    gfnResized.SmoothingMode = SmoothingMode.HighQuality;
                                    gfnResized.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                    gfnResized.CompositingQuality = CompositingQuality.HighQuality;
                                }

                                gfnResized.DrawImage(img, new Rectangle(0, 0, bmpResized.Width, bmpResized.Height));
                                
                                ep = new EncoderParameters(1);
                                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, appSaveQuality);

                                gfnResized.Dispose();
                                img.Dispose();
                                ext = Path.GetExtension(stringBuilder.ToString());
                                bmpResized.Save(stringBuilder.ToString().Replace(ext, "_converted.jpg"), ImageCodecInfo.GetImageEncoders()[1], ep);
                                bmpResized.Dispose();
                                ep.Dispose();
                            }
                            else
                            {
                                // Any other extension, including .jpg, gets this message for each
                                // such file and is skipped.
                                MessageBox.Show("선택한 파일 중에 다른 형식의 파일이 있습니다." + System.Environment.NewLine + "다른 형식은 무시되고 BMP,GIF,PNG파일만 처리됩니다." + System.Environment.NewLine + "(JPG로의 변환은 BMP,GIF,PNG파일만 가능합니다.)",
                                                "이미지 라이트 - 오류",
                                                MessageBoxButtons.OK,
                                                MessageBoxIcon.Asterisk);
                                continue;
                            }

                        }
                        GC.Collect();
                        break;
                    // Offset 6: writes a grayscale copy of each JPG at its original size, with the
                    // suffix "_grayscale".
                    case 6:
                        for (uint i = 0; i < fileCount; i++)
                        {

                            //0. 파일담기
                            Helpers.DragQueryFile(m_hDrop, i, stringBuilder, stringBuilder.Capacity + 1);

                            //1. JPG파일판단
                            string ext = Path.GetExtension(stringBuilder.ToString()).ToLower();

                            if (ext != ".jpg")
                            {
                                // Like the resize commands, only ".jpg" after lower-casing passes;
                                // the message also asks the user to convert the file to JPG first.
                                MessageBox.Show("선택한 파일 중에 다른 형식의 파일이 있습니다." + System.Environment.NewLine + "다른 형식은 무시되고 JPG파일(.jpg)만 처리됩니다." + System.Environment.NewLine + "(그레이스케일 변환은 JPG파일만 가능합니다. 먼저 JPG로 변환하세요.)",
                                                    "이미지 라이트 - 오류",
                                                    MessageBoxButtons.OK,
                                                    MessageBoxIcon.Asterisk);
                                continue;
                            }

                            
                            Thread.Sleep(100);
                            img = Image.FromFile(stringBuilder.ToString());
                            lowHei = img.Height;
                            lowWid = img.Width;

                            bmpResized = new Bitmap(lowWid, lowHei);
                            gfnResized = Graphics.FromImage(bmpResized);
                            

                            if (appResizeMethod == 0)
                            {
                                gfnResized.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                gfnResized.SmoothingMode = SmoothingMode.HighQuality;
                                gfnResized.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                gfnResized.CompositingQuality = CompositingQuality.HighQuality;

                            }
                            else
                            {

                                gfnResized.InterpolationMode = InterpolationMode.HighQualityBilinear;
                                gfnResized.SmoothingMode = SmoothingMode.HighQuality;
                                gfnResized.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                gfnResized.CompositingQuality = CompositingQuality.HighQuality;
                            }

                            // Holds the color matrix applied during the second draw below.
                            imgAttributes = new ImageAttributes();

                            // Each output red, green and blue channel becomes 0.3086·R + 0.6094·G
                            // + 0.0820·B, while alpha passes through. For example, pure red (255,
                            // 0, 0) gives about 78.7 in all three channels, a dark gray.
                            imgAttributes.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix(new float[][] {new float[]{0.3086f, 0.3086f, 0.3086f, 0, 0},
                                                                                                                new float[]{0.6094f, 0.6094f, 0.6094f, 0,0},
                                                                                                                new float[]{0.0820f, 0.0820f, 0.0820f, 0,0},
                                                                                                                new float[] {0,0,0,1,0},
                                                                                                                new float[] {0,0,0,0,1},
                                                                                                                new float[] {0,0,0,0,0, 1}}));

                            // First draws the image unchanged onto the canvas.
                            gfnResized.DrawImage(img, new Rectangle(0, 0, bmpResized.Width, bmpResized.Height));

                            // Draws the image again through the color matrix. The source rectangle
                            // uses the bitmap's size, which equals the image's size here, and
                            // opaque pixels from this pass replace those from the first draw.
                            gfnResized.DrawImage(img, new Rectangle(0, 0, bmpResized.Width, bmpResized.Height),
                                                    0, 0, bmpResized.Width, bmpResized.Height, GraphicsUnit.Pixel, imgAttributes);

                            ep = new EncoderParameters(1);
                            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, appSaveQuality);

                            gfnResized.Dispose();
                            img.Dispose();
                            ext = Path.GetExtension(stringBuilder.ToString());
                            // The result keeps the source name with "_grayscale.jpg" in place of
                            // its extension.
                            bmpResized.Save(stringBuilder.ToString().Replace(ext, "_grayscale.jpg"), ImageCodecInfo.GetImageEncoders()[1], ep);
                            bmpResized.Dispose();
                            ep.Dispose();                            
                        }
                        GC.Collect();
                        break;
                // Unknown verbs, including a verb passed as a string, return without touching any
                // file.
                default :
                    return;
                    
            }               
            
            }
            catch (Exception ex)
            { 
                           
            
            }
        }

        /// <summary>
        /// Called by Explorer before the menu is built; it extracts the drop handle of the selected
        /// files that InvokeCommand later reads.
        /// </summary>
        int IShellExtInit.Initialize(IntPtr pidlFolder, IntPtr lpdobj, uint hKeyProgID)
        {

            try
            {
                // Cleared on every call; when lpdobj is null, m_dataObject stays null while
                // m_hDrop keeps whatever value it had before.
                m_dataObject = null;
                if (lpdobj != IntPtr.Zero)
                {
                  // Wraps the native data object pointer in a managed interface so that GetData
                  // can be called on it.
                  m_dataObject = (ShellLib.IDataObject)Marshal.GetObjectForIUnknown(lpdobj);

                  // prepare to get the clipboard data from the IDataObject instance
                  ShellLib.FORMATETC fmt = new ShellLib.FORMATETC();
                  // Asks for the file list in drag-and-drop form, delivered as an HGLOBAL, which
                  // DragQueryFile can read.
                  fmt.cfFormat = ShellLib.CLIPFORMAT.CF_HDROP;        // we want to get a list of the files that the user selected from CF_HDROP
                  fmt.ptd = 0;
                  fmt.dwAspect = ShellLib.DVASPECT.DVASPECT_CONTENT;
                  // -1 requests all of the data rather than a single item.
                  fmt.lindex = -1;
                  fmt.tymed = ShellLib.TYMED.TYMED_HGLOBAL;

                  ShellLib.STGMEDIUM medium = new ShellLib.STGMEDIUM();
                  // Fills the medium with the storage that holds the file list.
                  m_dataObject.GetData(ref fmt, ref medium);

                  // Only the handle is kept; it is read by DragQueryFile in InvokeCommand for both
                  // the file count and the file names.
                  m_hDrop = medium.hGlobal;
                }

            }            
            catch(Exception ex)
            {
            
            }
            // Always returns S_OK, even when reading the data object threw, because the catch is
            // empty.
            return S_OK;
        }

        #endregion

        #region Registration

        /// <summary>
        /// Called by regasm to register our COM object.
        /// </summary>
        [ComRegisterFunction]
        static void RegisterServer(String str1)
        {
            // Writes the registry entries that make Explorer load this class as a context menu
            // handler and as a column handler.
            try
            {
                // Registering under "*" attaches the menu handler to files of every type.
                string shellExtKey = @"*\shellex\ContextMenuHandlers";
                string friendlyName = "Image Process";
                // The class GUID in braces is the CLSID text that the shell looks up.
                string regPath = "{" + typeof(RatingColumnHandler).GUID.ToString() + "}";

                //
                // Register a new context menu item for all *
                //
                RegistryKey rmenuKey;
                rmenuKey = Registry.ClassesRoot.OpenSubKey(shellExtKey, true);

                // Reuses an existing entry if there is one, so registering twice does not fail.
                RegistryKey key = rmenuKey.OpenSubKey(friendlyName, true);
                if (key == null)
                {
                    key = rmenuKey.CreateSubKey(friendlyName);
                }

                // The entry's default value points to the CLSID of this class.
                key.SetValue("", regPath);

                key.Close();
                rmenuKey.Close();


                //
                // Register a new Column Handler for all Folders
                //

                RegistryKey chRegKey = Registry.ClassesRoot.OpenSubKey(@"Folder\shellex\ColumnHandlers", true);


                // The column handler is registered for folders under its CLSID, again reusing any
                // existing key.
                RegistryKey regKey = chRegKey.OpenSubKey(regPath, true);
                if (regKey == null)
                {
                    regKey = chRegKey.CreateSubKey(regPath);
                }

                regKey.SetValue("", "Image Process");

                regKey.Close();


                //
                // Write the default settings of Image Right when there are none
                //

                RegistryKey settingsKey = Registry.CurrentUser.OpenSubKey("Software\\Image Right");
                // Default settings are written only when the settings key does not exist yet, so
                // values the user has already changed survive a re-registration.
                if (settingsKey == null)
                {
                    settingsKey = Registry.CurrentUser.CreateSubKey("Software\\Image Right");
                    settingsKey.SetValue("appResize", 80);
                    settingsKey.SetValue("appResizeMethod", 0);
                    settingsKey.SetValue("appSaveQuality", 90);
                }

                // When the key already existed, it was opened read-only and is simply closed.
                settingsKey.Close();

            }
            catch (Exception ex)
            {
                // Errors are written to the console of the registering tool and do not fail the
                // registration.
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Called by regasm to unregister our COM object.
        /// </summary>
        [ComUnregisterFunction]
        static void UnregisterServer(String str1)
        {
            // Removes the two shell entries created by RegisterServer; the settings key under
            // HKEY_CURRENT_USER is left as it is.
            try
            {
                string shellExtKey = @"*\shellex\ContextMenuHandlers";
                string friendlyName = "Image Process";
                string regPath = "{" + typeof(RatingColumnHandler).GUID.ToString() + "}";

                RegistryKey rmenuKey;
                rmenuKey = Registry.ClassesRoot.OpenSubKey(shellExtKey, true);
                // The false argument means an already missing entry does not raise an error.
                rmenuKey.DeleteSubKey(friendlyName, false);
                rmenuKey.Close();

                RegistryKey chRegKey = Registry.ClassesRoot.OpenSubKey(@"Folder\shellex\ColumnHandlers", true);

                // Removes the column handler entry under its CLSID, again without an error if it
                // is missing.
                chRegKey.DeleteSubKey(regPath, false);
                chRegKey.Close();
            }
            catch (Exception ex)
            {
                // Errors, such as a missing parent key, are only written to the console.
                Console.WriteLine(ex.ToString());
            }
        }

        #endregion
    }
}
