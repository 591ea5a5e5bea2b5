/*
 * Replaces the caravan dialog's bottom buttons so that Send forms the caravan at once, hands the
 * chosen items to its members and gives its LoadingComp a packing deadline. The wait is built from
 * a base time, the item count or mass, the number of player-owned members, a cap and a shift
 * around rest hours. While LoadingComp.busyPacking is set, other patches drop the caravan's world
 * float menu options, block auto orders to tiles and add the remaining hours to its inspect
 * string. A hostile-threat wait is stored in the static hostileTick, which every dialog shares.
 * Reflection handles to the dialog's own members are resolved once at startup so the replacement
 * UI can still call them.
 */
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace OffMapCaravanLoading;

/// <summary>
/// The entry point for the Harmony patch.
/// </summary>
[StaticConstructorOnStartup]
public static class Patches
{
    /// <summary>
    /// Handles to dialog members that the replacement button code cannot call directly. Each is
    /// looked up by name once and later run through Invoke on the open dialog.
    /// </summary>
    public static MethodInfo TrySend = AccessTools.Method(typeof(Dialog_FormCaravan), "TrySend");

    public static MethodInfo CalculateAndRecacheTransferables = AccessTools.Method(typeof(Dialog_FormCaravan), "CalculateAndRecacheTransferables");

    public static MethodInfo TicksToArrive = AccessTools.PropertyGetter(typeof(Dialog_FormCaravan), "TicksToArrive");

    public static MethodInfo SetToSendEverything = AccessTools.Method(typeof(Dialog_FormCaravan), "SetToSendEverything");

    public static MethodInfo ShowCancelButton = AccessTools.PropertyGetter(typeof(Dialog_FormCaravan), "ShowCancelButton");

    public static MethodInfo RemoveCarriedItemFromTransferablesOrDrop = AccessTools.Method(typeof(Dialog_FormCaravan), "RemoveCarriedItemFromTransferablesOrDrop");

    /// <summary>
    /// Tick at which a hostile-threat wait ends, shared across all dialogs and maps. Starting one
    /// day (60000 ticks) in the past makes the first blocked Send start a fresh wait.
    /// </summary>
    public static int hostileTick = -60000;

    /// <summary>
    /// Type handed to each HarmonyMethod so patch methods can be found by name in this class.
    /// </summary>
    private static readonly Type patchType;

    static Patches()
    {
        patchType = typeof(Patches);
        Harmony harmony = new Harmony("rensatro.offmapcaravanloading");
        harmony.Patch(AccessTools.Method(typeof(Caravan), "GetInspectString"), null, new HarmonyMethod(patchType, "Patch_GetInspectString"));
        harmony.Patch(AccessTools.Method(typeof(Caravan), "GetGizmos"), null, new HarmonyMethod(patchType, "Patch_GetGizmos"));
        harmony.Patch(AccessTools.Method(typeof(MapParent), "GetFloatMenuOptions"), null, new HarmonyMethod(patchType, "Patch_GetFloatMenuOptions"));
        harmony.Patch(AccessTools.Method(typeof(WorldSelector), "AutoOrderToTile"), new HarmonyMethod(patchType, "Patch_AutoOrderToTile"));
        harmony.Patch(AccessTools.Method(typeof(Settlement), "GetFloatMenuOptions"), null, new HarmonyMethod(patchType, "Patch_GetFloatMenuOptionsSettlement"));
        // Reset here as well, so the hostile-wait state starts clean when the patches are
        // registered.
        hostileTick = -60000;
        // Registered as a prefix. Patch_DoBottomButtons returns false, so the dialog's own
        // bottom-button drawing never runs.
        harmony.Patch(AccessTools.Method(typeof(Dialog_FormCaravan), "DoBottomButtons"), new HarmonyMethod(patchType, "Patch_DoBottomButtons"));
    }

    /// <summary>
    /// Prefix: returning false skips the original auto order, so a caravan that is still packing
    /// ignores clicks on destination tiles. A caravan without the comp is treated as free.
    /// </summary>
    public static bool Patch_AutoOrderToTile(Caravan c, int tile)
    {
        LoadingComp component = c.GetComponent<LoadingComp>();
        return component is null || !component.busyPacking;
    }

    /// <summary>
    /// Postfix on the map-parent float menu: when the caravan is packing, every option is swallowed
    /// and the menu is empty. The comp is read lazily, when the caller starts enumerating.
    /// </summary>
    public static IEnumerable<FloatMenuOption> Patch_GetFloatMenuOptions(IEnumerable<FloatMenuOption> values, Caravan caravan, MapParent __instance)
    {
        LoadingComp component = caravan.GetComponent<LoadingComp>();
        foreach (FloatMenuOption item in values)
        {
            if (component is null || !component.busyPacking)
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Same filter for settlement menus, so visiting or trading is unavailable until packing ends.
    /// </summary>
    public static IEnumerable<FloatMenuOption> Patch_GetFloatMenuOptionsSettlement(IEnumerable<FloatMenuOption> values, Caravan caravan)
    {
        LoadingComp component = caravan.GetComponent<LoadingComp>();
        foreach (FloatMenuOption item in values)
        {
            if (component is null || !component.busyPacking)
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Postfix on the caravan's gizmos: while packing, the split and pause commands and every
    /// gizmo that is neither a Command_Action nor a Command_Toggle are dropped.
    /// </summary>
    public static IEnumerable<Gizmo> Patch_GetGizmos(IEnumerable<Gizmo> values, Caravan __instance)
    {
        LoadingComp loadingComp = __instance.GetComponent<LoadingComp>();

        foreach (Gizmo gizmo in values)
        {
            // While packing, a gizmo is dropped if it is the split action, the pause toggle,
            // or neither a Command_Action nor a Command_Toggle. Other actions and toggles are
            // kept, because their failing label test makes the condition false.
            if (
                (loadingComp != null && loadingComp.busyPacking)
                && ((gizmo as Command_Action) == null || (gizmo as Command_Action).defaultLabel == "CommandSplitCaravan".Translate())
                && ((gizmo as Command_Toggle) == null || (gizmo as Command_Toggle).defaultLabel == "CommandPauseCaravan".Translate())
                )
                continue;

            yield return gizmo;
        }
    }

    /// <summary>
    /// Rebuilds the whole caravan inspect string and overwrites the original result. The rest line
    /// and the packing line differ from the base text; the other lines are rebuilt in the same
    /// order.
    /// </summary>
    public static void Patch_GetInspectString(Caravan __instance, ref string __result)
    {
        StringBuilder stringBuilder = new StringBuilder();
        LoadingComp loadingComp = __instance.GetComponent<LoadingComp>();
        if (__instance.Faction != null && __instance.AppendFactionToInspectString)
        {
            stringBuilder.Append("Faction".Translate() + ": " + __instance.Faction.Name);
        }
        for (int i = 0; i < __instance.AllComps.Count; i++)
        {
            string text = __instance.AllComps[i].CompInspectStringExtra();
            if (!text.NullOrEmpty())
            {
                if (Prefs.DevMode && char.IsWhiteSpace(text[text.Length - 1]))
                {
                    Log.ErrorOnce($"{__instance.AllComps[i].GetType()} CompInspectStringExtra ended with whitespace: {text}", 25612);
                    text = text.TrimEndNewlines();
                }
                if (stringBuilder.Length != 0)
                {
                    stringBuilder.AppendLine();
                }
                stringBuilder.Append(text);
            }
        }
        QuestUtility.AppendInspectStringsFromQuestParts(stringBuilder, __instance);
        if (stringBuilder.Length != 0)
        {
            stringBuilder.AppendLine();
        }
        int colonistCount = 0;
        int animalCount = 0;
        int prisonerCount = 0;
        int downedCount = 0;
        int mentalStateCount = 0;
        int mechCount = 0;
        // Each pawn falls into at most one of colonist, animal, prisoner or mech, in that order of
        // checks. Downed and mental-state counts are kept independently and may overlap with those
        // groups.
        for (int j = 0; j < __instance.pawns.Count; j++)
        {
            if (__instance.pawns[j].IsColonist)
            {
                colonistCount++;
            }
            else if (__instance.pawns[j].RaceProps.Animal)
            {
                animalCount++;
            }
            else if (__instance.pawns[j].IsPrisoner)
            {
                prisonerCount++;
            }
            else if (__instance.pawns[j].RaceProps.IsMechanoid)
            {
                mechCount++;
            }
            // Pawns whose life stage is always downed are not reported as downed.
            if (__instance.pawns[j].Downed && !__instance.pawns[j].ageTracker.CurLifeStage.alwaysDowned)
            {
                downedCount++;
            }
            if (__instance.pawns[j].InMentalState)
            {
                mentalStateCount++;
            }
        }
        stringBuilder.Append("CaravanColonistsCount".Translate(colonistCount, ((colonistCount == 1) ? Faction.OfPlayer.def.pawnSingular : Faction.OfPlayer.def.pawnsPlural)));
        if (animalCount == 1)
        {
            stringBuilder.Append(", " + "CaravanAnimal".Translate());
        }
        else if (animalCount > 1)
        {
            stringBuilder.Append(", " + "CaravanAnimalsCount".Translate(animalCount));
        }
        if (prisonerCount == 1)
        {
            stringBuilder.Append(", " + "CaravanPrisoner".Translate());
        }
        else if (prisonerCount > 1)
        {
            stringBuilder.Append(", " + "CaravanPrisonersCount".Translate(prisonerCount));
        }
        // Mech counts are only shown when Biotech is active, though they are counted regardless.
        if (ModsConfig.BiotechActive)
        {
            if (mechCount == 1)
            {
                stringBuilder.Append(", " + "CaravanMech".Translate());
            }
            else if (mechCount > 1)
            {
                stringBuilder.Append(", " + "CaravanMechsCount".Translate(mechCount));
            }
        }
        stringBuilder.AppendLine();
        if (mentalStateCount > 0)
        {
            stringBuilder.Append("CaravanPawnsInMentalState".Translate(mentalStateCount));
        }
        if (downedCount > 0)
        {
            if (mentalStateCount > 0)
            {
                stringBuilder.Append(", ");
            }
            stringBuilder.Append("CaravanPawnsDowned".Translate(downedCount));
        }
        if (mentalStateCount > 0 || downedCount > 0)
        {
            stringBuilder.AppendLine();
        }
        if (__instance.pather.Moving)
        {
            if (__instance.pather.ArrivalAction != null)
            {
                stringBuilder.Append(__instance.pather.ArrivalAction.ReportString);
            }
            else
            {
                stringBuilder.Append("CaravanTraveling".Translate());
            }
        }
        else
        {
            Settlement settlement = CaravanVisitUtility.SettlementVisitedNow(__instance);
            if (settlement != null)
            {
                stringBuilder.Append("CaravanVisiting".Translate(settlement.Label));
            }
            else
            {
                stringBuilder.Append("CaravanWaiting".Translate());
            }
        }
        if (__instance.pather.Moving)
        {
            // Converts ticks to days at 60000 ticks per day, e.g. 90000 ticks shows as 1.5.
            float daysToDestination = (float)CaravanArrivalTimeEstimator.EstimatedTicksToArrive(__instance, true) / GenDate.TicksPerDay;
            stringBuilder.AppendLine();
            stringBuilder.Append("CaravanEstimatedTimeToDestination".Translate(daysToDestination.ToString("0.#")));
        }
        if (__instance.AllOwnersDowned)
        {
            stringBuilder.AppendLine();
            stringBuilder.Append("AllCaravanMembersDowned".Translate());
        }
        else if (__instance.AllOwnersHaveMentalBreak)
        {
            stringBuilder.AppendLine();
            stringBuilder.Append("AllCaravanMembersMentalBreak".Translate());
        }
        else if (__instance.ImmobilizedByMass)
        {
            stringBuilder.AppendLine();
            stringBuilder.Append("CaravanImmobilizedByMass".Translate());
        }
        if (__instance.needs.AnyPawnOutOfFood(out var foodPawn))
        {
            stringBuilder.AppendLine();
            stringBuilder.Append("CaravanOutOfFood".Translate());
            if (!foodPawn.NullOrEmpty())
            {
                stringBuilder.Append(" ");
                stringBuilder.Append(foodPawn);
                stringBuilder.Append(".");
            }
        }
        // While packing, the resting line appears only if the comp's shouldRest flag is set.
        // Otherwise the carry and medical-bed lines are shown instead.
        if (!__instance.pather.MovingNow && __instance.NightResting && (loadingComp.shouldRest || !loadingComp.busyPacking))
        {
            int usedBedCount = __instance.beds.GetUsedBedCount();
            stringBuilder.AppendLine();
            stringBuilder.Append(CaravanBedUtility.AppendUsingBedsLabel("CaravanResting".Translate(), usedBedCount));
        }
        else
        {
            string inspectStringLine = __instance.carryTracker.GetInspectStringLine();
            if (!inspectStringLine.NullOrEmpty())
            {
                stringBuilder.AppendLine();
                stringBuilder.Append(inspectStringLine);
            }
            string inBedForMedicalReasonsInspectStringLine = __instance.beds.GetInBedForMedicalReasonsInspectStringLine();
            if (!inBedForMedicalReasonsInspectStringLine.NullOrEmpty())
            {
                stringBuilder.AppendLine();
                stringBuilder.Append(inBedForMedicalReasonsInspectStringLine);
            }
        }
        if (loadingComp.busyPacking)
        {
            stringBuilder.AppendLine();
            // Remaining hours at 2500 ticks per hour: tickDone 105000 at game tick 100000 shows
            // "2".
            stringBuilder.Append("Busy packing: {0}h remaining".Formatted(((loadingComp.tickDone - Find.TickManager.TicksGame) / 2500f).ToString("0.#")));
        }
        __result = stringBuilder.ToString();
    }

    /// <summary>
    /// Ticks until the caravan's local day tick next reaches 15000, using the tile's longitude. Day
    /// tick 10000 gives 5000; day tick 20000 gives 75000 - 20000 = 55000, i.e. tick 15000 of the
    /// next day.
    /// </summary>
    public static int GetTicksToSunrise(int absTicks, Caravan caravan)
    {
        int num = GenDate.DayTick(absTicks, Find.WorldGrid.LongLatOf(caravan.Tile).x);
        if (num < 15000)
        {
            return 15000 - num;
        }
        return 75000 - num;
    }

    /// <summary>
    /// Same pattern with 55000 as the target: day tick 50000 gives 5000, day tick 56000 gives
    /// 115000 - 56000 = 59000.
    /// </summary>
    public static int GetTicksToSunset(int absTicks, Caravan caravan)
    {
        int num = GenDate.DayTick(absTicks, Find.WorldGrid.LongLatOf(caravan.Tile).x);
        if (num < 55000)
        {
            return 55000 - num;
        }
        return 115000 - num;
    }

    /// <summary>
    /// Target day tick 45000, wrapping to 105000: day tick 40000 gives 5000.
    /// </summary>
    public static int GetTicksToSunriseDarklight(int absTicks, Caravan caravan)
    {
        int num = GenDate.DayTick(absTicks, Find.WorldGrid.LongLatOf(caravan.Tile).x);
        if (num < 45000)
        {
            return 45000 - num;
        }
        return 105000 - num;
    }

    /// <summary>
    /// Target day tick 25000, wrapping to 85000: day tick 30000 gives 55000.
    /// </summary>
    public static int GetTicksToSunsetDarklight(int absTicks, Caravan caravan)
    {
        int num = GenDate.DayTick(absTicks, Find.WorldGrid.LongLatOf(caravan.Tile).x);
        if (num < 25000)
        {
            return 25000 - num;
        }
        return 85000 - num;
    }

    /// <summary>
    /// Prefix that draws all bottom buttons itself and returns false. Private dialog fields arrive
    /// through Harmony's triple-underscore parameters.
    /// </summary>
    public static bool Patch_DoBottomButtons(Dialog_FormCaravan __instance, Rect rect, Vector2 ___BottomButtonSize, int ___startingTile, Map ___map, int ___destinationTile, bool ___canChooseRoute, bool ___reform)
    {
        // Send button sits at the right edge, 72 pixels above the bottom of the given rect. The
        // other buttons reuse its y.
        Rect sendRect = new Rect(rect.width - ___BottomButtonSize.x, rect.height - 55f - 17f, ___BottomButtonSize.x, ___BottomButtonSize.y);
        if (Widgets.ButtonText(sendRect, "Send".Translate()))
        {
            // With an active threat on the map, packing is either refused or delayed by
            // hostileTime, depending on the leaveHostile setting.
            if (GenHostility.AnyHostileActiveThreatToPlayer(___map, true, false))
            {
                if (OffMapCaravanLoadingSettings.leaveHostile)
                {
                    // A zero hostile time lets packing start immediately despite the threat.
                    if ((int)OffMapCaravanLoadingSettings.hostileTime == 0)
                    {
                        if (StartPackingProcess(__instance, __instance.transferables, ___startingTile, ___map, __instance.CurrentTile, ___destinationTile,
                            ___reform, ___reform))
                            __instance.Close();
                    }
                    else if (Find.TickManager.TicksGame - GenDate.TicksPerDay > hostileTick || hostileTick - GenDate.TicksPerDay > Find.TickManager.TicksGame)
                    {
                        hostileTick = Find.TickManager.TicksGame + (int)OffMapCaravanLoadingSettings.hostileTime;
                        Messages.Message("Cannot pack, hostiles on map, wait {0}h".Formatted((OffMapCaravanLoadingSettings.hostileTime / 2500f).ToString("f1")), MessageTypeDefOf.RejectInput, historical: false);
                    }
                    else if (Find.TickManager.TicksGame > hostileTick)
                    {
                        if (StartPackingProcess(__instance, __instance.transferables, ___startingTile, ___map, __instance.CurrentTile, ___destinationTile, ___reform, ___reform))
                            __instance.Close();
                    }
                    else
                    {
                        Messages.Message("Cannot pack, hostiles on map, wait {0}h".Formatted(((hostileTick - Find.TickManager.TicksGame) / 2500f).ToString("f1")), MessageTypeDefOf.RejectInput, historical: false);
                    }
                }
                else
                {
                    Messages.Message("Cannot pack, hostiles on map", MessageTypeDefOf.RejectInput, historical: false);
                }
            }
            else
            {
                // No threat: pack immediately. The dialog is closed once packing has started.
                if (StartPackingProcess(__instance, __instance.transferables, ___startingTile, ___map, __instance.CurrentTile, ___destinationTile, ___reform, ___reform))
                    __instance.Close();
            }
        }
        // ShowCancelButton is read through reflection on each draw.
        bool showCancelButton = (bool)ShowCancelButton.Invoke(__instance, null);
        if (showCancelButton)
        {
            Rect cancelRect = new Rect(0f, sendRect.y, ___BottomButtonSize.x, ___BottomButtonSize.y);
            if (Widgets.ButtonText(cancelRect, "CancelButton".Translate()))
            {
                __instance.Close();
            }
        }
        // Reset sits just left of centre and the route button just right of it, 17 pixels apart.
        Rect resetRect = new Rect(rect.width / 2f - ___BottomButtonSize.x - 8.5f, sendRect.y, ___BottomButtonSize.x, ___BottomButtonSize.y);
        if (Widgets.ButtonText(resetRect, "ResetButton".Translate()))
        {
            SoundDefOf.Tick_Low.PlayOneShotOnCamera();
            // Recalculates the transferables list, discarding the player's selections.
            CalculateAndRecacheTransferables.Invoke(__instance, null);
        }
        if (___canChooseRoute)
        {
            Rect routeRect = new Rect(rect.width / 2f + 8.5f, sendRect.y, ___BottomButtonSize.x, ___BottomButtonSize.y);
            if (Widgets.ButtonText(routeRect, "ChangeRouteButton".Translate()))
            {
                __instance.soundClose.PlayOneShotOnCamera();
                Find.WorldRoutePlanner.Start(__instance);
            }
            if (___destinationTile != -1)
            {
                Rect daysLabelRect = sendRect;
                daysLabelRect.y += sendRect.height + 4f;
                daysLabelRect.height = 200f;
                daysLabelRect.xMin -= 200f;
                // Text.Anchor is shared GUI state, so it is put back to UpperLeft after the
                // right-aligned label.
                Text.Anchor = TextAnchor.UpperRight;
                // TicksToArrive is divided by 60000 to show days.
                Widgets.Label(daysLabelRect, "CaravanEstimatedDaysToDestination".Translate(((int)TicksToArrive.Invoke(__instance, null) / (float)GenDate.TicksPerDay).ToString("0.#")));
                Text.Anchor = TextAnchor.UpperLeft;
            }
        }

        float width = 200f;
        float height = ___BottomButtonSize.y / 2f;
        // Half-height button below Send that runs the dialog's own TrySend, forming the caravan
        // the standard way with no packing delay.
        if (Widgets.ButtonText(new Rect(0f, sendRect.yMax + 4f, width, height), "Send (vanilla)"))
        {
            TrySend.Invoke(__instance, null);
        }
        if (Prefs.DevMode)
        {
            if (Widgets.ButtonText(new Rect(204f, sendRect.yMax + 4f, width, height), "DEV: Select everything"))
            {
                SoundDefOf.Tick_High.PlayOneShotOnCamera();
                SetToSendEverything.Invoke(__instance, null);
            }
        }
        return false;
    }

    /// <summary>
    /// Moves the selected items into the members' inventories and returns the amount the packing
    /// time scales with. The caller must collect the pawns first, because the pawn entries are
    /// removed from the list here.
    /// </summary>
    public static int AddItemsFromTransferablesToRandomInventories(Dialog_FormCaravan formCaravan, List<Pawn> pawns, List<TransferableOneWay> transferables, bool AutoStripSpawnedCorpses, bool ListPlayerPawnsInventorySeparately)
    {
        int scaleCount = 0;
        // Pawn entries are removed from the list passed in, so it holds only items afterwards.
        transferables.RemoveAll((TransferableOneWay x) => x.AnyThing is Pawn);
        if (ListPlayerPawnsInventorySeparately)
        {
            for (int i = 0; i < pawns.Count; i++)
            {
                if (Dialog_FormCaravan.CanListInventorySeparately(pawns[i]))
                {
                    ThingOwner<Thing> directlyHeldThings = pawns[i].inventory.innerContainer;
                    // Walks each inventory backwards because the reflected call may remove items
                    // from the container being iterated.
                    for (int num = directlyHeldThings.Count - 1; num >= 0; num--)
                    {
                        RemoveCarriedItemFromTransferablesOrDrop.Invoke(formCaravan, new object[]{
                                directlyHeldThings[num],
                                pawns[i],
                                transferables
                            });
                    }
                }
            }
            for (int j = 0; j < transferables.Count; j++)
            {
                // Sorting on Spawned puts unspawned things first, so items already carried are
                // used before things lying on the map.
                if (transferables[j].things.Any((Thing x) => !x.Spawned))
                {
                    transferables[j].things.SortBy((Thing x) => x.Spawned);
                }
            }
        }
        for (int k = 0; k < transferables.Count; k++)
        {
            if (transferables[k].AnyThing is Corpse)
            {
                continue;
            }
            // Non-corpse items are split and minified where possible. Each piece is added to the
            // inventory of the member chosen by FindPawnToMoveInventoryTo.
            TransferableUtility.Transfer(transferables[k].things, transferables[k].CountToTransfer, delegate (Thing splitPiece, IThingHolder originalHolder)
            {
                Thing thing = splitPiece.TryMakeMinified();
                // PerItem adds 1 for each split piece, not for each unit. Other modes add rounded
                // mass times stack count, e.g. 30 units of base mass 0.5 add 15.
                scaleCount += OffMapCaravanLoadingSettings.itemScaling == (int)ItemScaling.PerItem ? 1 : Mathf.RoundToInt(thing.def.BaseMass * thing.stackCount);
                Pawn pawn = CaravanInventoryUtility.FindPawnToMoveInventoryTo(thing, pawns, null);
                pawn.inventory.TryAddAndUnforbid(thing);
            });
        }
        // Corpses are handled in a second pass, unsplit, and stripped first when the flag is set
        // and they are on the map.
        for (int l = 0; l < transferables.Count; l++)
        {
            if (transferables[l].AnyThing is Corpse)
            {
                TransferableUtility.TransferNoSplit(transferables[l].things, transferables[l].CountToTransfer, delegate (Thing originalThing, int numToTake)
                {
                    if (AutoStripSpawnedCorpses && originalThing is Corpse corpse && corpse.Spawned)
                    {
                        corpse.Strip();
                    }
                    Thing thing = originalThing.SplitOff(numToTake);
                    scaleCount += OffMapCaravanLoadingSettings.itemScaling == (int)ItemScaling.PerItem ? 1 : Mathf.RoundToInt(thing.def.BaseMass * thing.stackCount);
                    Pawn pawn = CaravanInventoryUtility.FindPawnToMoveInventoryTo(thing, pawns, null);
                    pawn.inventory.TryAddAndUnforbid(thing);
                });
            }
        }
        return scaleCount;
    }

    /// <summary>
    /// Forms the caravan right away, then sets the packing deadline on its LoadingComp. Nothing
    /// changes if no selected pawn is owned by the player, and false is returned.
    /// </summary>
    public static bool StartPackingProcess(Dialog_FormCaravan dialog, List<TransferableOneWay> transferables, int startingTile, Map map, int CurrentTile, int destinationTile, bool AutoStripSpawnedCorpses, bool ListPlayerPawnsInventorySeparately)
    {
        List<Pawn> pawnsFromTransferables = transferables.GetPawnsFromTransferables();
        // Owner check comes first, so the later per-owner division always has at least one owner.
        if (!pawnsFromTransferables.Any((Pawn x) => x.IsOwner(Faction.OfPlayer)))
        {
            if (ModsConfig.IdeologyActive)
            {
                Messages.Message("CaravanMustHaveAtLeastOneNonSlaveColonist".Translate(), MessageTypeDefOf.RejectInput, historical: false);
            }
            else
            {
                Messages.Message("CaravanMustHaveAtLeastOneColonist".Translate(), MessageTypeDefOf.RejectInput, historical: false);
            }
            return false;
        }
        // Items are handed out before the caravan is created, so the pawns leave the map already
        // carrying them.
        int scaleCount = AddItemsFromTransferablesToRandomInventories(dialog, pawnsFromTransferables, transferables, AutoStripSpawnedCorpses, ListPlayerPawnsInventorySeparately);
        int exitTile = startingTile;
        // Exit tile falls back from the dialog's starting tile to a random best exit tile, then to
        // the current tile.
        if (exitTile < 0)
        {
            exitTile = CaravanExitMapUtility.RandomBestExitTileFrom(map);
        }
        if (exitTile < 0)
        {
            exitTile = CurrentTile;
        }
        Caravan caravan = CaravanExitMapUtility.ExitMapAndCreateCaravan(pawnsFromTransferables, Faction.OfPlayer, CurrentTile, exitTile, destinationTile);
        // The pather is paused so the caravan cannot move until packing finishes.
        caravan.pather.Paused = true;
        LoadingComp component = caravan.GetComponent<LoadingComp>();
        int ownerCount = pawnsFromTransferables.Where((Pawn x) => x.IsOwner(Faction.OfPlayer)).Count();
        int ticksToPack = (int)OffMapCaravanLoadingSettings.minTime;
        // Time is minTime plus scaled item time. With minTime 2500, a count of 100, timeperItem 50
        // and 4 owners, Square gives 2500 + 5000/2 = 5000, Linear gives 3750 and Constant gives
        // 7500. With ItemScaling.None only minTime is used.
        if (OffMapCaravanLoadingSettings.itemScaling != (int)ItemScaling.None)
        {
            if (OffMapCaravanLoadingSettings.pawnScaling == (int)PawnScaling.Square)
            {
                ticksToPack += (int)(scaleCount * OffMapCaravanLoadingSettings.timeperItem / Math.Sqrt(ownerCount));
            }
            if (OffMapCaravanLoadingSettings.pawnScaling == (int)PawnScaling.Linear)
            {
                ticksToPack += (int)(scaleCount * OffMapCaravanLoadingSettings.timeperItem / ownerCount);
            }
            if (OffMapCaravanLoadingSettings.pawnScaling == (int)PawnScaling.Constant)
            {
                ticksToPack += (int)(scaleCount * OffMapCaravanLoadingSettings.timeperItem);
            }
        }
        // The cap is applied before the rest adjustment, so the final wait can still exceed
        // maxTime.
        if (ticksToPack > OffMapCaravanLoadingSettings.maxTime)
        {
            ticksToPack = (int)OffMapCaravanLoadingSettings.maxTime;
        }
        // If packing would run past the next target tick, 20000 ticks are added. Otherwise, if the
        // next sunrise-side target is under 20000 ticks away, the wait grows by that gap.
        if (OffMapCaravanLoadingSettings.loadResting == (int)SchedulingStyle.PauseAtDay)
        {
            if (GetTicksToSunsetDarklight(Find.TickManager.TicksAbs, caravan) < ticksToPack)
            {
                ticksToPack += 20000;
            }
            else if (GetTicksToSunriseDarklight(Find.TickManager.TicksAbs, caravan) < 20000)
            {
                ticksToPack += GetTicksToSunriseDarklight(Find.TickManager.TicksAbs, caravan);
            }
        }
        else if (OffMapCaravanLoadingSettings.loadResting == (int)SchedulingStyle.PauseAtNight)
        {
            // PauseAtNight example: at day tick 50000 with a 7500-tick wait, sunset is 5000 away,
            // so the wait becomes 27500. At day tick 2000 sunset is 53000 away, but sunrise is
            // 13000 away, so 13000 is added.
            if (GetTicksToSunset(Find.TickManager.TicksAbs, caravan) < ticksToPack)
            {
                ticksToPack += 20000;
            }
            else if (GetTicksToSunrise(Find.TickManager.TicksAbs, caravan) < 20000)
            {
                ticksToPack += GetTicksToSunrise(Find.TickManager.TicksAbs, caravan);
            }
        }
        // The deadline is measured on TicksGame, while the rest checks above use TicksAbs.
        component.tickDone = Find.TickManager.TicksGame + ticksToPack;
        component.busyPacking = true;
        return true;
    }
}
