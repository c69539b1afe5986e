/*
 * Hooks the macOS application:openURLs: message through the Objective-C runtime, so files the
 * system asks the app to open reach managed code as path strings. Install takes the shared
 * NSApplication and grafts OpenUrls onto its existing delegate's class. When there is no delegate,
 * it registers a new NSObject subclass carrying the method and sets an instance of it as delegate.
 * OpenUrls walks the NSArray of NSURLs, keeps the file URLs and passes each one's path text to the
 * callback Install stored. Install acts once per process and does nothing on other systems.
 */
using System.Runtime.InteropServices;

namespace Zenlenex.Platform;

/// <summary>
/// Gets the application delegate's file-open messages on macOS.
///
/// This adds application:openURLs: either to the delegate Photino installed or, where there is
/// none, to a delegate of our own, and hands each opened file path on.
/// </summary>
internal static class MacOpenFiles
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    /// <summary>
    /// _imp keeps the managed delegate reachable, so the garbage collector can't reclaim it while
    /// native code still calls the function pointer made from it. Once set, it also marks Install
    /// as done.
    /// </summary>
    private static OpenUrlsImp? _imp;
    private static Action<string>? _onOpen;

    /// <summary>The signature of application:openURLs:.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void OpenUrlsImp(IntPtr self, IntPtr cmd, IntPtr app, IntPtr urls);

    [DllImport(ObjC)] private static extern IntPtr objc_getClass(string name);
    [DllImport(ObjC)] private static extern IntPtr sel_registerName(string name);
    [DllImport(ObjC)] private static extern IntPtr object_getClass(IntPtr obj);
    [DllImport(ObjC)] private static extern IntPtr objc_allocateClassPair(IntPtr superclass, string name, IntPtr extraBytes);
    [DllImport(ObjC)] private static extern void objc_registerClassPair(IntPtr cls);
    [DllImport(ObjC)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool class_addMethod(IntPtr cls, IntPtr sel, IntPtr imp, string types);
    [DllImport(ObjC)] private static extern IntPtr class_replaceMethod(IntPtr cls, IntPtr sel, IntPtr imp, string types);

    /// <summary>
    /// objc_msgSend is declared several times because each argument and return shape needs its own
    /// managed signature to marshal correctly.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr Send(IntPtr receiver, IntPtr selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr Send(IntPtr receiver, IntPtr selector, IntPtr arg);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr SendNUInt(IntPtr receiver, IntPtr selector, UIntPtr arg);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern UIntPtr SendReturnNUInt(IntPtr receiver, IntPtr selector);

    /// <summary>
    /// Objective-C BOOL is one byte, so it is read as a byte and tested against zero.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern byte SendReturnBool(IntPtr receiver, IntPtr selector);

    public static void Install(Action<string> onOpen)
    {
        if (!OperatingSystem.IsMacOS() || _imp != null) return;

        try
        {
            _onOpen = onOpen;
            _imp = OpenUrls;
            var imp = Marshal.GetFunctionPointerForDelegate(_imp);                // kept alive by the field

            var sel = sel_registerName("application:openURLs:");
            var app = Send(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
            var existing = Send(app, sel_registerName("delegate"));

            if (existing != IntPtr.Zero)
            {
                // Add the method to the delegate's own class, or replace it where the class
                // already has one.
                var cls = object_getClass(existing);
                // class_addMethod fails when the class already implements the selector itself.
                // class_replaceMethod then swaps in OpenUrls, so the delegate's own implementation
                // of this message no longer runs.
                if (!class_addMethod(cls, sel, imp, "v@:@@"))
                    class_replaceMethod(cls, sel, imp, "v@:@@");
            }
            else
            {
                // The new class is allocated, given the method and registered before any instance
                // exists, the order the runtime requires.
                var cls = objc_allocateClassPair(objc_getClass("NSObject"), "ZenlenexOpenFilesDelegate", IntPtr.Zero);
                class_addMethod(cls, sel, imp, "v@:@@");
                objc_registerClassPair(cls);

                var instance = Send(Send(cls, sel_registerName("alloc")), sel_registerName("init"));
                // From here the application sends its open-files message to this new instance.
                Send(app, sel_registerName("setDelegate:"), instance);
            }
        }
        catch
        {
            // Never worth failing startup for.
        }
    }

    private static void OpenUrls(IntPtr self, IntPtr cmd, IntPtr app, IntPtr urls)
    {
        // Exceptions must not escape into the native caller, so any failure silently ends the
        // loop.
        try
        {
            // count returns an NSUInteger, hence the UIntPtr index.
            var count = SendReturnNUInt(urls, sel_registerName("count"));
            var at = sel_registerName("objectAtIndex:");
            var isFile = sel_registerName("isFileURL");
            var path = sel_registerName("path");
            var utf8 = sel_registerName("UTF8String");

            for (var i = UIntPtr.Zero; i < count; i++)
            {
                var url = SendNUInt(urls, at, i);
                // Nil entries and URLs that aren't file URLs are skipped.
                if (url == IntPtr.Zero || SendReturnBool(url, isFile) == 0) continue;

                var pathString = Send(url, path);
                if (pathString == IntPtr.Zero) continue;

                // UTF8String returns a C string owned by the NSString; it is copied into a managed
                // string at once.
                var file = Marshal.PtrToStringUTF8(Send(pathString, utf8));
                if (!string.IsNullOrEmpty(file)) _onOpen?.Invoke(file);
            }
        }
        catch
        {
        }
    }
}
