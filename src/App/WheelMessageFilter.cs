/*
 * Sends mouse-wheel messages to the scrollable list or panel under the pointer instead of the
 * focused control. PreFilterMessage finds the deepest visible control at the wheel's screen point
 * within the message's form, then walks up its parents to the first IRowSink and hands it the
 * wheel delta. Without one the message goes on as usual.
 */
using System.Drawing;
using System.Windows.Forms;

namespace App
{
    internal sealed class WheelMessageFilter : IMessageFilter
    {
        private const int WM_MOUSEWHEEL = 0x020A;

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg != WM_MOUSEWHEEL) return false;
            Control control = Control.FromChildHandle(m.HWnd)?.TopLevelControl;
            if (control == null) return false;
            // The low and high words of LParam are the pointer's signed screen coordinates; the
            // high word of WParam is the signed wheel delta.
            long lParam = m.LParam.ToInt64();
            Point screen = new Point((short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF));
            for (Control child; (child = control.GetChildAtPoint(control.PointToClient(screen), GetChildAtPointSkip.Invisible)) != null;)
                control = child;
            for (; control != null; control = control.Parent)
            {
                if (control is IRowSink sink)
                {
                    sink.Accept((short)((m.WParam.ToInt64() >> 16) & 0xFFFF));
                    return true;
                }
            }
            return false;
        }
    }
}
