/*
 * Packs a caravan with the shared helper and checks that orders, float menu options and most
 * gizmos are held back while it packs, then come back. FinishPacking ticks the game for exactly
 * the ticks PackingTicks reports, which brings TicksGame up to the comp's tickDone. The inspect
 * string tests read the pawn counts, the rest line and the hours left. The last test checks that
 * the caravan stays on its tile until the deadline tick and then moves one tile per TicksPerTile.
 */
using System.Linq;
using OffMapCaravanLoading;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;

namespace Tests
{
    // Each job is held while the caravan packs and comes back once packing is over.
    public class WhilePackingTests : GameTest
    {
        private static void FinishPacking(Caravan caravan) => Find.TickManager.DoTicks(PackingTicks(caravan));

        [Fact]
        public void OrdersWaitUntilPackingEnds()
        {
            Caravan caravan = PackTwoColonists();
            Find.WorldSelector.AutoOrderToTile(caravan, 5060);
            // The order given while packing leaves the destination at -1; only the order after
            // packing is followed.
            Assert.Equal(-1, caravan.pather.Destination);
            FinishPacking(caravan);
            Find.WorldSelector.AutoOrderToTile(caravan, 5060);
            Assert.Equal(5060, caravan.pather.Destination);
        }

        [Fact]
        public void MenusAreEmptyUntilPackingEnds()
        {
            Caravan caravan = PackTwoColonists();
            MapParent home = Find.World.worldObjects.OfType<MapParent>().First(), town = Find.World.worldObjects.OfType<Settlement>().Single();
            // The home map and the town both offer nothing to a packing caravan.
            Assert.Empty(home.GetFloatMenuOptions(caravan).Concat(town.GetFloatMenuOptions(caravan)));
            FinishPacking(caravan);
            // Travel options come from both objects; visit and trade come only from the town.
            Assert.Equal(new[] { "CommandTravelTo(Home)", "CommandTravelTo(Town)", "CommandVisit(Town)", "CommandTrade(Town)" },
                home.GetFloatMenuOptions(caravan).Concat(town.GetFloatMenuOptions(caravan)).Select(o => o.Label));
        }

        [Fact]
        public void GizmosKeepOnlyOtherActionsAndTogglesWhilePacking()
        {
            Caravan caravan = PackTwoColonists();
            // Only the settle and show-route commands stay while packing.
            Assert.Equal(new[] { "CommandSettle", "CommandShowRoute" }, caravan.GetGizmos().Select(g => ((Command)g).defaultLabel));
            FinishPacking(caravan);
            Assert.Equal(5, caravan.GetGizmos().Count());
        }

        [Fact]
        public void InspectStringCountsThePawnsAndShowsRestAndHoursLeft()
        {
            HostGame.NewPawn("Alice", "colonist");
            HostGame.NewPawn("Bob", "colonist").Downed = true;
            HostGame.NewPawn("Rex", "animal").InMentalState = true;
            HostGame.NewPawn("Tom", "animal");
            HostGame.NewPawn("Pris", "prisoner");
            // Every pawn on the map is chosen: two colonists, two animals and a prisoner, one of
            // them downed and one in a mental state.
            foreach (TransferableOneWay t in Form().transferables)
                t.CountToTransfer = 1;
            Click("Send");
            Caravan caravan = Find.World.Caravans.Single();
            string inspect = caravan.GetInspectString();
            Assert.Contains("CaravanColonistsCount(2, colonists), CaravanAnimalsCount(2), CaravanPrisoner\nCaravanPawnsInMentalState(1), CaravanPawnsDowned(1)\n", inspect);
            // 1h is 2500 ticks of packing left.
            Assert.EndsWith("CaravanResting\nBusy packing: 1h remaining", inspect);

            // Turning shouldRest off swaps the resting line for the carrying-downed one; 1250
            // ticks are half an hour, so 0.5h is left.
            caravan.GetComponent<LoadingComp>().shouldRest = false;
            Find.TickManager.DoTicks(1250);
            Assert.EndsWith("CaravanCarryingDowned(1)\nBusy packing: 0.5h remaining", caravan.GetInspectString());
            FinishPacking(caravan);
            // The busy line is gone once packing ends.
            Assert.EndsWith("CaravanResting", caravan.GetInspectString());
        }

        [Fact]
        public void PackingEndsAtTheDeadlineAndTheCaravanTravels()
        {
            Find.TickManager.gameStartAbsTick = 20000;
            Caravan caravan = PackTwoColonists(5060);
            LoadingComp comp = caravan.GetComponent<LoadingComp>();
            Find.TickManager.DoTicks(PackingTicks(caravan) - 1);
            Assert.True(comp.busyPacking && caravan.pather.Paused);
            // One tick before the deadline, the caravan is still paused on its start tile 5050.
            Assert.Equal(5050, caravan.Tile);
            Find.TickManager.DoTicks(1);
            Assert.False(comp.busyPacking || caravan.pather.Paused);
            // Once unpaused, it reaches the next tile after one tile's worth of ticks.
            Find.TickManager.DoTicks(Caravan_PathFollower.TicksPerTile);
            Assert.Equal(5051, caravan.Tile);
        }
    }
}
