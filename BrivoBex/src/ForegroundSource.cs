/*
 * On each Read, takes the process that owns the foreground window, identifies its image path and
 * start time through ProcessList, and skips this application and the listed shell processes. The
 * result goes into a TargetTracker together with a liveness check of the current target, so a game
 * stays the target while it is in the background. Note explains a refused identity query or a
 * reported target that is not in front. The lock serializes reads against the shared tracker.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace BrivoBex
{
    /// <summary>
    /// Names the process behind the foreground window without enumerating every process in the
    /// machine.
    /// </summary>
    internal sealed class ForegroundSource : IForegroundSource
    {
        [DllImport("user32.dll")] private static extern System.IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(System.IntPtr window, out uint processId);

        /// <summary>
        /// Matched against the image name without extension, ignoring case.
        /// </summary>
        private static readonly HashSet<string> ignored = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "BrivoBex", "explorer", "dwm", "SearchHost", "SearchApp", "StartMenuExperienceHost",
            "ShellExperienceHost", "LockApp", "consent", "Taskmgr"
        };

        private readonly object gate = new object();
        private readonly TargetTracker tracker = new TargetTracker();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly int ownId = Process.GetCurrentProcess().Id;

        public string Note { get; private set; }

        public GameProcess Read()
        {
            lock (gate)
            {
                GameProcess foreground = null;
                string blocked = null;
                try
                {
                    System.IntPtr window = GetForegroundWindow();
                    uint owner;
                    GetWindowThreadProcessId(window, out owner);
                    // An owner of 0 (no foreground window) or this process gives no candidate this
                    // round.
                    if (owner > 0 && owner != ownId)
                    {
                        string image;
                        long started;
                        if (ProcessList.Identify((int)owner, out started, out image))
                        {
                            string name = Path.GetFileNameWithoutExtension(image);
                            if (!ignored.Contains(name))
                                foreground = new GameProcess
                                {
                                    Id = (int)owner, Name = name + ".exe", ImagePath = image,
                                    StartedUtcTicks = started, WindowHandle = window
                                };
                        }
                        else blocked = "O aplicativo em primeiro plano recusa a consulta de identidade. Jogos com anticheat costumam bloquear leituras externas.";
                    }
                }
                catch
                {
                    // The foreground process can exit between the two calls, and the shell
                    // occasionally refuses the query. The tracker holds the last known target.
                }

                // Start ticks are compared as well as the id, so a reused process id is not taken
                // for the old game.
                bool alive = tracker.Current == null || IsAlive(tracker.Current);
                GameProcess report = tracker.Observe(foreground, alive, clock.Elapsed.TotalSeconds);
                // The reported target differs from the foreground, for example after switching
                // away from the game, so the note says it is in the background.
                if (report != null && !TargetTracker.Same(foreground, report))
                    blocked = "Em segundo plano · o jogo reduz os quadros de propósito quando não está em foco. O número da partida é o do contador flutuante.";
                // Overwritten on every Read; null when there is nothing to explain.
                Note = blocked;
                return report;
            }
        }

        private static bool IsAlive(GameProcess target)
        {
            long started;
            string image;
            return ProcessList.Identify(target.Id, out started, out image) && started == target.StartedUtcTicks;
        }
    }
}
