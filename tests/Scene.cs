using System;
using System.IO;
using System.Linq;
using System.Threading;
using ExampleHost;
using LSPD_First_Response;
using Rage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WestCoastCallouts.Tests
{
    /// <summary>
    /// One run of the plug-in as the host joins it: a fresh working folder (the game folder), a
    /// cleared world, the plug-in loaded through the LSPDFR stand-in, then host commands.
    /// </summary>
    public sealed class Scene : IDisposable
    {
        private int _mark;

        /// <summary>Settings for every scene: the update check asks a closed port on this machine.</summary>
        public const string NoUpdateServer = "[Update]\nVersionUrl=http://127.0.0.1:9/version.txt\n";

        public Scene(string ini = "")
        {
            Lspdfr.UnloadPlugin();
            Sim.Reset();
            Lspdfr.Reset();
            string folder = Path.Combine(Path.GetTempPath(), "wcc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "plugins", "LSPDFR"));
            if (ini != null) File.WriteAllText(Path.Combine(folder, "plugins", "LSPDFR", "WestCoastCallouts.ini"), NoUpdateServer + ini);
            Environment.CurrentDirectory = folder;
            _mark = Sim.OutputCount;
            Lspdfr.LoadPlugin(typeof(WestCoastCallouts.PluginConfig).Assembly);
        }

        public Scene Run(params string[] commands)
        {
            foreach (string command in commands) Host.Execute(command);
            return this;
        }

        /// <summary>Lines printed since the scene began (or since Mark).</summary>
        public string[] Lines => Sim.Output.Skip(_mark).ToArray();

        public void Mark() => _mark = Sim.OutputCount;

        /// <summary>Waits until a line containing the text has been printed, and returns it.</summary>
        public string WaitFor(string text, int seconds = 20)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                string line = Lines.FirstOrDefault(l => l.Contains(text));
                if (line != null) return line;
                Thread.Sleep(20);
            }
            throw new Xunit.Sdk.XunitException($"No line with \"{text}\" in {seconds} s. Printed:\n" + string.Join("\n", Lines.Reverse().Take(40).Reverse()));
        }

        public bool Printed(string text) => Lines.Any(l => l.Contains(text));

        /// <summary>Waits until one of the texts has been printed and returns it.</summary>
        public string WaitForAny(int seconds, params string[] texts)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            string found;
            while ((found = texts.FirstOrDefault(Printed)) == null && DateTime.UtcNow < until) Thread.Sleep(50);
            Assert.True(found != null, "None of " + string.Join(", ", texts) + " was printed.");
            return found;
        }

        /// <summary>Where the active route blip points.</summary>
        public static Vector3 RouteTarget() => Sim.Get(() => Sim.RouteTarget.Value);

        /// <summary>Starts the callout by name and accepts it; returns once OnCalloutAccepted has returned.</summary>
        public Scene Accept(string callout)
        {
            Run("duty on", "callout " + callout);
            WaitFor("Callout offered: " + callout, 5);
            return Run("accept");
        }

        public void WaitForEnd(string callout, int seconds = 30) => WaitFor("Callout ended: " + callout, seconds);

        /// <summary>The world's entities the host lists, as (id, model) of those whose model contains the text.</summary>
        public int Find(string model, Func<Entity, bool> where = null) =>
            Sim.Get(() => Sim.AllEntities.First(e => e.Model.Name.IndexOf(model, StringComparison.OrdinalIgnoreCase) >= 0 && (where == null || where(e))).Id);

        public void Dispose()
        {
            Lspdfr.UnloadPlugin();
        }
    }
}
