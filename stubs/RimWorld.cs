// Stand-in for the game's RimWorld namespace: only the members that the mod and its host program
// call, each doing the plain thing its callers need, written from those callers. Not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace RimWorld
{
    public class FactionDef : Def
    {
        public string pawnSingular = "colonist", pawnsPlural = "colonists";
    }

    public class Faction
    {
        public static readonly Faction OfPlayer = new Faction { Name = "Colony" };

        public string Name;
        public FactionDef def = new FactionDef();
        public bool hostileToPlayer;
    }

    public static class MessageTypeDefOf
    {
        public static MessageTypeDef RejectInput = new MessageTypeDef { defName = "RejectInput" };
    }

    public static class SoundDefOf
    {
        public static SoundDef Tick_Low = new SoundDef { defName = "Tick_Low" };
        public static SoundDef Tick_High = new SoundDef { defName = "Tick_High" };
    }

    public static class GenDate
    {
        public const int TicksPerDay = 60000;

        // Local time runs one hour (2500 ticks) ahead for each 15 degrees of longitude east.
        public static int DayTick(int absTicks, float longitude)
        {
            int tick = (absTicks + (int)(longitude / 15f * 2500f)) % TicksPerDay;
            return tick < 0 ? tick + TicksPerDay : tick;
        }
    }

    public static class GenHostility
    {
        public static bool AnyHostileActiveThreatToPlayer(Map map, bool countDormantPawnsAsHostile = false, bool canBeFogged = false) =>
            map.Pawns.Any(p => p.Faction != null && p.Faction.hostileToPlayer && !p.Downed);
    }

    public static class QuestUtility
    {
        // The stand-in has no quests, so there is nothing to add.
        public static void AppendInspectStringsFromQuestParts(StringBuilder sb, WorldObject target) { }
    }

    public class TransferableOneWay
    {
        public readonly List<Thing> things = new List<Thing>();
        public int CountToTransfer;

        public Thing AnyThing => things.FirstOrDefault();

        public string Label => AnyThing.Label;

        public int MaxCount => things.Sum(t => t.stackCount);
    }

    public static class TransferableUtility
    {
        public static List<Pawn> GetPawnsFromTransferables(this List<TransferableOneWay> transferables) =>
            transferables.Where(t => t.AnyThing is Pawn).SelectMany(t => t.things.Take(t.CountToTransfer)).Cast<Pawn>().ToList();

        // Splits count units off the things in turn and hands each piece on with the holder it came from.
        public static void Transfer(List<Thing> things, int count, Action<Thing, IThingHolder> transferred)
        {
            foreach (Thing thing in things.ToList())
            {
                if (count <= 0)
                    return;
                IThingHolder holder = thing.holdingOwner?.Owner;
                Thing piece = thing.SplitOff(Math.Min(count, thing.stackCount));
                count -= piece.stackCount;
                transferred(piece, holder);
            }
        }

        // Hands on each thing whole, with how many of it to take.
        public static void TransferNoSplit(List<Thing> things, int count, Action<Thing, int> transfer)
        {
            foreach (Thing thing in things.ToList())
            {
                if (count <= 0)
                    return;
                int taken = Math.Min(count, thing.stackCount);
                count -= taken;
                transfer(thing, taken);
            }
        }
    }

    public class Dialog_FormCaravan : Window
    {
        private readonly Vector2 BottomButtonSize = new Vector2(160f, 40f);
        private readonly int startingTile = -1;
        private readonly Map map;
        private readonly int destinationTile;
        private readonly bool canChooseRoute;
        private readonly bool reform;
        public List<TransferableOneWay> transferables;

        public Dialog_FormCaravan(Map map, bool reform = false, int destinationTile = -1)
        {
            this.map = map;
            this.reform = reform;
            this.destinationTile = destinationTile;
            canChooseRoute = !reform;
            CalculateAndRecacheTransferables();
        }

        public int CurrentTile => map.Tile;

        private bool ShowCancelButton => true;

        private int TicksToArrive => Find.WorldGrid.TraversalDistanceBetween(CurrentTile, destinationTile) * Caravan_PathFollower.TicksPerTile;

        public static bool CanListInventorySeparately(Pawn p) => p.Faction == Faction.OfPlayer;

        public override void DoWindowContents(Rect inRect)
        {
            Console.WriteLine(reform ? "== Reform caravan ==" : "== Form caravan ==");
            foreach (TransferableOneWay t in transferables)
                Console.WriteLine($"  {t.Label}: {t.CountToTransfer} of {t.MaxCount}");
            DoBottomButtons(inRect);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DoBottomButtons(Rect rect)
        {
            if (Widgets.ButtonText(rect, "Send".Translate()))
                TrySend();
            if (Widgets.ButtonText(rect, "CancelButton".Translate()))
                Close();
        }

        // Lists the player's pawns and prisoners one an entry, and the things on the map one an entry
        // a kind; a reformed caravan also lists what its pawns carry.
        private void CalculateAndRecacheTransferables()
        {
            transferables = new List<TransferableOneWay>();
            foreach (Pawn pawn in map.Pawns.Where(p => p.Faction == Faction.OfPlayer || p.IsPrisoner))
                AddToTransferables(pawn);
            foreach (Thing thing in map.things.Where(t => !(t is Pawn)))
                AddToTransferables(thing);
            if (reform)
                foreach (Pawn pawn in map.Pawns.Where(CanListInventorySeparately))
                    foreach (Thing thing in pawn.inventory.innerContainer)
                        AddToTransferables(thing);
        }

        private void AddToTransferables(Thing thing)
        {
            TransferableOneWay entry = thing is Pawn || thing is Corpse ? null : transferables.FirstOrDefault(t => t.AnyThing.def == thing.def);
            if (entry == null)
                transferables.Add(entry = new TransferableOneWay());
            entry.things.Add(thing);
        }

        private void SetToSendEverything()
        {
            foreach (TransferableOneWay t in transferables)
                t.CountToTransfer = t.MaxCount;
        }

        // A carried thing that was chosen stays with its carrier and leaves its entry; the rest is
        // dropped on the map.
        private void RemoveCarriedItemFromTransferablesOrDrop(Thing carried, Pawn carrier, List<TransferableOneWay> transferables)
        {
            TransferableOneWay entry = transferables.FirstOrDefault(t => t.things.Contains(carried));
            int kept = entry == null ? 0 : Math.Min(entry.CountToTransfer, carried.stackCount);
            if (entry != null)
            {
                entry.CountToTransfer -= kept;
                entry.things.Remove(carried);
            }
            if (kept < carried.stackCount)
                map.things.TryAdd(carried.SplitOff(carried.stackCount - kept));
        }

        // The game's own send: the caravan forms at once, with the chosen things in its pawns' inventories.
        private bool TrySend()
        {
            List<Pawn> pawns = transferables.GetPawnsFromTransferables();
            if (!pawns.Any(p => p.IsOwner(Faction.OfPlayer)))
            {
                Messages.Message("CaravanMustHaveAtLeastOneColonist".Translate(), MessageTypeDefOf.RejectInput, false);
                return false;
            }
            foreach (TransferableOneWay t in transferables.Where(t => !(t.AnyThing is Pawn)))
                TransferableUtility.Transfer(t.things, t.CountToTransfer, (piece, holder) =>
                    CaravanInventoryUtility.FindPawnToMoveInventoryTo(piece, pawns, null).inventory.TryAddAndUnforbid(piece));
            int exitTile = startingTile >= 0 ? startingTile : CaravanExitMapUtility.RandomBestExitTileFrom(map);
            CaravanExitMapUtility.ExitMapAndCreateCaravan(pawns, Faction.OfPlayer, CurrentTile, exitTile, destinationTile);
            Close();
            return true;
        }
    }
}
