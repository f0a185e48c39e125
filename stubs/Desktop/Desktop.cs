// Stand-in for the operating system's desktop (there is none on this machine): what only the OS can do —
// move, minimise, restore or pin the window, pop a desktop notification, play a sound — is printed, nothing more.
using System;

namespace TalleNo.Platform
{
    public static class Desktop
    {
        public static void Call(string what)
        {
            Console.Error.WriteLine("[desktop] " + what);
        }
    }
}
