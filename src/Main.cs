/*
 * Replaces caravan formation so the caravan leaves the map at once and then sits paused on the
 * world map until a packing deadline passes. The formation prefix checks for hostiles and
 * settings, then may call SendCaravan, which creates the caravan and works out a packing time from
 * mass, player-owned pawns and settings. It can lengthen that time for night, then stores the
 * finish tick and a packing flag on the caravan's LoadingComp. The other patches read that flag to
 * cancel world-map auto orders, hide map and settlement menu options and some gizmos, and show the
 * remaining hours.
 */
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Text;
using UnityEngine;
using Verse;

namespace OffMapCaravanLoading
{
    [StaticConstructorOnStartup]
    public class HarmonyPatches
    {
        static HarmonyPatches()
        {
            // PatchAll applies every HarmonyPatch-attributed class in this assembly, so each patch
            // class below takes effect without being registered by hand.
            new Harmony("rensatro.offmapcaravanloading").PatchAll();
        }
    }

    [HarmonyPatch(typeof(WorldSelector), nameof(WorldSelector.AutoOrderToTile))]
    public static class WorldSelector_AutoOrderToTile_Patch
    {
        /// <summary>
        /// Returning false makes Harmony skip the original AutoOrderToTile, so a packing caravan
        /// ignores world-map orders. A caravan with no LoadingComp is treated as not packing.
        /// </summary>
        public static bool Prefix(Caravan c, PlanetTile tile)
        {
            LoadingComp loading = c.GetComponent<LoadingComp>();
            return (loading == null || !loading.busyPacking);
        }
    }

    [HarmonyPatch(typeof(MapParent), nameof(MapParent.GetFloatMenuOptions))]
    public static class MapParent_GetFloatMenuOptions_Patch
    {
        /// <summary>
        /// Filters the original option sequence lazily. While packing, every option is dropped, so
        /// the caravan cannot interact with the map parent at all.
        /// </summary>
        public static IEnumerable<FloatMenuOption> Postfix(IEnumerable<FloatMenuOption> values, Caravan caravan, MapParent __instance)
        {
            LoadingComp loadingComp = caravan.GetComponent<LoadingComp>();

            foreach (FloatMenuOption option in values)
            {
                if (!(loadingComp != null && loadingComp.busyPacking))
                    yield return option;
            }
        }
    }

    [HarmonyPatch(typeof(Settlement), nameof(Settlement.GetFloatMenuOptions))]
    public static class Settlement_GetFloatMenuOptions_Patch
    {
        public static IEnumerable<FloatMenuOption> Postfix(IEnumerable<FloatMenuOption> values, Caravan caravan)
        {
            LoadingComp loadingComp = caravan.GetComponent<LoadingComp>();

            foreach (FloatMenuOption option in values)
            {
                if (!(loadingComp != null && loadingComp.busyPacking))
                    yield return option;
            }
        }
    }

    [HarmonyPatch(typeof(Caravan), nameof(Caravan.GetInspectString))]
    public static class Caravan_GetInspectString_Patch
    {
        public static void Postfix(Caravan __instance, ref string __result)
        {
            StringBuilder stringBuilder = new StringBuilder();
            LoadingComp loadingComp = __instance.GetComponent<LoadingComp>();
            // No text is added when the caravan is not packing.
            if (!loadingComp.busyPacking)
                return;

            stringBuilder.AppendLine();
            // The remaining ticks are divided by 2500, the ticks in an in-game hour. For example,
            // 6250 ticks left shows as 2.5.
            stringBuilder.Append("OMCL.BusyPacking.Label".Translate(((loadingComp.tickDone - Find.TickManager.TicksGame) / 2500f).ToString("0.#")));
            __result += stringBuilder.ToString();

        }
    }

    [HarmonyPatch(typeof(Dialog_FormCaravan), "TryFormAndSendCaravan")]
    public static class Dialog_FormCaravan_TryFormAndSendCaravan_Patch
    {
        /// <summary>
        /// Always returns false, so this fully replaces the dialog's own form-and-send logic.
        /// </summary>
        public static bool Prefix(Dialog_FormCaravan __instance, PlanetTile ___startingTile, Map ___map, PlanetTile ___destinationTile)
        {
            if (GenHostility.AnyHostileActiveThreatToPlayer(___map, true, false))
            {
                if (OffMapCaravanLoadingSettings.LeaveHostile)
                {
                    if ((int)OffMapCaravanLoadingSettings.HostileTime == 0)
                    {
                        if (Utilities.SendCaravan(__instance, ___startingTile, ___destinationTile))
                            __instance.Close();
                    }
                    else
                    {
                        // HostileTick is a static shared by every dialog and map. A new wait
                        // window starts only once the stored tick is more than a day (60000 ticks)
                        // in the past or, after an earlier save is loaded, more than a day ahead.
                        // For example, with HostileTime 5000 and a first attempt at tick 100000,
                        // HostileTick becomes 105000 and the message shows 2.0 hours.
                        // An attempt at 103000 reports 0.8 hours, and one at 106000 sends the
                        // caravan. A new wait starts only after tick 165000.
                        if (Find.TickManager.TicksGame - GenDate.TicksPerDay > Utilities.HostileTick || Utilities.HostileTick - GenDate.TicksPerDay > Find.TickManager.TicksGame)
                        {
                            Utilities.HostileTick = Find.TickManager.TicksGame + (int)OffMapCaravanLoadingSettings.HostileTime;
                            Messages.Message("OMCL.Message.CannotPack_HostilesOnMap_Wait".Translate((OffMapCaravanLoadingSettings.HostileTime / 2500f).ToString("f1")), MessageTypeDefOf.RejectInput, false);
                        }
                        else
                        {
                            if (Find.TickManager.TicksGame > Utilities.HostileTick)
                            {
                                if (Utilities.SendCaravan(__instance, ___startingTile, ___destinationTile))
                                    __instance.Close();
                            }
                            else
                                Messages.Message("OMCL.Message.CannotPack_HostilesOnMap_Wait".Translate(((Utilities.HostileTick - Find.TickManager.TicksGame) / 2500f).ToString("f1")), MessageTypeDefOf.RejectInput, false);
                        }
                    }
                }
                else
                    Messages.Message("OMCL.Message.CannotPack_HostilesOnMap".Translate(), MessageTypeDefOf.RejectInput, false);
            }
            else
            {
                if (Utilities.SendCaravan(__instance, ___startingTile, ___destinationTile))
                    __instance.Close();
            }

            return false;
        }
    }

    public class Utilities
    {
        /// <summary>
        /// Reflection handles to private Dialog_FormCaravan members, resolved once and invoked by
        /// SendCaravan.
        /// </summary>
        public static MethodInfo CheckForErrors = AccessTools.Method(typeof(Dialog_FormCaravan), "CheckForErrors", new Type[] { typeof(List<Pawn>) });
        public static MethodInfo AddItemsFromTransferablesToRandomInventories = AccessTools.Method(typeof(Dialog_FormCaravan), "AddItemsFromTransferablesToRandomInventories", new Type[] { typeof(List<Pawn>) });
        public static FieldInfo Map = AccessTools.Field(typeof(Dialog_FormCaravan), "map");
        public static int HostileTick = -60000;
        /// <summary>
        /// Fixed mass used only by GetExampleTicksTaken to give a preview time that does not depend
        /// on a real caravan.
        /// </summary>
        public static readonly int CaravanExampleMass = 400;

        /// <summary>
        /// Uses the same formula as SendCaravan with mass 400 and an implied four packers: dividing
        /// by 2 matches sqrt(4), and dividing by 4 matches a linear split among 4. With TimePerItem
        /// 10 and PawnScaling 0 the result is 2000 before clamping. With ItemScaling 2 the time
        /// stays 0, so the clamp returns MinTime.
        /// </summary>
        public static int GetExampleTicksTaken()
        {
            int totalTime = 0;

            if (OffMapCaravanLoadingSettings.ItemScaling != 2)
            {
                switch (OffMapCaravanLoadingSettings.PawnScaling)
                {
                    case 0:
                        totalTime += (int)(Utilities.CaravanExampleMass * OffMapCaravanLoadingSettings.TimePerItem / 2f);
                        break;
                    case 1:
                        totalTime += (int)(Utilities.CaravanExampleMass * OffMapCaravanLoadingSettings.TimePerItem / 4f);
                        break;
                    case 2:
                        totalTime += (int)(Utilities.CaravanExampleMass * OffMapCaravanLoadingSettings.TimePerItem);
                        break;
                }
                
            }

            return (int)Math.Clamp(totalTime, OffMapCaravanLoadingSettings.MinTime, OffMapCaravanLoadingSettings.MaxTime);
        }

        public static int GetTicksToSunrise(int absTicks, Caravan caravan)
        {
            // The day tick runs from 0 to 59999 and is shifted by the caravan tile's longitude, so
            // night timing follows local time at the caravan. At 2500 ticks per hour, 15000 is
            // 06:00 and 55000 is 22:00.
            int dayTick = GenDate.DayTick(absTicks, Find.WorldGrid.LongLatOf(caravan.Tile).x);
            if (dayTick < 15000)
                return 15000 - dayTick;

            // Wraps into the next day. At day tick 50000 this gives 60000 - 50000 + 15000 = 25000.
            return 60000 - dayTick + 15000;
        }

        public static int GetTicksToSunset(int absTicks, Caravan caravan)
        {
            int dayTick = GenDate.DayTick(absTicks, Find.WorldGrid.LongLatOf(caravan.Tile).x);
            if (dayTick < 55000)
                return 55000 - dayTick;

            return 60000 - dayTick + 55000;
        }

        /// <summary>
        /// Same wrap pattern with the thresholds swapped. This sunrise is at day tick 45000 and the
        /// matching sunset (below) is at 25000, so the resting window falls in daytime. Its length
        /// is still 20000 ticks.
        /// </summary>
        public static int GetTicksToSunriseDarklight(int absTicks, Caravan caravan)
        {
            int dayTick = GenDate.DayTick(absTicks, Find.WorldGrid.LongLatOf(caravan.Tile).x);
            if (dayTick < 45000)
                return 45000 - dayTick;

            return 60000 - dayTick + 45000;
        }

        public static int GetTicksToSunsetDarklight(int absTicks, Caravan caravan)
        {
            int dayTick = GenDate.DayTick(absTicks, Find.WorldGrid.LongLatOf(caravan.Tile).x);
            if (dayTick < 25000)
                return 25000 - dayTick;

            return 60000 - dayTick + 25000;
        }

        public static bool SendCaravan(Dialog_FormCaravan dialog, PlanetTile startingTile, PlanetTile destinationTile)
        {
            List<Pawn> pawnsFromTransferables = dialog.transferables.GetPawnsFromTransferables();
            // When the dialog's own validation fails, the method returns false before any caravan
            // is created or any items are moved, so the dialog stays open.
            if (!(bool)CheckForErrors.Invoke(dialog, new object[] { pawnsFromTransferables }))
                return false;
            AddItemsFromTransferablesToRandomInventories.Invoke(dialog, new object[] { pawnsFromTransferables });
            PlanetTile planetTile = startingTile;
            // An invalid starting tile falls back first to a random best exit tile for the map,
            // then to the dialog's current tile.
            if (!planetTile.Valid)
            {
                planetTile = CaravanExitMapUtility.RandomBestExitTileFrom((Map)Map.GetValue(dialog));
            }
            if (!planetTile.Valid)
            {
                planetTile = dialog.CurrentTile;
            }

            Caravan caravan = CaravanExitMapUtility.ExitMapAndCreateCaravan(pawnsFromTransferables, Faction.OfPlayer, dialog.CurrentTile, planetTile, destinationTile, true);

            // The caravan starts paused so it cannot travel before packing finishes.
            caravan.pather.Paused = true;

            LoadingComp loadingComp = caravan.GetComponent<LoadingComp>();

            int totalPackers = pawnsFromTransferables.Count(x => x.IsOwner(Faction.OfPlayer));
            int totalTimeTaken = 0;

            if (OffMapCaravanLoadingSettings.ItemScaling != 2)
            {
                switch (OffMapCaravanLoadingSettings.PawnScaling)
                {
                    case 0:
                        // Square-root scaling gives diminishing returns from extra packers. For
                        // example, mass 100, TimePerItem 30 and 4 packers give 100 * 30 / 2 = 1500
                        // ticks.
                        totalTimeTaken += (int)(caravan.MassUsage * OffMapCaravanLoadingSettings.TimePerItem / Math.Sqrt(totalPackers));
                        break;
                    case 1:
                        totalTimeTaken += (int)(caravan.MassUsage * OffMapCaravanLoadingSettings.TimePerItem / totalPackers);
                        break;
                    case 2:
                        totalTimeTaken += (int)(caravan.MassUsage * OffMapCaravanLoadingSettings.TimePerItem);
                        break;
                }
            }

            // MinTime and MaxTime bound the result for every scaling mode. When ItemScaling is 2
            // the time is 0 before clamping, which makes MinTime the result.
            totalTimeTaken = (int)Math.Clamp(totalTimeTaken, OffMapCaravanLoadingSettings.MinTime, OffMapCaravanLoadingSettings.MaxTime);

            // The 20000 ticks added below equal the night length between the chosen sunset and
            // sunrise. If packing would run past sunset, one full night is added. If it is already
            // night, the wait until sunrise is added. Example for case 1: at day tick 50000 with
            // 6000 ticks of work, sunset is 5000 away, so the total becomes 26000. At day tick
            // 5000, sunrise is 10000 away, so 10000 is added. Other LoadResting values add
            // nothing.
            switch (OffMapCaravanLoadingSettings.LoadResting)
            {
                case 2:
                    if (Utilities.GetTicksToSunsetDarklight(Find.TickManager.TicksAbs, caravan) < totalTimeTaken)
                        totalTimeTaken += 20000;
                    else if (Utilities.GetTicksToSunriseDarklight(Find.TickManager.TicksAbs, caravan) < 20000)
                        totalTimeTaken += Utilities.GetTicksToSunriseDarklight(Find.TickManager.TicksAbs, caravan);
                    break;
                case 1:
                    if (Utilities.GetTicksToSunset(Find.TickManager.TicksAbs, caravan) < totalTimeTaken)
                        totalTimeTaken += 20000;
                    else if (Utilities.GetTicksToSunrise(Find.TickManager.TicksAbs, caravan) < 20000)
                        totalTimeTaken += Utilities.GetTicksToSunrise(Find.TickManager.TicksAbs, caravan);
                    break;
            }

            // The sunrise and sunset checks use TicksAbs, but the finish tick is stored in
            // TicksGame because the inspect string subtracts TicksGame from it.
            loadingComp.tickDone = Find.TickManager.TicksGame + totalTimeTaken;
            loadingComp.busyPacking = true;
            return true;
        }
    }
}
