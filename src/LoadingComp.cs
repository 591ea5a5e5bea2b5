/*
 * Holds a caravan while it packs. Once game time reaches tickDone, ticking clears busyPacking and
 * unpauses the caravan's pather so it moves again.
 */
using Verse;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;


namespace OffMapCaravanLoading
{
    public class LoadingComp : WorldObjectComp
    {
        public bool busyPacking = false;
        public int tickDone = 0;
        public bool shouldRest = true;


        public Caravan Parent
        {
            // The cast throws if the owning world object is not a Caravan.
            get => (Caravan)this.parent;
        }

        public override void CompTick()
        {
            if (!this.busyPacking)
                return;


            if (Find.TickManager.TicksGame < this.tickDone)
                return;


            busyPacking = false;
            this.Parent.pather.Paused = false;

        }

        public CompProperties_Loading Props => (CompProperties_Loading)this.props;
    }
}
