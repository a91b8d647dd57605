/*
 * Binds a managed class to a COM component through the GUID below, so constructing it makes the
 * runtime create that component, and every member forwards to it. No member has a managed body:
 * each is extern with InternalCall, and the runtime routes the call to the COM object's matching
 * interface member. MarshalAs attributes fix how data crosses over: strings as BSTR, object
 * arguments and several results as VARIANT, and returned objects as IDispatch or interface
 * pointers. A failing COM call surfaces as an exception built from its HRESULT.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GarleTro
{
    /// <summary>
    /// The GUID is the identifier used at creation, so changing it changes which component is
    /// created; ClassInterfaceType.None stops the runtime from generating a class interface for COM
    /// clients.
    /// </summary>
    [ComImport]

    [Guid("13709620-C279-11CE-A49E-444553540000")]

    [ClassInterface(ClassInterfaceType.None)]

    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    public class ShellClass : IShellDispatch, Shell
    {
        #region IShellDispatch members

        /// <summary>
        /// The result comes back as an IDispatch wrapped by the runtime and typed only as object;
        /// Parent below works the same way.
        /// </summary>
        [DispId(1610743808)]
        public virtual extern object Application
        {
            [DispId(1610743808)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;
        }

        [DispId(1610743809)]
        public virtual extern object Parent
        {
            [DispId(1610743809)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;
        }

        /// <summary>
        /// vDir is marshaled as a VARIANT, so a string, integer or other convertible value can be
        /// passed; the result arrives as an interface pointer typed as Folder.
        /// </summary>
        [DispId(1610743810)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern Folder NameSpace([In][MarshalAs(UnmanagedType.Struct)] object vDir);

        /// <summary>
        /// Hwnd and Options travel as plain 32-bit ints and Title as a BSTR; RootFolder is optional
        /// and goes as a VARIANT when supplied.
        /// </summary>
        [DispId(1610743811)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern Folder BrowseForFolder([In]int Hwnd, [MarshalAs(UnmanagedType.BStr), In]string Title, [In]int Options, [In][Optional][MarshalAs(UnmanagedType.Struct)] object RootFolder);

        /// <summary>
        /// The returned object has no static type, so callers must cast it to a known interface or
        /// use dynamic binding.
        /// </summary>
        [DispId(1610743812)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        public virtual extern object Windows();

        /// <summary>
        /// As with NameSpace, the target is a VARIANT; Explore takes its argument the same way.
        /// </summary>
        [DispId(1610743813)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Open([In][MarshalAs(UnmanagedType.Struct)] object vDir);

        [DispId(1610743814)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Explore([In][MarshalAs(UnmanagedType.Struct)] object vDir);

        /// <summary>
        /// From here to RefreshMenu each method takes no arguments and returns nothing, so a
        /// failure can only show as an exception.
        /// </summary>
        [DispId(1610743815)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void MinimizeAll();

        [DispId(1610743816)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void UndoMinimizeALL();

        [DispId(1610743817)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void FileRun();

        [DispId(1610743818)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void CascadeWindows();

        [DispId(1610743819)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void TileVertically();

        [DispId(1610743820)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void TileHorizontally();

        [DispId(1610743821)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void ShutdownWindows();

        [DispId(1610743822)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Suspend();

        [DispId(1610743823)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void EjectPC();

        [DispId(1610743824)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void SetTime();

        [DispId(1610743825)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void TrayProperties();

        [DispId(1610743826)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Help();

        [DispId(1610743827)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void FindFiles();

        [DispId(1610743828)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void FindComputer();

        [DispId(1610743829)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void RefreshMenu();

        [DispId(1610743830)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void ControlPanelItem([In][MarshalAs(UnmanagedType.BStr)] string bstrDir);

        /// <summary>
        /// The dispatch numbers jump to a new range here, and again at AddToRecent,
        /// WindowsSecurity, WindowSwitcher and SearchCommand; each must equal what the component
        /// exposes, because late-bound calls are matched by number, not name.
        /// </summary>
        [DispId(1610809344)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern int IsRestricted([In][MarshalAs(UnmanagedType.BStr)] string Group, [In][MarshalAs(UnmanagedType.BStr)] string Restriction);

        /// <summary>
        /// Only File is required; the four optional VARIANT arguments can be left out by the
        /// caller.
        /// </summary>
        [DispId(1610809345)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void ShellExecute([In][MarshalAs(UnmanagedType.BStr)] string File, [In][Optional][MarshalAs(UnmanagedType.Struct)] object vArgs, [In][Optional][MarshalAs(UnmanagedType.Struct)] object vDir, [In][Optional][MarshalAs(UnmanagedType.Struct)] object vOperation, [In][Optional][MarshalAs(UnmanagedType.Struct)] object vShow);

        [DispId(1610809346)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void FindPrinter([In][Optional][MarshalAs(UnmanagedType.BStr)] string Name, [In][Optional][MarshalAs(UnmanagedType.BStr)] string location, [In][Optional][MarshalAs(UnmanagedType.BStr)] string model);

        /// <summary>
        /// The answer is a VARIANT unwrapped to object, so its runtime type is decided by the COM
        /// side and must be checked before casting; the service and policy queries below return the
        /// same way.
        /// </summary>
        [DispId(1610809347)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object GetSystemInformation([In][MarshalAs(UnmanagedType.BStr)] string Name);

        /// <summary>
        /// Persistent is also a VARIANT, so a bool or other convertible value can be passed;
        /// ServiceStop takes the same pair.
        /// </summary>
        [DispId(1610809348)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object ServiceStart([In][MarshalAs(UnmanagedType.BStr)] string ServiceName, [In][MarshalAs(UnmanagedType.Struct)] object Persistent);

        [DispId(1610809349)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object ServiceStop([In][MarshalAs(UnmanagedType.BStr)] string ServiceName, [In][MarshalAs(UnmanagedType.Struct)] object Persistent);

        [DispId(1610809350)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object IsServiceRunning([In][MarshalAs(UnmanagedType.BStr)] string ServiceName);

        [DispId(1610809351)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object CanStartStopService([In][MarshalAs(UnmanagedType.BStr)] string ServiceName);

        [DispId(1610809352)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object ShowBrowserBar([In][MarshalAs(UnmanagedType.BStr)] string bstrClsid, [In][MarshalAs(UnmanagedType.Struct)] object bShow);

        /// <summary>
        /// varFile is a required VARIANT, while the category string is optional.
        /// </summary>
        [DispId(1610874880)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void AddToRecent([In][MarshalAs(UnmanagedType.Struct)] object varFile, [In][Optional][MarshalAs(UnmanagedType.BStr)] string bstrCategory);

        [DispId(1610940416)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void WindowsSecurity();

        [DispId(1610940417)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void ToggleDesktop();

        [DispId(1610940418)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object ExplorerPolicy([In][MarshalAs(UnmanagedType.BStr)] string bstrPolicyName);

        /// <summary>
        /// Unlike the other queries, this one returns bool directly, so the runtime converts the
        /// native result; lSetting goes as a plain int.
        /// </summary>
        [DispId(1610940419)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern bool GetSetting([In]int lSetting);

        [DispId(1611005952)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void WindowSwitcher();

        [DispId(1611071488)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void SearchCommand();
        #endregion
    }
}
