using System.Runtime.InteropServices;
using Windows.Graphics.Capture;

namespace SoltaNor.Launcher;

public static partial class GameCapture
{
    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        [PreserveSig] int CreateForWindow(nint window, in Guid iid, out nint result);
        [PreserveSig] int CreateForMonitor(nint monitor, in Guid iid, out nint result);
    }

    /// <summary>GraphicsCaptureItem для вікна гри через фабрику активації та IGraphicsCaptureItemInterop.</summary>
    private static GraphicsCaptureItem CreateItemForWindow(nint hwnd)
    {
        const string cls = "Windows.Graphics.Capture.GraphicsCaptureItem";
        Marshal.ThrowExceptionForHR(WindowsCreateString(cls, cls.Length, out var hstr));
        nint factory = 0, item = 0;
        object? interop = null;
        try
        {
            var iid = IID_IGraphicsCaptureItemInterop;
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(hstr, ref iid, out factory));
            interop = Marshal.GetObjectForIUnknown(factory);
            Marshal.ThrowExceptionForHR(((IGraphicsCaptureItemInterop)interop).CreateForWindow(hwnd, IID_IGraphicsCaptureItem, out item));
            return GraphicsCaptureItem.FromAbi(item);
        }
        finally
        {
            if (interop != null) Marshal.ReleaseComObject(interop);
            if (item != 0) Marshal.Release(item);
            if (factory != 0) Marshal.Release(factory);
            WindowsDeleteString(hstr);
        }
    }
}
