// Stand-in for Explorer and regasm, which need Windows: it does their part with the Image Process extension.
//   ExplorerHost register | unregister   regasm: calls the class's [ComRegisterFunction] / [ComUnregisterFunction]
//   ExplorerHost column                  Explorer's column: Initialize, then GetColumnInfo for index 0 and 1
//   ExplorerHost N FILE...               Explorer's context menu on FILEs: builds it, then invokes command N (1..6)
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Privibex.Shell;
using ShellLib;

static class ExplorerHost
{
    /// <summary>
    /// The handler numbers its commands from idCmdFirst + 1 (the tests see 101 to 106 for an
    /// idCmdFirst of 100), so PrintMenu shows them as [1] to [6], the same numbers the N argument
    /// takes.
    /// </summary>
    const int idCmdFirst = 1;
    /// <summary>
    /// The GUID in braces; the same string is used in the registry key passed to the registration
    /// functions and in the column handler key name.
    /// </summary>
    static readonly string clsid = "{" + typeof(RatingColumnHandler).GUID + "}";

    static int Main(string[] args)
    {
        int verb;
        // Each branch checks the argument count too. So "register extra" and a number with no
        // files both fall through to the usage message.
        if (args.Length == 1 && (args[0] == "register" || args[0] == "unregister"))
            Register(args[0] == "register");
        else if (args.Length == 1 && args[0] == "column")
            Column();
        else if (args.Length > 1 && int.TryParse(args[0], out verb))
            Menu(verb, args.Skip(1).Select(Path.GetFullPath).ToArray());
        else
        {
            Console.Error.WriteLine("usage: ExplorerHost register | unregister | column | N FILE...");
            // Exit code 2 means bad usage. Any exception thrown by the handler is not caught here
            // and ends the process.
            return 2;
        }
        return 0;
    }

    static void Register(bool register)
    {
        // Windows always has these keys.
        Registry.ClassesRoot.CreateSubKey(@"*\shellex\ContextMenuHandlers").Close();
        Registry.ClassesRoot.CreateSubKey(@"Folder\shellex\ColumnHandlers").Close();

        Type attribute = register ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
        // Single throws unless exactly one static method carries the attribute. The argument is
        // the key name that regasm would pass.
        MethodInfo function = typeof(RatingColumnHandler).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                                                         .Single(method => method.IsDefined(attribute, false));
        function.Invoke(null, new object[] { @"HKEY_CLASSES_ROOT\CLSID\" + clsid });

        // Prints the three keys that registration touches, so the effect of register or unregister
        // is visible.
        PrintKey(Registry.ClassesRoot, @"*\shellex\ContextMenuHandlers\Image Process");
        PrintKey(Registry.ClassesRoot, @"Folder\shellex\ColumnHandlers\" + clsid);
        PrintKey(Registry.CurrentUser, @"Software\Image Right");
    }

    static void PrintKey(RegistryKey root, string name)
    {
        using (RegistryKey key = root.OpenSubKey(name))
        {
            // A missing key prints as absent. The unnamed default value prints as (default).
            Console.WriteLine(root.Name + "\\" + name + (key == null ? ": absent" : ""));
            if (key != null)
                foreach (string value in key.GetValueNames())
                    Console.WriteLine("  " + (value == "" ? "(default)" : value) + " = " + key.GetValue(value));
        }
    }

    static void Column()
    {
        RatingColumnHandler handler = new RatingColumnHandler();
        Console.WriteLine("Initialize: " + handler.Initialize(new LPCSHCOLUMNINIT()));
        // Index 0 is the handler's one column. Index 1 shows what it returns past the end, and
        // info is printed even then.
        for (int index = 0; index < 2; index++)
        {
            SHCOLUMNINFO info;
            int result = handler.GetColumnInfo(index, out info);
            Console.WriteLine("GetColumnInfo(" + index + "): " + result + "  title \"" + info.wszTitle + "\", description \"" + info.wszDescription
                              + "\", width " + info.cChars + ", flags " + info.csFlags);
        }
    }

    static void Menu(int verb, string[] files)
    {
        RatingColumnHandler handler = new RatingColumnHandler();
        // The pointer carries one reference, which the host drops once Initialize has returned.
        IntPtr dataObject = Marshal.GetIUnknownForObject(new DropDataObject(files));
        ((IShellExtInit)handler).Initialize(IntPtr.Zero, dataObject, 0);
        Marshal.Release(dataObject);

        HMenu menu = Helpers.CreatePopupMenu();
        // The range up to 0x7FFF leaves the handler room for its ids. The tests expect 7 when the
        // submenu is added.
        int result = ((IContextMenu)handler).QueryContextMenu(menu, 0, idCmdFirst, idCmdFirst + 0x7FFF, CMF.CMF_NORMAL);
        Console.WriteLine("QueryContextMenu: " + result);
        PrintMenu(menu, "  ");

        Console.WriteLine("InvokeCommand: verb " + verb);
        INVOKECOMMANDINFO info = new INVOKECOMMANDINFO();
        // The verb is the command number itself, stored in the pointer field, not a pointer to a
        // verb string.
        info.verb = (IntPtr)verb;
        // The struct is copied into an unmanaged block because InvokeCommand takes a raw pointer.
        // The block is freed once the call returns.
        IntPtr pici = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(INVOKECOMMANDINFO)));
        Marshal.StructureToPtr(info, pici, false);
        ((IContextMenu)handler).InvokeCommand(pici);
        Marshal.FreeHGlobal(pici);
    }

    static void PrintMenu(HMenu menu, string indent)
    {
        foreach (MenuItem item in menu.items)
        {
            // A popup has no command number, so only plain items get one; submenus are printed one
            // level deeper.
            Console.WriteLine(indent + (item.subMenu == null ? "[" + ((int)item.id - idCmdFirst) + "] " : "") + item.text);
            if (item.subMenu != null)
                PrintMenu(item.subMenu, indent + "  ");
        }
    }
}
