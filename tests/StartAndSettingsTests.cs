/*
 * Checks that loading the mod adds its comp to the caravan def, patches the world selector and
 * reads a saved settings file. It also checks that the settings window changes, saves and reloads
 * the settings. The window is driven through the Widgets queue, where a click or slider value is
 * taken by the control whose label matches. The last theory checks the example time the settings
 * page previews.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using OffMapCaravanLoading;
using RimWorld.Planet;
using Verse;
using Xunit;

namespace Tests
{
    public class StartAndSettingsTests : GameTest
    {
        [Fact]
        public void LoadingGivesCaravansTheCompAppliesPatchesAndReadsSavedSettings()
        {
            Assert.IsType<CompProperties_Loading>(Assert.Single(WorldObjectDefOf.Caravan.comps));
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(WorldSelector), "AutoOrderToTile")));
            Assert.NotNull(PackTwoColonists().GetComponent<LoadingComp>());

            // The name follows the Mod_{PackageId}_{settings type}.xml pattern of Mod, and the
            // file sets only pawnScaling.
            File.WriteAllText(Path.Combine(config, "Mod_rensatro.offmapcaravanloading_OffMapCaravanLoadingSettings.xml"),
                "<ModSettings><CaravanLoadingpawnScaling>1</CaravanLoadingpawnScaling></ModSettings>");
            HostGame.LoadMod(HostGame.FindModRoot(), config, typeof(LoadingComp).Assembly);
            Assert.Equal(1, OffMapCaravanLoadingSettings.pawnScaling);
            // minTime has no element in the file, so loading gives it its default, 2500.
            Assert.Equal(2500f, OffMapCaravanLoadingSettings.minTime);
        }

        [Fact]
        public void SettingsWindowFollowsClicksAndSlidersAndSavesOnClose()
        {
            Find.WindowStack.Add(new Dialog_ModSettings(HostGame.Mods.Single()));
            Click("1 / Pawn count");
            // Skip 1 passes over the first control labelled No scaling and clicks the second.
            Click("No scaling", 1);
            Click("Load if hostiles on map");
            Click("Pause at day");
            // The slider's label only has to start with this text.
            Widgets.slideQueued = "Base packing time";
            Widgets.slideValue = 5000f;
            Draw();
            Assert.Contains("Time taken to pack 30 stacks/kg with 4 pawns: 2.0h", output.ToString());
            // Closing through the window stack runs PostClose, which writes the settings file.
            Find.WindowStack.Top.Close();

            // Single shows that the close wrote exactly one file into this test's config folder.
            string saved = File.ReadAllText(Directory.GetFiles(config).Single());
            Assert.Contains("<CaravanLoadingminTime>5000</CaravanLoadingminTime>", saved);
            // Resetting first means the values checked below can only have come from the saved
            // file.
            ResetSettings();
            HostGame.LoadMod(HostGame.FindModRoot(), config, typeof(LoadingComp).Assembly);
            Assert.Equal((1, 2, 2, true, 5000f), (OffMapCaravanLoadingSettings.pawnScaling, OffMapCaravanLoadingSettings.itemScaling,
                OffMapCaravanLoadingSettings.loadResting, OffMapCaravanLoadingSettings.leaveHostile, OffMapCaravanLoadingSettings.minTime));
        }

        /// <summary>
        /// With minTime at its default of 2500, row (2, 2) gives that time, and row (2, 0, 6000)
        /// gives exactly the 6000 cap.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 60000f, 5500)]
        [InlineData(1, 0, 60000f, 4000)]
        [InlineData(2, 0, 60000f, 8500)]
        [InlineData(2, 2, 60000f, 2500)]
        [InlineData(2, 0, 6000f, 6000)]
        public void PreviewScalesByPawnsAndItemsUpToTheMaximum(int pawnScaling, int itemScaling, float maxTime, int expected)
        {
            OffMapCaravanLoadingSettings.pawnScaling = pawnScaling;
            OffMapCaravanLoadingSettings.itemScaling = itemScaling;
            OffMapCaravanLoadingSettings.maxTime = maxTime;
            Assert.Equal(expected, OffMapCaravanLoadingMod.GetExampleTimeTaken());
        }
    }
}
