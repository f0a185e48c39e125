/*
 * Runs a ChatHost from text commands on standard input, one command per line. A background thread
 * pushes each line into a BlockingCollection. The main loop takes one line at a time and, while
 * none arrives, keeps stepping frames so the UI goes on animating. The loop ends on "quit", when
 * standard input closes and the queue is drained, or when EngineHost.QuitRequested turns true.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

namespace TalleNo.Host
{
    /// <summary>Reads commands from standard input: show, click X, click .CLASS [N], type NAME TEXT,
    /// type .CLASS TEXT, key KEY, notify (clicks the open desktop notification, the OS's part), wait MS, quit.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // An optional first argument is the UXML view path; without it ChatHost falls back to
            // FindView.
            var host = new ChatHost(args.Length > 0 ? args[0] : null);
            var lines = new BlockingCollection<string>();
            // A background thread does not keep the process alive, so exiting the main loop ends
            // the program even while ReadLine is still blocked.
            new Thread(() =>
            {
                string l;
                while ((l = Console.ReadLine()) != null) lines.Add(l);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            while (!EngineHost.QuitRequested)
            {
                // The wait is one frame, (int)(1000/30) = 33 ms, so idle time still advances the
                // UI at about 30 frames a second.
                if (!lines.TryTake(out var line, (int)(ChatHost.FrameSeconds * 1000)))
                {
                    // IsCompleted only turns true after CompleteAdding and once the queue is
                    // empty, so lines already read still run before the program exits.
                    if (lines.IsCompleted) break;
                    host.Step();
                    continue;
                }
                // Splitting into at most three parts keeps the text of "type" whole: "type .msg
                // hello there" gives "type", ".msg" and "hello there".
                var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                // arg is everything after the command word, so "click .btn 2" passes ".btn 2" on
                // for Click to parse.
                string arg = parts.Length > 1 ? line.Trim().Substring(parts[0].Length).Trim() : "";
                switch (parts[0])
                {
                    case "show": Console.Write(host.Show()); break;
                    case "click": if (!host.Click(arg)) Console.WriteLine("no element: " + arg); break;
                    case "type":
                        if (parts.Length < 2 || !host.Type(parts[1], parts.Length > 2 ? parts[2] : ""))
                            Console.WriteLine("no text field: " + (parts.Length > 1 ? parts[1] : ""));
                        break;
                    case "key":
                        if (Enum.TryParse(arg, true, out KeyCode k)) host.Key(k);
                        else Console.WriteLine("no key: " + arg);
                        break;
                    case "notify": if (TalleNo.App.Notifier.Current == null) Console.WriteLine("no notification"); else TalleNo.App.Notifier.Click(); break;
                    case "wait": host.Wait(int.TryParse(arg, out var ms) ? ms : 0); break;
                    case "quit": host.Quit(); return 0;
                    default: Console.WriteLine("commands: show, click X, click .CLASS [N], type NAME TEXT, type .CLASS TEXT, key KEY, notify, wait MS, quit"); break;
                }
                // Flushing after each command lets a process reading this output see the reply
                // right away.
                Console.Out.Flush();
            }
            host.Quit();
            return 0;
        }
    }
}
