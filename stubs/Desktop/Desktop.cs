// Stand-in for the operating system's desktop (there is none on this machine): what only the OS can do —
// move, minimise, restore or pin the window, pop a desktop notification, play a sound — is recorded and
// printed, nothing more.
using System;
using System.Collections.Generic;

namespace TalleNo.Platform
{
    public static class Desktop
    {
        /// <summary>Every call asked of the desktop, oldest first.</summary>
        public static readonly List<string> Calls = new List<string>();

        public static void Call(string what)
        {
            lock (Calls)
            {
                Calls.Add(what);
                if (Calls.Count > 1000) Calls.RemoveAt(0);
            }
            Console.Error.WriteLine("[desktop] " + what);
        }
    }
}
