/*
 * Drives the caravan forming dialog through its bottom buttons and checks what each leaves behind:
 * a packing caravan, a caravan sent at once, a refusal, a reset, a route plan or a cancel. Sending
 * with packing takes everything chosen off the home map into a new caravan. Its path stays paused
 * and its LoadingComp stays busy until tickDone, and the theories read that wait through
 * PackingTicks. Each test starts on a fresh game from GameTest, so settings changed here are back
 * at their first values in the next test.
 */
using System.Linq;
using OffMapCaravanLoading;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;

namespace Tests
{
    public class BottomButtonTests : GameTest
    {
        [Fact]
        public void SendFormsThePackingCaravanAtOnceWithTheItemsInItsInventories()
        {
            Caravan caravan = PackTwoColonists();
            Assert.Equal(new[] { "Alice", "Bob" }, caravan.pawns.Select(p => p.name));
            // Both 30-wood stacks end up in the two colonists' inventories, 60 in all; only the
            // sum is checked, not who carries what.
            Assert.Equal(60, caravan.pawns.Sum(p => p.inventory.innerContainer.Sum(t => t.stackCount)));
            Assert.Empty(HostGame.Map.things);
            Assert.True(caravan.pather.Paused && caravan.GetComponent<LoadingComp>().busyPacking);
            // 2782 is the wait under the default settings for two owners and 60 wood, and it is
            // the first row of both theories below.
            Assert.Equal(2782, PackingTicks(caravan));
            Assert.Null(Find.WindowStack.Top);
        }

        [Fact]
        public void SendWithNoOwnerIsRefusedAndTheDialogStaysOpen()
        {
            HostGame.NewPawn("Rex", "animal");
            // Rex is the only pawn chosen, so no colonist can own the caravan and the send is
            // rejected through the RejectInput message.
            Choose(Form(), "Rex", 1);
            Click("Send");
            Assert.Contains("Message (RejectInput): CaravanMustHaveAtLeastOneColonist", output.ToString());
            Assert.Empty(Find.World.Caravans);
            // Single also checks that Rex is still the one pawn on the home map.
            Assert.NotNull(HostGame.Map.Pawns.Single());
            Assert.IsType<Dialog_FormCaravan>(Find.WindowStack.Top);
        }

        [Fact]
        public void HostilesRefuseOrDelayPackingAsTheSettingsSay()
        {
            HostGame.NewPawn("Raider", "hostile");
            HostGame.NewPawn("Alice", "colonist");
            Choose(Form(), "Alice", 1);
            Click("Send");
            // With leaveHostile still off, the line ends right after map with no wait added;
            // removing the carriage returns keeps the check the same whatever newline the console
            // writes.
            Assert.Contains("Cannot pack, hostiles on map\n", output.ToString().Replace("\r", ""));

            OffMapCaravanLoadingSettings.leaveHostile = true;
            // With leaveHostile on, the wait is shown in game hours: 4.0h at tick 1000 falls to
            // 2.0h after 5000 more ticks, 2500 ticks to the hour.
            Find.TickManager.DoTicks(1000);
            Click("Send");
            Assert.Contains("Cannot pack, hostiles on map, wait 4.0h", output.ToString());
            Find.TickManager.DoTicks(5000);
            Click("Send");
            Assert.Contains("Cannot pack, hostiles on map, wait 2.0h", output.ToString());
            Find.TickManager.DoTicks(5001);
            // Ticking past the wait forms nothing by itself; only the next click on Send does.
            Assert.Empty(Find.World.Caravans);
            Click("Send");
            Assert.Single(Find.World.Caravans);

            HostGame.NewPawn("Bob", "colonist");
            // A hostile time of 0 lets Bob's caravan go at once, though the raider is still on the
            // map.
            OffMapCaravanLoadingSettings.hostileTime = 0f;
            Choose(Form(), "Bob", 1);
            Click("Send");
            Assert.Equal(2, Find.World.Caravans.Count());
        }

        [Fact]
        public void SendVanillaFormsTheCaravanWithoutPacking()
        {
            HostGame.NewPawn("Alice", "colonist");
            HostGame.NewItem("wood", 30, 0.5f);
            Dialog_FormCaravan dialog = Form(5060);
            Choose(dialog, "Alice", 1);
            Choose(dialog, "wood", 30);
            Click("Send (vanilla)");
            Caravan caravan = Find.World.Caravans.Single();
            Assert.Equal(30, caravan.pawns.Single().inventory.innerContainer.Single().stackCount);
            // Only the vanilla button skips packing: the caravan may move at once and its comp was
            // never set busy.
            Assert.False(caravan.pather.Paused || caravan.GetComponent<LoadingComp>().busyPacking);
        }

        [Fact]
        public void OtherButtonsSelectResetRouteAndCancel()
        {
            // DevMode is set first because the GameTest constructor turns it off for each test.
            Prefs.DevMode = true;
            HostGame.NewPawn("Alice", "colonist");
            HostGame.NewItem("wood", 30, 0.5f);
            Dialog_FormCaravan dialog = Form(5060);
            Click("DEV: Select everything");
            Assert.All(dialog.transferables, t => Assert.Equal(t.MaxCount, t.CountToTransfer));
            Click("ResetButton");
            Assert.All(dialog.transferables, t => Assert.Equal(0, t.CountToTransfer));
            // The days-to-destination line is printed while drawing, as the untranslated key with
            // its argument, 0.5.
            Assert.Contains("CaravanEstimatedDaysToDestination(0.5)", output.ToString());
            Click("ChangeRouteButton");
            Assert.True(Find.WorldRoutePlanner.Active);
            Assert.Null(Find.WindowStack.Top);

            // A second dialog is opened so that Cancel has one to close.
            Form();
            Click("CancelButton");
            Assert.Null(Find.WindowStack.Top);
            Assert.Empty(Find.World.Caravans);
        }

        [Fact]
        public void ReformKeepsChosenCarriedItemsDropsTheRestAndStripsCorpses()
        {
            Pawn alice = HostGame.NewPawn("Alice", "colonist");
            alice.inventory.innerContainer.TryAdd(HostGame.NewItem("meal", 5, 0.4f, "food"));
            Corpse corpse = (Corpse)HostGame.NewItem("corpse", 1, 60f, "corpse");
            corpse.worn.TryAdd(HostGame.NewItem("parka", 1, 2f));
            Dialog_FormCaravan dialog = Form(reform: true);
            Choose(dialog, "Alice", 1);
            Choose(dialog, "meal", 3);
            Choose(dialog, "corpse", 1);
            Click("Send");
            // Alice keeps 3 of her 5 meals and takes the corpse; the rest of the meals and the
            // parka stripped from the corpse stay on the map.
            Assert.Equal(new[] { 3, 1 }, alice.inventory.innerContainer.Select(t => t.stackCount));
            Assert.Empty(corpse.worn);
            Assert.Equal(new[] { "meal", "parka" }, HostGame.Map.things.Select(t => t.def.label).OrderBy(l => l));
        }

        /// <summary>
        /// Row (0, 2) gives 2500, and row (2, 1) with maxTime 4000 gives exactly that cap.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 60000f, 2782)]
        [InlineData(1, 0, 60000f, 2700)]
        [InlineData(2, 0, 60000f, 2900)]
        [InlineData(0, 1, 60000f, 6742)]
        [InlineData(0, 2, 60000f, 2500)]
        [InlineData(2, 1, 4000f, 4000)]
        public void PackingTimeScalesByOwnersAndItemsUpToTheMaximum(int pawnScaling, int itemScaling, float maxTime, int expected)
        {
            OffMapCaravanLoadingSettings.pawnScaling = pawnScaling;
            OffMapCaravanLoadingSettings.itemScaling = itemScaling;
            OffMapCaravanLoadingSettings.maxTime = maxTime;
            Assert.Equal(expected, PackingTicks(PackTwoColonists()));
        }

        // The home tile lies at longitude 0, so the day tick is TicksAbs within the day.
        [Theory]
        [InlineData(0, 54000, 2782)]
        [InlineData(1, 54000, 22782)]
        [InlineData(1, 5000, 12782)]
        [InlineData(2, 24000, 22782)]
        [InlineData(2, 30000, 17782)]
        public void PackingTimeMovesForTheRestHours(int loadResting, int dayTick, int expected)
        {
            // Each expected value is the no-rest 2782 plus a delay: 20000 ticks at day tick 54000
            // and 10000 at 5000 with loadResting 1, and 20000 at 24000 and 15000 at 30000 with
            // loadResting 2.
            OffMapCaravanLoadingSettings.loadResting = loadResting;
            // Only gameStartAbsTick changes, so TicksAbs shifts by dayTick while TicksGame, which
            // PackingTicks subtracts, is untouched.
            Find.TickManager.gameStartAbsTick = dayTick;
            Assert.Equal(expected, PackingTicks(PackTwoColonists()));
        }
    }
}
