// Stand-in for LSPDFR itself, the part the host drives: it loads the plug-in, raises the duty
// event, offers a registered callout by its CalloutInfo name and runs it on a fiber until its End.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace LSPD_First_Response
{
    public static class Lspdfr
    {
        private static Plugin _plugin;
        private static Callout _offered;
        private static Callout _running;

        /// <summary>The callout offered or running now, or null.</summary>
        public static string CurrentCallout => _running != null && !_running.HasEnded ? NameOf(_running.GetType()) : _offered != null ? NameOf(_offered.GetType()) : null;

        public static string[] RegisteredCallouts
        {
            get { lock (Functions.RegisteredCallouts) return Functions.RegisteredCallouts.Select(NameOf).ToArray(); }
        }

        public static string NameOf(Type calloutType) =>
            calloutType.GetCustomAttribute<CalloutInfoAttribute>()?.Name ?? calloutType.Name;

        /// <summary>Loads the plug-in's assembly, finds its Plugin subclass and runs Initialize.</summary>
        public static void LoadPlugin(Assembly assembly)
        {
            Sim.Start();
            Type type = assembly.GetTypes().First(t => typeof(Plugin).IsAssignableFrom(t) && !t.IsAbstract);
            _plugin = (Plugin)Activator.CreateInstance(type, true);
            RunOnFiber(_plugin.Initialize);
            Sim.Print("lspdfr", "Loaded plug-in " + assembly.GetName().Name);
        }

        public static void UnloadPlugin()
        {
            if (_plugin != null) RunOnFiber(_plugin.Finally);
            _plugin = null;
        }

        public static void SetDuty(bool onDuty)
        {
            Sim.Print("lspdfr", onDuty ? "On duty" : "Off duty");
            RunOnFiber(() => Functions.RaiseOnDutyStateChanged(onDuty));
        }

        /// <summary>Forgets the callouts and the registrations.</summary>
        public static void Reset()
        {
            _offered = null;
            _running = null;
            lock (Functions.RegisteredCallouts) Functions.RegisteredCallouts.Clear();
        }

        /// <summary>Offers the registered callout with this name, as LSPDFR's dispatch does.</summary>
        public static bool StartCallout(string name)
        {
            if (CurrentCallout != null)
            {
                Sim.Print("lspdfr", "A callout is already in progress: " + CurrentCallout);
                return false;
            }
            Type type;
            lock (Functions.RegisteredCallouts)
                type = Functions.RegisteredCallouts.FirstOrDefault(t => NameOf(t).Equals(name, StringComparison.OrdinalIgnoreCase));
            if (type == null)
            {
                Sim.Print("lspdfr", "No registered callout named " + name);
                return false;
            }
            Callout callout = null;
            bool displayed = false;
            RunOnFiber(() =>
            {
                callout = (Callout)Activator.CreateInstance(type, true);
                displayed = callout.OnBeforeCalloutDisplayed() && (callout.MinimumDistance == null ||
                    Game.LocalPlayer.Character.DistanceTo(callout.MinimumDistancePosition) >= callout.MinimumDistance.Value);
            });
            if (!displayed)
            {
                Sim.Print("lspdfr", "Callout not displayed: " + NameOf(type));
                return false;
            }
            _offered = callout;
            Vector3 p = callout.CalloutPosition;
            Sim.Print("lspdfr", $"Callout offered: {NameOf(type)}: {callout.CalloutMessage} at {p.X:0} {p.Y:0} {p.Z:0}" +
                (string.IsNullOrEmpty(callout.CalloutAdvisory) ? "" : " (" + callout.CalloutAdvisory + ")"));
            return true;
        }

        /// <summary>Accepts the offered callout: OnCalloutAccepted, then Process each frame until End.</summary>
        public static void Accept()
        {
            Callout callout = _offered;
            if (callout == null) { Sim.Print("lspdfr", "No callout is offered"); return; }
            _offered = null;
            _running = callout;
            Sim.Print("lspdfr", "Callout accepted: " + NameOf(callout.GetType()));
            using (ManualResetEventSlim accepted = new ManualResetEventSlim())
            {
                GameFiber.StartNew(() =>
                {
                    try
                    {
                        bool ok;
                        try { ok = callout.OnCalloutAccepted(); }
                        finally { accepted.Set(); }
                        if (!ok) callout.End();
                        while (!callout.HasEnded)
                        {
                            callout.Process();
                            if (!callout.HasEnded) GameFiber.Yield();
                        }
                    }
                    catch (ThreadAbortException) { throw; }
                    catch (Exception ex)
                    {
                        Sim.Print("lspdfr", "Callout crashed: " + ex);
                        callout.End();
                    }
                }, "callout");
                accepted.Wait();
            }
        }

        public static void Decline()
        {
            Callout callout = _offered;
            if (callout == null) { Sim.Print("lspdfr", "No callout is offered"); return; }
            _offered = null;
            RunOnFiber(callout.OnCalloutNotAccepted);
            Sim.Print("lspdfr", "Callout not accepted: " + NameOf(callout.GetType()));
        }

        /// <summary>Runs the action on a new fiber and waits for it to end.</summary>
        private static void RunOnFiber(Action action)
        {
            Exception error = null;
            GameFiber fiber = GameFiber.StartNew(() => { try { action(); } catch (ThreadAbortException) { throw; } catch (Exception ex) { error = ex; } });
            while (fiber.IsAlive) Thread.Sleep(2);
            if (error != null) Sim.Print("lspdfr", "Plug-in error: " + error);
        }
    }
}
