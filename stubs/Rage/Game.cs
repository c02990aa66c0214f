// Stand-in for RAGE Plugin Hook's Game and GameFiber: output goes to stdout as tagged lines, input
// comes from the keys and controls the host holds down, and fibers run cooperatively on the game loop.
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Rage
{
    public static class Game
    {
        private static string _lastHelp = "";

        public static Player LocalPlayer => Sim.Player;

        public static uint GameTime => Sim.GameTime;

        public static float FrameTime => Sim.FrameTime;

        public static Size Resolution => new Size(1920, 1080);

        public static void DisplayNotification(string text) => Sim.Print("notification", text);

        public static void DisplaySubtitle(string text) => Sim.Print("subtitle", text);

        public static void DisplaySubtitle(string text, int duration) => Sim.Print("subtitle", text);

        /// <summary>Prints only when the text changes, and never for "", which clears the help box.</summary>
        public static void DisplayHelp(string text)
        {
            text = text ?? "";
            if (text == _lastHelp) return;
            _lastHelp = text;
            if (text.Length > 0) Sim.Print("help", text);
        }

        public static void DisplayHelp(string text, int duration) => DisplayHelp(text);

        public static void LogTrivial(string text) => Sim.Print("log", text);

        public static bool IsKeyDown(Keys key) => Sim.Input.JustDown(key);

        public static bool IsKeyDownRightNow(Keys key) => Sim.Input.Held(key);

        public static bool IsControlPressed(int index, GameControl control) => Sim.Input.Held(control);

        public static bool IsControlJustPressed(int index, GameControl control) => Sim.Input.JustDown(control);

        public static void DisableControlAction(int index, GameControl control, bool disable) { }

        public static int GetMouseWheelDelta() => 0;

        public static void SetRelationshipBetweenRelationshipGroups(RelationshipGroup from, RelationshipGroup to, Relationship relationship) { }
    }

    /// <summary>
    /// A cooperative fiber: one runs at a time on the game loop. A new fiber first runs after its
    /// starter yields; Sleep and Wait resume it once GameTime has moved on by the given time.
    /// </summary>
    public sealed class GameFiber
    {
        [ThreadStatic] private static GameFiber _current;

        private readonly SemaphoreSlim _resume = new SemaphoreSlim(0);
        private readonly ThreadStart _start;
        internal uint WakeAt;
        internal volatile bool Aborted;
        internal volatile bool Finished;

        private GameFiber(ThreadStart start, string name)
        {
            _start = start;
            Name = name;
            Thread thread = new Thread(Run, 16 * 1024 * 1024) { IsBackground = true, Name = name };
            thread.Start();
        }

        public string Name { get; }

        internal static bool OnFiber => _current != null;

        public bool IsAlive => !Finished;

        public static GameFiber StartNew(ThreadStart start) => StartNew(start, "GameFiber");

        public static GameFiber StartNew(ThreadStart start, string name)
        {
            GameFiber fiber = new GameFiber(start, name);
            Sim.AddFiber(fiber);
            return fiber;
        }

        public static void Yield() => Sleep(0);

        public static void Wait(int milliseconds) => Sleep(milliseconds);

        public static void Sleep(int milliseconds)
        {
            GameFiber fiber = _current;
            if (fiber == null)
            {
                Thread.Sleep(Math.Max(milliseconds, 1));
                return;
            }
            fiber.WakeAt = Sim.GameTime + (uint)Math.Max(milliseconds, 0);
            fiber.Suspend();
        }

        /// <summary>Stops the fiber: it ends when it next resumes, or at once when it aborts itself.</summary>
        public void Abort()
        {
            Aborted = true;
            if (_current == this) Thread.CurrentThread.Abort();
        }

        /// <summary>Runs the fiber until it yields or ends; called by the game loop only.</summary>
        internal void Step()
        {
            _resume.Release();
            Sim.FiberYielded.Wait();
        }

        private void Suspend()
        {
            Sim.FiberYielded.Release();
            _resume.Wait();
            if (Aborted) Thread.CurrentThread.Abort();
        }

        private void Run()
        {
            _resume.Wait();
            _current = this;
            try
            {
                if (!Aborted) _start();
            }
            catch (ThreadAbortException)
            {
                Thread.ResetAbort();
            }
            catch (Exception ex)
            {
                Sim.Print("log", $"[fiber {Name}] ended by exception: {ex}");
            }
            finally
            {
                Finished = true;
                _current = null;
                Sim.FiberYielded.Release();
            }
        }
    }
}
