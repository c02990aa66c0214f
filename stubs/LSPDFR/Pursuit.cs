// Stand-in for LSPDFR's pursuit: it runs until forced to end or until every ped in it is dead,
// deleted or arrested.
using System.Collections.Generic;
using System.Linq;
using Rage;

namespace LSPD_First_Response.Engine.Scripting.Entities
{
    public sealed class Pursuit
    {
        internal readonly List<Ped> Peds = new List<Ped>();
        internal bool Forced;
        private bool _reported;

        internal bool IsRunning
        {
            get
            {
                bool running = !Forced && (Peds.Count == 0 || Peds.Any(p => p.Exists() && !p.IsDead && !p.IsCuffed));
                if (!running && !_reported)
                {
                    _reported = true;
                    Sim.Print("lspdfr", "Pursuit ended");
                }
                return running;
            }
        }
    }
}
