// The example host: it loads the plug-in through the LSPDFR stand-in and turns typed lines into
// LSPDFR's part (duty, callouts) and the player's keys, moves and deeds.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LSPD_First_Response;
using Rage;

namespace ExampleHost
{
    public static class Host
    {
        /// <summary>
        /// Takes the plug-in path from the first argument, or WestCoastCallouts.dll beside the
        /// executable, then handles one command per console line until input ends or a line trims
        /// to "quit", and after that runs UnloadPlugin.
        /// </summary>
        public static void Main(string[] args)
        {
            string plugin = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WestCoastCallouts.dll");
            Lspdfr.LoadPlugin(Assembly.LoadFrom(plugin));
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Any exception from a command, such as a bad number or an unknown id, is printed
                // and the loop reads the next line instead of stopping the host.
                try { Execute(line); }
                catch (Exception ex) { Sim.Print("host", ex.Message); }
            }
            Lspdfr.UnloadPlugin();
        }

        /// <summary>Carries out one command line.</summary>
        public static void Execute(string line)
        {
            // Words are split on spaces only, with runs of spaces collapsed, so "goto   #3" reads
            // like "goto #3"; a blank line does nothing.
            string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            // arg is null for a one-word command, so commands that parse it, such as wait, then
            // throw.
            string arg = words.Length > 1 ? words[1] : null;
            Ped player = Game.LocalPlayer.Character;
            switch (words[0].ToLowerInvariant())
            {
                // The comparison is case-sensitive, so "duty" alone or "duty ON" goes off duty.
                case "duty": Lspdfr.SetDuty(arg == "on"); break;
                // All words after the first are joined back, so callout names containing spaces
                // work; StartCallout matches them ignoring case.
                case "callout": Lspdfr.StartCallout(string.Join(" ", words.Skip(1))); break;
                case "accept": Lspdfr.Accept(); break;
                case "decline": Lspdfr.Decline(); break;
                case "wait": Thread.Sleep(int.Parse(arg)); break;
                // Key and control names are parsed ignoring case, so "press e 500" passes Keys.E
                // with 500 ms; without a third word the time is 300 ms.
                case "press": Sim.Input.Press((Keys)Enum.Parse(typeof(Keys), arg, true), Milliseconds(words)); break;
                case "control": Sim.Input.Press((GameControl)Enum.Parse(typeof(GameControl), arg, true), Milliseconds(words)); break;
                case "goto": Sim.Do(() => player.Position = Target(words)); break;
                case "list": Sim.Do(List); break;
                case "kill": Sim.Do(() => Ped(arg).Kill()); break;
                case "arrest": Sim.Do(() => Sim.Arrest(Ped(arg))); break;
                case "delete": Sim.Do(() => Entity(arg).Delete()); break;
                case "enter":
                    Sim.Do(() =>
                    {
                        Vehicle vehicle = Entity(arg) as Vehicle ?? throw new ArgumentException("#" + arg + " is not a vehicle");
                        // Seat -1 takes the driver's seat when it is empty; otherwise -2 picks the
                        // first free passenger seat, or throws when the vehicle is full.
                        player.WarpIntoVehicle(vehicle, vehicle.Driver == null ? -1 : -2);
                    });
                    break;
                case "exit": Sim.Do(() => player.Tasks.LeaveVehicle(LeaveVehicleFlags.None)); break;
                case "extinguish":
                    // Without an argument the radius is 30; the invariant culture makes "12.5"
                    // parse the same on any system locale.
                    float radius = arg == null ? 30f : float.Parse(arg, CultureInfo.InvariantCulture);
                    Sim.Do(() => Sim.Print("host", Sim.Extinguish(player.Position, radius) + " fires put out"));
                    break;
                default: Sim.Print("host", "Unknown command: " + words[0]); break;
            }
        }

        private static int Milliseconds(string[] words) => words.Length > 2 ? int.Parse(words[2]) : 300;

        /// <summary>
        /// Accepts "goto x y z", "goto route" for the current route target, or "goto #id", which
        /// places the player 1.5 units along X from that entity rather than on it; "goto" alone
        /// throws on words[1].
        /// </summary>
        private static Vector3 Target(string[] words)
        {
            if (words.Length >= 4)
                return new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture), float.Parse(words[3], CultureInfo.InvariantCulture));
            if (words[1] == "route")
                return Sim.RouteTarget ?? throw new InvalidOperationException("No route is set");
            return Entity(words[1]).Position + new Vector3(1.5f, 0f, 0f);
        }

        /// <summary>
        /// The leading '#' is optional, so "#12" and "12" find the same entity; a non-number throws
        /// a FormatException and an unknown id an ArgumentException.
        /// </summary>
        private static Entity Entity(string id) =>
            Sim.Find(int.Parse(id.TrimStart('#'))) ?? throw new ArgumentException("No entity #" + id);

        private static Ped Ped(string id) => Entity(id) as Ped ?? throw new ArgumentException("#" + id + " is not a ped");

        private static void List()
        {
            foreach (Entity e in Sim.AllEntities)
            {
                Ped ped = e as Ped;
                // Flags are appended in order, giving lines such as "#4 Ped a_m_y_downtown_01 at
                // 10.0 -3.5 0.0 cuffed in #2 seat 0 task: none", with " player" added for the
                // local player's ped.
                string state = (e.IsDead ? " dead" : "") + (ped != null && ped.IsCuffed ? " cuffed" : "") +
                    (ped?.CurrentVehicle != null ? $" in #{ped.CurrentVehicle.Id} seat {ped.SeatIndex}" : "") +
                    (e == Game.LocalPlayer.Character ? " player" : "");
                Sim.Print("list", $"#{e.Id} {e.GetType().Name} {e.Model.Name} at {e.Position.X:0.0} {e.Position.Y:0.0} {e.Position.Z:0.0}{state}" +
                    (ped != null ? " task: " + ped.CurrentTask : ""));
            }
        }
    }
}
