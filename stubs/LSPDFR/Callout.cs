// Stand-in for LSPDFR's callout base class and its attribute.
using System;
using System.Drawing;
using Rage;

namespace LSPD_First_Response.Mod.Callouts
{
    public enum CalloutProbability { VeryLow, Low, Medium, High, VeryHigh }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CalloutInfoAttribute : Attribute
    {
        public CalloutInfoAttribute(string name, CalloutProbability probability)
        {
            Name = name;
            Probability = probability;
        }

        public string Name { get; }

        public CalloutProbability Probability { get; }
    }

    public abstract class Callout
    {
        private Blip _areaBlip;
        private bool _ended;

        public string CalloutMessage { get; set; }

        public Vector3 CalloutPosition { get; set; }

        public string CalloutAdvisory { get; set; }

        internal float? MinimumDistance { get; private set; }

        internal Vector3 MinimumDistancePosition { get; private set; }

        internal bool HasEnded => _ended;

        public void ShowCalloutAreaBlipBeforeAccepting(Vector3 position, float radius)
        {
            _areaBlip = new Blip(position, radius) { Color = Color.Yellow, Name = "Callout area" };
        }

        /// <summary>The callout is not displayed while the player is closer than this to the place.</summary>
        public void AddMinimumDistanceCheck(float minimumDistance, Vector3 position)
        {
            MinimumDistance = minimumDistance;
            MinimumDistancePosition = position;
        }

        public virtual bool OnBeforeCalloutDisplayed() => true;

        public virtual bool OnCalloutAccepted()
        {
            RemoveAreaBlip();
            return true;
        }

        public virtual void OnCalloutNotAccepted() => RemoveAreaBlip();

        public virtual void Process() { }

        /// <summary>Ends the callout once; later calls do nothing.</summary>
        public virtual void End()
        {
            RemoveAreaBlip();
            if (_ended) return;
            _ended = true;
            Sim.Print("lspdfr", "Callout ended: " + Lspdfr.NameOf(GetType()));
        }

        private void RemoveAreaBlip()
        {
            if (_areaBlip.Exists()) _areaBlip.Delete();
        }
    }
}
