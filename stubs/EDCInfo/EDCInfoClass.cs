/*
 * Stand-in for the host application's dialog service (its COM class EDCInfoClass), which
 * ErrorHandler.MessageBox creates to show an error in the host's own dialog. This one prints the
 * caption and the message on standard output.
 */
using System;

namespace COMClasse
{
    public interface IEDCDispatch
    {
        int DoMessage(IntPtr hWndOwner, string message, string caption, int timeout, int flags, IntPtr hReserved);
    }

    public class EDCInfoClass : IEDCDispatch
    {
        public int DoMessage(IntPtr hWndOwner, string message, string caption, int timeout, int flags, IntPtr hReserved)
        {
            Console.WriteLine("EDC dialog [{0}] {1}", caption, message);
            return 0;
        }
    }
}
