// Stand-in for 3ds Max's Autodesk.Max assembly, which only 3ds Max supplies. There is no 3ds Max
// main window here, so its handle is zero.
using System;

namespace Autodesk.Max
{
    public interface IInterface
    {
        IntPtr MAXHWnd { get; }
    }

    public class GlobalInterface
    {
        public static GlobalInterface Instance { get; } = new GlobalInterface();

        public IInterface COREInterface { get; } = new CoreInterface();

        private class CoreInterface : IInterface
        {
            public IntPtr MAXHWnd => IntPtr.Zero;
        }
    }
}
