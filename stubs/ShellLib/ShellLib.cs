// Stand-in for ShellLib, the shell interop library that RatingColumnHandler is written against,
// and for the Windows shell and user32 calls behind it. It holds only what the extension and
// its host use. Where Windows does the work, it is done here in managed code: a menu keeps its
// items so that the host can show them, and a drop (HDROP) is a list of paths behind a handle.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ShellLib
{
    /// <summary>
    /// Base of a column handler (IColumnProvider): Explorer initializes it, then asks for its columns.
    /// </summary>
    public abstract class ColumnProvider
    {
        public abstract int Initialize(LPCSHCOLUMNINIT psci);
        public abstract int GetColumnInfo(int dwIndex, out SHCOLUMNINFO psci);
    }

    /// <summary>
    /// What Explorer hands to ColumnProvider.Initialize (SHCOLUMNINIT); the extension reads nothing of it.
    /// </summary>
    public class LPCSHCOLUMNINIT
    {
    }

    public struct SHCOLUMNID
    {
        public Guid fmtid;
        public uint pid;
    }

    public struct SHCOLUMNINFO
    {
        public SHCOLUMNID scid;
        public uint vt;
        public LVCFMT fmt;
        public uint cChars;
        public SHCOLSTATE csFlags;
        public string wszTitle;
        public string wszDescription;
    }

    public enum LVCFMT
    {
        LEFT = 0x0000
    }

    public enum SHCOLSTATE
    {
        TYPE_STR = 0x1
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214E8-0000-0000-C000-000000000046")]
    public interface IShellExtInit
    {
        [PreserveSig]
        int Initialize(IntPtr pidlFolder, IntPtr lpdobj, uint hKeyProgID);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214E4-0000-0000-C000-000000000046")]
    public interface IContextMenu
    {
        [PreserveSig]
        int QueryContextMenu(HMenu hMenu, int iMenu, int idCmdFirst, int idCmdLast, CMF uFlags);
        void InvokeCommand(IntPtr pici);
        void GetCommandString(int idCmd, uint uFlags, int pwReserved, StringBuilder commandString, int cchMax);
    }

    [Flags]
    public enum CMF : uint
    {
        CMF_NORMAL = 0x00000000,
        CMF_DEFAULTONLY = 0x00000001,
        CMF_VERBSONLY = 0x00000002,
        CMF_EXPLORE = 0x00000004,
        CMF_NOVERBS = 0x00000008
    }

    /// <summary>
    /// The command Explorer invokes (CMINVOKECOMMANDINFO); verb is the item's offset from idCmdFirst.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INVOKECOMMANDINFO
    {
        public IntPtr verb;
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("0000010e-0000-0000-C000-000000000046")]
    public interface IDataObject
    {
        void GetData(ref FORMATETC format, ref STGMEDIUM medium);
    }

    public struct FORMATETC
    {
        public CLIPFORMAT cfFormat;
        public uint ptd;
        public DVASPECT dwAspect;
        public int lindex;
        public TYMED tymed;
    }

    public struct STGMEDIUM
    {
        public uint hGlobal;
    }

    public enum CLIPFORMAT : uint
    {
        CF_HDROP = 15
    }

    public enum DVASPECT : uint
    {
        DVASPECT_CONTENT = 1
    }

    [Flags]
    public enum TYMED : uint
    {
        TYMED_HGLOBAL = 1
    }

    /// <summary>
    /// The data object of a selection of files, as the shell hands it to Explorer: its CF_HDROP medium is a drop of the files.
    /// </summary>
    public class DropDataObject : IDataObject
    {
        const int DV_E_FORMATETC = unchecked((int)0x80040064);
        private readonly uint hDrop;

        public DropDataObject(params string[] files)
        {
            hDrop = Helpers.CreateDrop(files);
        }

        public void GetData(ref FORMATETC format, ref STGMEDIUM medium)
        {
            if (format.cfFormat != CLIPFORMAT.CF_HDROP || (format.tymed & TYMED.TYMED_HGLOBAL) == 0)
                throw new COMException("Only CF_HDROP in an HGLOBAL is offered.", DV_E_FORMATETC);
            medium.hGlobal = hDrop;
        }
    }

    /// <summary>
    /// A menu (HMENU): Windows keeps it behind its handle, here it keeps its items.
    /// </summary>
    public class HMenu
    {
        public IntPtr handle;
        public readonly List<MenuItem> items = new List<MenuItem>();
    }

    public class MenuItem
    {
        /// <summary>The command id, or for a popup the handle of its submenu.</summary>
        public IntPtr id;
        public string text;
        /// <summary>The submenu of an MF_POPUP item, else null.</summary>
        public HMenu subMenu;
    }

    [Flags]
    public enum MFMENU : uint
    {
        MF_UNCHECKED = 0x00000000,
        MF_POPUP = 0x00000010,
        MF_BYPOSITION = 0x00000400
    }

    /// <summary>
    /// The user32 and shell32 calls, done on the menus and drops that this class keeps.
    /// </summary>
    public static class Helpers
    {
        private static readonly Dictionary<IntPtr, HMenu> menus = new Dictionary<IntPtr, HMenu>();
        private static readonly Dictionary<uint, string[]> drops = new Dictionary<uint, string[]>();
        private static readonly object sync = new object();
        private static uint lastHandle;

        public static HMenu CreatePopupMenu()
        {
            lock (sync)
            {
                HMenu menu = new HMenu();
                menu.handle = (IntPtr)(++lastHandle);
                menus[menu.handle] = menu;
                return menu;
            }
        }

        public static bool AppendMenu(HMenu hMenu, MFMENU uFlags, IntPtr uIDNewItem, string lpNewItem)
        {
            return InsertMenu(hMenu, uint.MaxValue, uFlags | MFMENU.MF_BYPOSITION, uIDNewItem, lpNewItem);
        }

        /// <summary>
        /// Inserts by position (the only form the extension uses): at uPosition, or at the end when uPosition is past it.
        /// </summary>
        public static bool InsertMenu(HMenu hMenu, uint uPosition, MFMENU uFlags, IntPtr uIDNewItem, string lpNewItem)
        {
            lock (sync)
            {
                MenuItem item = new MenuItem();
                item.id = uIDNewItem;
                item.text = lpNewItem;
                if ((uFlags & MFMENU.MF_POPUP) != 0)
                    item.subMenu = menus[uIDNewItem];
                // Without MF_BYPOSITION, Windows takes uPosition as a command id; this stub takes
                // it as a position whatever uFlags says.
                hMenu.items.Insert((int)Math.Min(uPosition, (uint)hMenu.items.Count), item);
                return true;
            }
        }

        /// <summary>
        /// What the shell's GlobalAlloc'd DROPFILES is: the files behind a handle.
        /// </summary>
        internal static uint CreateDrop(string[] files)
        {
            lock (sync)
            {
                uint hDrop = ++lastHandle;
                drops[hDrop] = (string[])files.Clone();
                return hDrop;
            }
        }

        /// <summary>
        /// With iFile 0xFFFFFFFF the number of files; else the length of the iFile-th path, which fills
        /// lpszFile (at most cch - 1 characters) in place of what it held.
        /// </summary>
        public static uint DragQueryFile(uint hDrop, uint iFile, StringBuilder lpszFile, int cch)
        {
            string[] files;
            lock (sync)
                files = drops[hDrop];
            if (iFile == 0xFFFFFFFF)
                return (uint)files.Length;
            // An iFile past the last file throws here, where Windows DragQueryFile returns 0.
            string file = files[iFile];
            if (lpszFile == null)
                return (uint)file.Length;
            lpszFile.Clear().Append(file, 0, Math.Min(file.Length, cch - 1));
            return (uint)lpszFile.Length;
        }
    }
}
