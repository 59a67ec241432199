// The host program: a game session on the plain stand-in, with Skald loaded into it. Reads what
// the player types and what the game does from standard input, and prints what players would see.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace SkaldHost
{
    /// <summary>
    /// Turns each line from standard input into one call on a single Session and keeps the game's
    /// frames running between lines, so a scripted run and a live run drive the same code.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Text printed by /help, with every command that Run's switch handles; a new case in Run
        /// belongs here too.
        /// </summary>
        private const string Help =
            "A plain line is your chat (so !skald and the other commands work). Game events:\n" +
            "  /join NAME [plain]      a player connects (plain: without Skald)   /leave NAME\n" +
            "  /as NAME TEXT           that player types TEXT                     /spoof NAME OTHER TEXT\n" +
            "  /move NAME X Z          a player walks to X Z                      /time SECONDS  the world clock jumps\n" +
            "  /wait SECONDS           frames pass                                /save          the world is saved\n" +
            "  /die CAUSE [KILLER]     you die (Fall, Drowning, EnemyHit Troll, PlayerHit NAME, ...)\n" +
            "  /death NAME CAUSE [KILLER]  another player dies\n" +
            "  /spawn PREFAB [X Z]     a creature appears                         /kill PREFAB   you kill one\n" +
            "  /key NAME               a world flag is set (defeated_eikthyr)     /raid NAME [X Z] | /raid end\n" +
            "  /stat NAME VALUE        one of your stats changes                  /explore PERCENT  your map\n" +
            "  /place PREFAB N X Z [BUILDER]  objects stand in the world\n" +
            "  /press KEY              a key is pressed (F10, Escape, Tab, M)     /scroll N      the mouse wheel turns\n" +
            "  /window                 what the open window shows                 /click LABEL [N]  click a button\n" +
            "  /type TEXT              type into the text box that asked          /quit";

        /// <summary>
        /// Each value flag takes the argument after it; any word that is not a known flag prints
        /// the usage and ends with exit code 2, while a normal end, by /quit or end of input,
        /// returns 0.
        /// </summary>
        public static int Main(string[] args)
        {
            string game = "game", world = "Midgard", name = "Bjorn";
            // The default listen host is the server and also has a player of its own at the
            // keyboard.
            var mode = Mode.ListenHost;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--game": game = args[++i]; break;
                    case "--world": world = args[++i]; break;
                    case "--name": name = args[++i]; break;
                    case "--dedicated": mode = Mode.Dedicated; break;
                    case "--client": mode = Mode.Client; break;
                    default:
                        Console.Error.WriteLine("usage: SkaldHost [--game DIR] [--world NAME] [--name PLAYER] [--dedicated | --client]");
                        return 2;
                }
            }

            // Disposing the session at the end calls the plugin's OnDestroy and unhooks the static
            // events the session subscribed to.
            using (var session = new Session(game, world, mode, name))
            {
                // What happened while the plugin loaded, then everything as it happens.
                foreach (var said in session.Lines) Console.WriteLine(said);
                // Subscribing only after the stored lines are printed keeps each line from being
                // printed twice.
                session.Output += Console.WriteLine;
                Console.WriteLine("[host] " + (mode == Mode.Dedicated ? "Dedicated server" : mode == Mode.Client ? "Client of a server" : "Listen host")
                    + " on world " + world + " in " + session.GameDir + ". /help lists what you can do.");

                // Typed at a terminal, frames run in real time while waiting; from a file, one
                // frame follows each line, so a script runs the same every time.
                bool live = !Console.IsInputRedirected;
                // The reader thread fills this queue so the main loop can wait with a timeout and
                // keep frames running; CompleteAdding at end of input is what lets the loop see
                // IsCompleted and stop.
                var lines = new BlockingCollection<string>();
                // Made a background thread so that one still blocked in ReadLine does not keep the
                // process alive after Main returns on /quit.
                var reader = new Thread(() =>
                {
                    string l;
                    while ((l = Console.ReadLine()) != null) lines.Add(l);
                    lines.CompleteAdding();
                }) { IsBackground = true };
                reader.Start();

                while (true)
                {
                    string line;
                    // At a terminal the wait lasts one frame at most; redirected input waits
                    // forever, and TryTake returns false only when input has ended and the queue
                    // is empty.
                    if (live)
                    {
                        // With 0.04 seconds per frame the wait is 40 ms, so an idle terminal runs
                        // about 25 frames a second, close to real time.
                        if (!lines.TryTake(out line, (int)(Session.FrameSeconds * 1000)))
                        {
                            // A timeout after the input has ended and the queue has drained ends
                            // the loop instead of running another frame.
                            if (lines.IsCompleted) break;
                            session.Frame();
                            continue;
                        }
                    }
                    else if (!lines.TryTake(out line, Timeout.Infinite)) break;

                    // Compared after Trim and without case folding, so only the lower-case /quit
                    // ends the loop, while Run matches every other command in any case.
                    if (line.Trim() == "/quit") break;
                    // A missing word throws IndexOutOfRangeException, a bad number
                    // FormatException, an unknown prefab ArgumentException; only the message is
                    // printed and the loop carries on.
                    try { Run(session, line.Trim()); }
                    catch (Exception e) { Console.WriteLine("[host] " + e.Message); }
                    // One frame follows every line, even one that failed, so a script's timing
                    // depends only on how many lines it has.
                    session.Frame();
                }
                Console.WriteLine("[host] Quitting.");
            }
            return 0;
        }

        private static void Run(Session session, string line)
        {
            // Blank lines, already trimmed by Main, do nothing and still cost one frame there.
            if (line.Length == 0) return;
            if (!line.StartsWith("/"))
            {
                // Only a dedicated server has no local player, so plain chat there has nobody to
                // type it.
                if (session.LocalPlayer == null) Console.WriteLine("[host] A dedicated server has no player of its own to type; use /as NAME TEXT.");
                else session.Chat(line);
                return;
            }
            // Runs of spaces count as one separator, so Rest below rejoins the words with single
            // spaces and extra spacing in typed text is lost.
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string Rest(int from) => string.Join(" ", w.Skip(from));
            // The invariant culture makes "1.5" parse the same whatever the machine's locale.
            float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
            switch (w[0].ToLowerInvariant())
            {
                case "/help": Console.WriteLine(Help); break;
                // The player joins without Skald only when the third word is exactly "plain"; any
                // other third word still joins with Skald.
                case "/join": session.Join(w[1], !(w.Length > 2 && w[2] == "plain")); break;
                case "/leave": session.Leave(w[1]); break;
                case "/as": session.RemoteChat(w[1], Rest(2)); break;
                case "/spoof":
                    var other = session.Remote(w[2]);
                    // When OTHER is not connected the claimed sender is the uid 999, which no peer
                    // in the session has, since peers are numbered upward from 2.
                    session.RemoteChat(w[1], Rest(3), other?.m_uid ?? 999);
                    break;
                case "/move": session.Move(w[1], F(2), F(3)); break;
                // Only the world clock jumps; no frames run, so time-driven checks see the change
                // on the next frame.
                case "/time": ZNet.instance.SetTimeSeconds(ZNet.instance.GetTimeSeconds() + F(1)); break;
                case "/wait": session.Wait(F(1)); break;
                case "/save": session.Save(); break;
                // The killer takes all the remaining words, while /death below takes a single
                // word; the cause name matches HitData.HitType in any case.
                case "/die": session.Die((HitData.HitType)Enum.Parse(typeof(HitData.HitType), w[1], true), w.Length > 2 ? Rest(2) : null); break;
                case "/death": session.RemoteDie(w[1], (HitData.HitType)Enum.Parse(typeof(HitData.HitType), w[2], true), w.Length > 3 ? w[3] : null); break;
                // Without X and Z the creature appears 10 units along X from the local player.
                case "/spawn": session.Spawn(w[1], w.Length > 3 ? new Vector3(F(2), 0, F(3)) : session.LocalPlayer.transform.position + new Vector3(10, 0, 0)); break;
                case "/kill": session.Kill(w[1]); break;
                case "/key": session.GlobalKey(w[1]); break;
                case "/raid":
                    // "/raid end" passes a null name, which Session.Raid turns into no event at
                    // all.
                    if (w[1] == "end") session.Raid(null, Vector3.zero);
                    else session.Raid(w[1], w.Length > 3 ? new Vector3(F(2), 0, F(3)) : session.LocalPlayer.transform.position);
                    break;
                case "/stat": session.Stat((PlayerStatType)Enum.Parse(typeof(PlayerStatType), w[1], true), F(2)); break;
                case "/explore": session.Explore(F(1)); break;
                case "/place": session.Place(w[1], int.Parse(w[2]), F(3), F(4), w.Length > 5 ? w[5] : null); break;
                case "/press": session.Press((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true)); break;
                // Frame sets the scroll back to zero, so one /scroll turns the wheel for exactly
                // one frame.
                case "/scroll": ZInput.MouseScroll = F(1); break;
                case "/window":
                    var shown = session.Window();
                    Console.WriteLine(shown.Count == 0 ? "[window] (closed)" : string.Join("\n", shown.Select(s => "[window] " + s)));
                    break;
                case "/click":
                    int nth = 1;
                    // A trailing number picks the nth match: "/click Open 2" gives label "Open"
                    // and nth 2, while "/click Open" keeps nth 1; a failed TryParse writes 0 into
                    // nth, which Math.Max below raises back to 1.
                    string label = w.Length > 2 && int.TryParse(w[w.Length - 1], out nth) ? string.Join(" ", w.Skip(1).Take(w.Length - 2)) : Rest(1);
                    if (!session.Click(label, Math.Max(1, nth))) Console.WriteLine("[host] No button \"" + label + "\" in the window.");
                    break;
                case "/type":
                    if (!session.Type(Rest(1))) Console.WriteLine("[host] Nothing is asking for text.");
                    break;
                default: Console.WriteLine("[host] Unknown: " + w[0] + ". /help lists what you can do."); break;
            }
        }
    }
}
