// Stand-in for the game's RimWorld.Planet namespace, the world map: only the members that the mod
// and its host program call, each doing the plain thing its callers need, written from those
// callers. Not the game's code. Tiles are plain ints on a square grid.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;

namespace RimWorld.Planet
{
    /// <summary>
    /// Tiles here form a square grid of Width by Width ints, whereas the game's world is a sphere
    /// of mostly hexagonal tiles; tile 5050 sits at longitude 0, latitude 0.
    /// </summary>
    public class WorldGrid
    {
        // Tiles are numbered row by row, Width to a row; a tile's longitude follows its column.
        public const int Width = 100;

        public Vector2 LongLatOf(int tile) => new Vector2(tile % Width * 360f / Width - 180f, 90f - tile / Width * 180f / Width);

        /// <summary>
        /// Distance counts king moves on the square grid, diagonals costing one, so 5050 to 5055 is
        /// 5 tiles.
        /// </summary>
        public int TraversalDistanceBetween(int from, int to) =>
            Math.Max(Math.Abs(from % Width - to % Width), Math.Abs(from / Width - to / Width));

        public int NextTileToward(int from, int to) =>
            (from / Width + Math.Sign(to / Width - from / Width)) * Width + from % Width + Math.Sign(to % Width - from % Width);
    }

    public class World
    {
        public readonly WorldGrid grid = new WorldGrid();
        public readonly List<WorldObject> worldObjects = new List<WorldObject>();

        public List<Caravan> Caravans => worldObjects.OfType<Caravan>().ToList();

        public void Tick()
        {
            foreach (WorldObject worldObject in worldObjects.ToList())
                worldObject.Tick();
        }
    }

    public class WorldObjectCompProperties
    {
        public Type compClass;
    }

    public class WorldObjectComp
    {
        public WorldObject parent;
        public WorldObjectCompProperties props;

        public virtual void CompTick() { }

        public virtual string CompInspectStringExtra() => null;
    }

    public class WorldObjectDef : Def
    {
        public readonly List<WorldObjectCompProperties> comps = new List<WorldObjectCompProperties>();
    }

    public static class WorldObjectDefOf
    {
        public static WorldObjectDef Caravan;
    }

    public class WorldObject
    {
        public WorldObjectDef def;
        public int Tile;
        public Faction Faction;
        public string Name;
        private readonly List<WorldObjectComp> comps = new List<WorldObjectComp>();

        public List<WorldObjectComp> AllComps => comps;

        public string Label => Name;

        public virtual bool AppendFactionToInspectString => true;

        public T GetComponent<T>() where T : WorldObjectComp => comps.OfType<T>().FirstOrDefault();

        // Builds one comp from each properties object in the def's comps list.
        public void InitializeComps()
        {
            foreach (WorldObjectCompProperties props in def.comps)
            {
                WorldObjectComp comp = (WorldObjectComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
            }
        }

        public virtual void Tick()
        {
            foreach (WorldObjectComp comp in comps)
                comp.CompTick();
        }

        public virtual string GetInspectString() => Label;

        public virtual IEnumerable<Gizmo> GetGizmos() => Enumerable.Empty<Gizmo>();
    }

    public class MapParent : WorldObject
    {
        public Map Map;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual IEnumerable<FloatMenuOption> GetFloatMenuOptions(Caravan caravan)
        {
            yield return new FloatMenuOption("CommandTravelTo".Translate(Label));
        }
    }

    public class Settlement : MapParent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerable<FloatMenuOption> GetFloatMenuOptions(Caravan caravan)
        {
            foreach (FloatMenuOption option in base.GetFloatMenuOptions(caravan))
                yield return option;
            yield return new FloatMenuOption("CommandVisit".Translate(Label));
            yield return new FloatMenuOption("CommandTrade".Translate(Label));
        }
    }

    public abstract class CaravanArrivalAction
    {
        public abstract string ReportString { get; }
    }

    public class Caravan_PathFollower
    {
        public const int TicksPerTile = 3000;
        private readonly Caravan caravan;
        private int progress;
        public bool Paused;
        public int Destination = -1;
        public CaravanArrivalAction ArrivalAction;

        public Caravan_PathFollower(Caravan caravan)
        {
            this.caravan = caravan;
        }

        public bool Moving => Destination >= 0 && !Paused;

        public bool MovingNow => Moving && !caravan.NightResting;

        public void StartPath(int destTile, CaravanArrivalAction arrivalAction)
        {
            Destination = destTile;
            ArrivalAction = arrivalAction;
        }

        // Steps one tile toward the destination every TicksPerTile ticks of travel.
        public void PatherTick()
        {
            // Every tile takes a fixed 3000 ticks of travel outside night rest, whereas the game's
            // caravans move at a speed set by their pawns, load and the terrain crossed.
            if (!MovingNow || ++progress < TicksPerTile)
                return;
            progress = 0;
            caravan.Tile = Find.WorldGrid.NextTileToward(caravan.Tile, Destination);
            if (caravan.Tile == Destination)
                StartPath(-1, null);
        }
    }

    // Beds, carried pawns and food, read off the caravan's pawns and what they carry.
    public class Caravan_BedTracker
    {
        private readonly Caravan caravan;

        public Caravan_BedTracker(Caravan caravan)
        {
            this.caravan = caravan;
        }

        public int GetUsedBedCount() =>
            Math.Min(caravan.AllInventoryItems.Where(t => t.def.isBed).Sum(t => t.stackCount), caravan.pawns.Count(p => p.RaceProps.Humanlike));

        public string GetInBedForMedicalReasonsInspectStringLine()
        {
            int count = Math.Min(GetUsedBedCount(), caravan.pawns.Count(p => p.Downed));
            return count == 0 ? null : "CaravanPawnsInBedForMedicalReasons".Translate(count);
        }
    }

    public class Caravan_CarriedPawnsTracker
    {
        private readonly Caravan caravan;

        public Caravan_CarriedPawnsTracker(Caravan caravan)
        {
            this.caravan = caravan;
        }

        public string GetInspectStringLine()
        {
            int count = caravan.pawns.Count(p => p.Downed);
            return count == 0 ? null : "CaravanCarryingDowned".Translate(count);
        }
    }

    public class Caravan_NeedsTracker
    {
        private readonly Caravan caravan;

        public Caravan_NeedsTracker(Caravan caravan)
        {
            this.caravan = caravan;
        }

        // With no food carried, every pawn that eats goes hungry.
        public bool AnyPawnOutOfFood(out string malnutritionHediff)
        {
            List<Pawn> hungry = caravan.AllInventoryItems.Any(t => t.def.isFood) ? new List<Pawn>() : caravan.pawns.Where(p => !p.RaceProps.IsMechanoid).ToList();
            malnutritionHediff = string.Join(", ", hungry.Select(p => p.Label));
            return hungry.Count > 0;
        }
    }

    public class Caravan : WorldObject, IThingHolder
    {
        // Each pawn that can walk carries this many kilograms.
        public const float MassCapacityPerPawn = 35f;
        public readonly ThingOwner<Pawn> pawns;
        public readonly Caravan_PathFollower pather;
        public readonly Caravan_BedTracker beds;
        public readonly Caravan_CarriedPawnsTracker carryTracker;
        public readonly Caravan_NeedsTracker needs;

        public Caravan()
        {
            pawns = new ThingOwner<Pawn>(this);
            pather = new Caravan_PathFollower(this);
            beds = new Caravan_BedTracker(this);
            carryTracker = new Caravan_CarriedPawnsTracker(this);
            needs = new Caravan_NeedsTracker(this);
        }

        public IEnumerable<Thing> AllInventoryItems => pawns.SelectMany(p => p.inventory.innerContainer);

        private IEnumerable<Pawn> Owners => pawns.Where(p => p.IsOwner(Faction));

        public bool AllOwnersDowned => Owners.All(p => p.Downed);

        public bool AllOwnersHaveMentalBreak => Owners.All(p => p.InMentalState);

        public bool ImmobilizedByMass =>
            AllInventoryItems.Sum(t => t.def.BaseMass * t.stackCount) > pawns.Count(p => !p.Downed && !p.RaceProps.IsMechanoid) * MassCapacityPerPawn;

        // Caravans rest from 22:00 to 06:00 local time.
        public bool NightResting
        {
            get
            {
                int dayTick = GenDate.DayTick(Find.TickManager.TicksAbs, Find.WorldGrid.LongLatOf(Tile).x);
                return dayTick < 15000 || dayTick >= 55000;
            }
        }

        public override void Tick()
        {
            base.Tick();
            pather.PatherTick();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetInspectString() => Label;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerable<Gizmo> GetGizmos()
        {
            yield return new Command_Action { defaultLabel = "CommandSplitCaravan".Translate() };
            yield return new Command_Toggle { defaultLabel = "CommandPauseCaravan".Translate() };
            yield return new Command_Action { defaultLabel = "CommandSettle".Translate() };
            yield return new Command_Toggle { defaultLabel = "CommandShowRoute".Translate() };
            yield return new Command { defaultLabel = "CommandCaravanInfo".Translate() };
        }
    }

    public static class CaravanUtility
    {
        public static bool IsOwner(this Pawn pawn, Faction caravanFaction) =>
            pawn.Faction == caravanFaction && pawn.RaceProps.Humanlike && !pawn.IsPrisoner;
    }

    public class WorldSelector
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AutoOrderToTile(Caravan c, int tile) => c.pather.StartPath(tile, null);
    }

    public class WorldRoutePlanner
    {
        public bool Active;

        // The dialog steps aside while the player plans the route on the world map.
        public void Start(Dialog_FormCaravan formCaravanDialog)
        {
            Active = true;
            Find.WindowStack.TryRemove(formCaravanDialog);
            Console.WriteLine($"World route planner: planning a route from tile {formCaravanDialog.CurrentTile}");
        }
    }

    public static class CaravanExitMapUtility
    {
        private static readonly Random random = new Random();

        // One of the eight tiles around the map's tile.
        public static int RandomBestExitTileFrom(Map map)
        {
            int dx = random.Next(-1, 2), dy = dx == 0 ? 1 - 2 * random.Next(2) : random.Next(-1, 2);
            return map.Tile + dy * WorldGrid.Width + dx;
        }

        // The pawns leave their map and form a caravan on its tile, heading for the destination if there is one.
        public static Caravan ExitMapAndCreateCaravan(IEnumerable<Pawn> pawns, Faction faction, int exitFromTile, int directionTile, int destinationTile)
        {
            Caravan caravan = new Caravan { def = WorldObjectDefOf.Caravan, Faction = faction, Tile = exitFromTile, Name = "Caravan " + (Find.World.Caravans.Count + 1) };
            caravan.InitializeComps();
            foreach (Pawn pawn in pawns)
                caravan.pawns.TryAdd(pawn);
            if (destinationTile >= 0)
                caravan.pather.StartPath(destinationTile, null);
            Find.World.worldObjects.Add(caravan);
            return caravan;
        }
    }

    public static class CaravanInventoryUtility
    {
        // The least laden pawn that can carry takes the thing.
        public static Pawn FindPawnToMoveInventoryTo(Thing item, List<Pawn> candidates, List<Pawn> ignoreCandidates) =>
            candidates.Where(p => !p.Downed && !p.IsPrisoner && (ignoreCandidates == null || !ignoreCandidates.Contains(p)))
                .OrderBy(p => p.inventory.innerContainer.Sum(t => t.def.BaseMass * t.stackCount)).FirstOrDefault() ?? candidates.First();
    }

    public static class CaravanVisitUtility
    {
        public static Settlement SettlementVisitedNow(Caravan caravan) =>
            caravan.pather.Moving ? null : Find.World.worldObjects.OfType<Settlement>().FirstOrDefault(s => s.Tile == caravan.Tile);
    }

    public static class CaravanArrivalTimeEstimator
    {
        /// <summary>
        /// Ignores allowCaching and counts no night rest, unlike the game's estimate, which follows
        /// the planned path and adds the hours spent resting.
        /// </summary>
        public static int EstimatedTicksToArrive(Caravan caravan, bool allowCaching) =>
            Find.WorldGrid.TraversalDistanceBetween(caravan.Tile, caravan.pather.Destination) * Caravan_PathFollower.TicksPerTile;
    }

    public static class CaravanBedUtility
    {
        public static string AppendUsingBedsLabel(string str, int bedCount) =>
            bedCount == 0 ? str : str + " (" + "UsingBeds".Translate(bedCount) + ")";
    }
}
