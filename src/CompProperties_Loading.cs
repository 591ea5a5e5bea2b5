/*
 * Component properties whose constructor sets compClass, so the game builds a LoadingComp from
 * them.
 */
using Verse;
using UnityEngine;
using RimWorld;
using RimWorld.Planet;


namespace OffMapCaravanLoading
{
    public class CompProperties_Loading: WorldObjectCompProperties
    {
        public CompProperties_Loading()
        {
            this.compClass = typeof(LoadingComp);
        }


    }
}
