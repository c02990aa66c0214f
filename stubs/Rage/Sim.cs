// Stand-in for the game itself: the game loop (real-time frames), the world's entities, fires and
// movement, the keys and controls the host holds down, and the tagged output lines. The host and
// the LSPDFR stand-in drive it; the plug-in never calls it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Rage
{
    public static class Sim
    {
        /// <summary>Where the player starts: in the city, by the police station.</summary>
        public static readonly Vector3 PlayerStart = new Vector3(425f, -980f, 30f);

        public static readonly Random Random = new Random();

        internal static readonly SemaphoreSlim FiberYielded = new SemaphoreSlim(0);

        private static readonly object _gate = new object();
        private static readonly List<GameFiber> _fibers = new List<GameFiber>();
        private static readonly Queue<Action> _actions = new Queue<Action>();
        private static readonly Stopwatch _clock = new Stopwatch();
        private static readonly List<string> _output = new List<string>();
        private static Thread _gameThread;
        private static int _nextId;
        private static uint _lastFrameTime;

        internal static readonly List<Entity> Entities = new List<Entity>();
        internal static readonly List<Blip> Blips = new List<Blip>();
        internal static readonly Dictionary<uint, Vector3> Fires = new Dictionary<uint, Vector3>();

        public static Player Player { get; private set; }

        /// <summary>
        /// Wall-clock milliseconds since Start; there is no pause, so it keeps running whatever the
        /// player does.
        /// </summary>
        public static uint GameTime => (uint)_clock.ElapsedMilliseconds;

        public static float FrameTime { get; private set; } = 1f / 60f;

        public static long Frame { get; private set; }

        public static InputState Input { get; } = new InputState();

        /// <summary>Every line printed so far, in order.</summary>
        public static string[] Output { get { lock (_output) return _output.ToArray(); } }

        public static int OutputCount { get { lock (_output) return _output.Count; } }

        public static void Print(string tag, string text)
        {
            string line = $"[{tag}] " + (text ?? "").Replace("\r", "").Replace("\n", " | ");
            lock (_output) _output.Add(line);
            Console.WriteLine(line);
        }

        /// <summary>Starts the game loop once and places the player.</summary>
        public static void Start()
        {
            lock (_gate)
            {
                if (_gameThread != null) return;
                _clock.Start();
                Player = new Player(new Ped("mp_m_freemode_01", PlayerStart, 0f) { IsPersistent = true });
                ParkPatrolCar();
                _gameThread = new Thread(Loop) { IsBackground = true, Name = "game" };
                _gameThread.Start();
            }
        }

        /// <summary>Runs the action on the game loop between frames and waits for it.</summary>
        public static void Do(Action action)
        {
            if (Thread.CurrentThread == _gameThread || GameFiber.OnFiber)
            {
                action();
                return;
            }
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                lock (_actions) _actions.Enqueue(() => { try { action(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) throw error;
        }

        public static T Get<T>(Func<T> read)
        {
            T value = default(T);
            Do(() => value = read());
            return value;
        }

        /// <summary>Ends every fiber and removes every entity, blip and fire; the player goes back to the start.</summary>
        public static void Reset()
        {
            Start();
            Do(() =>
            {
                lock (_gate) foreach (GameFiber fiber in _fibers) fiber.Aborted = true;
                foreach (Entity entity in Entities.ToArray())
                    if (entity != Player.Character) entity.Delete();
                foreach (Blip blip in Blips.ToArray()) blip.Delete();
                Fires.Clear();
                Player.Character.SetSeat(null, 0);
                Player.Character.Health = 200;
                Player.Character.Position = PlayerStart;
                Player.Character.ClearMovement();
                ParkPatrolCar();
                Input.Clear();
            });
        }

        /// <summary>The player's patrol car, parked beside the start.</summary>
        private static void ParkPatrolCar() =>
            new Vehicle("POLICE", PlayerStart + new Vector3(3f, 0f, 0f), 0f) { IsPersistent = true };

        internal static int NextId() => Interlocked.Increment(ref _nextId);

        internal static void AddFiber(GameFiber fiber)
        {
            Start();
            lock (_gate) _fibers.Add(fiber);
        }

        private static void Loop()
        {
            while (true)
            {
                long frameStart = _clock.ElapsedMilliseconds;
                Frame++;
                uint now = GameTime;
                FrameTime = Math.Max(0.001f, (now - _lastFrameTime) / 1000f);
                _lastFrameTime = now;

                while (true)
                {
                    Action action;
                    lock (_actions)
                    {
                        if (_actions.Count == 0) break;
                        action = _actions.Dequeue();
                    }
                    action();
                }

                Input.NextFrame(Frame);
                UpdateWorld();

                GameFiber[] fibers;
                lock (_gate) fibers = _fibers.ToArray();
                foreach (GameFiber fiber in fibers)
                {
                    if (fiber.Finished || (!fiber.Aborted && GameTime < fiber.WakeAt)) continue;
                    fiber.Step();
                }
                lock (_gate) _fibers.RemoveAll(f => f.Finished);

                // Frames are paced to about 16 ms, roughly 60 per second, unless the fibers take
                // longer; the game's frame rate instead follows the machine.
                int rest = 16 - (int)(_clock.ElapsedMilliseconds - frameStart);
                if (rest > 0) Thread.Sleep(rest);
            }
        }

        private static void UpdateWorld()
        {
            // Only peds are stepped each frame, and only entities created through the stubs exist:
            // unlike the game, there is no ambient traffic, population or physics.
            foreach (Ped ped in Entities.OfType<Ped>().ToArray())
                ped.UpdateMovement(FrameTime);
        }

        // ── The player's deeds and the host's view ─────────────────────────

        public static Entity Find(int id) => Entities.FirstOrDefault(e => e.Id == id);

        public static IEnumerable<Entity> AllEntities => Entities.ToArray();

        /// <summary>The position of the newest blip whose route is on, or null.</summary>
        public static Vector3? RouteTarget
        {
            get
            {
                Blip blip = Blips.LastOrDefault(b => b.RouteOn && b.IsValid());
                return blip?.Position;
            }
        }

        public static void Arrest(Ped ped)
        {
            ped.IsCuffed = true;
            ped.ClearMovement();
        }

        public static int Extinguish(Vector3 around, float radius)
        {
            uint[] near = Fires.Where(f => f.Value.DistanceTo(around) <= radius).Select(f => f.Key).ToArray();
            foreach (uint id in near) Fires.Remove(id);
            foreach (Vehicle vehicle in Entities.OfType<Vehicle>())
                if (vehicle.IsOnFire && vehicle.Position.DistanceTo(around) <= radius) vehicle.IsOnFire = false;
            return near.Length;
        }

        internal static uint StartFire(Vector3 position)
        {
            uint id = (uint)NextId();
            Fires[id] = position;
            return id;
        }
    }

    /// <summary>The keys and controls the host holds down, each from a frame until a game time.</summary>
    public sealed class InputState
    {
        private readonly Dictionary<object, (long frame, uint until)> _down = new Dictionary<object, (long, uint)>();
        private readonly List<(object input, int ms)> _pending = new List<(object, int)>();
        private long _frame;

        public void Press(Keys key, int milliseconds) { lock (_pending) _pending.Add((key, milliseconds)); }

        public void Press(GameControl control, int milliseconds) { lock (_pending) _pending.Add((control, milliseconds)); }

        internal void NextFrame(long frame)
        {
            _frame = frame;
            lock (_pending)
            {
                foreach ((object input, int ms) in _pending)
                    _down[input] = (frame, Sim.GameTime + (uint)Math.Max(ms, 1));
                _pending.Clear();
            }
        }

        internal bool Held(object input) => _down.TryGetValue(input, out var d) && Sim.GameTime < d.until;

        internal bool JustDown(object input) => _down.TryGetValue(input, out var d) && d.frame == _frame;

        internal void Clear()
        {
            lock (_pending) _pending.Clear();
            _down.Clear();
        }
    }
}
