/*
 * Sets up each test on a fresh game with the mod loaded, and gives tests helpers that open the
 * caravan dialog, pick counts, queue a click and draw the top window. Click relies on the Widgets
 * queue: it sets the label, draws once and fails unless some control took the click. Console
 * output is captured only after loading, so tests read just what their own steps print. Parallel
 * runs are turned off because the game state, the settings and the console are all statics.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using OffMapCaravanLoading;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Each test starts a new game and loads the mod through the host's own loading code.
    public abstract class GameTest
    {
        /// <summary>
        /// Each test gets its own new config folder, so a settings file written by one test is
        /// never read by another.
        /// </summary>
        protected readonly string config = Directory.CreateTempSubdirectory().FullName;
        protected readonly StringWriter output = new StringWriter();

        // Settings are statics, so each test starts them from the values they first had.
        private static readonly FieldInfo[] settings = typeof(OffMapCaravanLoadingSettings).GetFields(BindingFlags.Public | BindingFlags.Static);
        /// <summary>
        /// These are read when the class is first used, before the first constructor resets
        /// anything, so they are the fields' initial values.
        /// </summary>
        private static readonly object[] defaults = settings.Select(f => f.GetValue(null)).ToArray();

        protected static void ResetSettings()
        {
            for (int i = 0; i < settings.Length; i++)
                settings[i].SetValue(null, defaults[i]);
        }

        protected GameTest()
        {
            ResetSettings();
            // hostileTick is a static of the mod as well, so it is put back for each test.
            Patches.hostileTick = -60000;
            Prefs.DevMode = false;
            HostGame.NewGame();
            HostGame.LoadMod(HostGame.FindModRoot(), config, typeof(LoadingComp).Assembly);
            Console.SetOut(output);
        }

        protected static void Draw() => Find.WindowStack.Top.DoWindowContents(new Rect(0f, 0f, 900f, 700f));

        protected static void Click(string label, int skip = 0)
        {
            Widgets.clickQueued = label;
            Widgets.clickSkip = skip;
            Draw();
            // A click still queued means no control with that label was drawn, or every match was
            // passed over by skip.
            Assert.Null(Widgets.clickQueued);
        }

        protected static Dialog_FormCaravan Form(int destination = -1, bool reform = false)
        {
            Dialog_FormCaravan dialog = new Dialog_FormCaravan(HostGame.Map, reform, destination);
            Find.WindowStack.Add(dialog);
            return dialog;
        }

        protected static void Choose(Dialog_FormCaravan dialog, string label, int count) =>
            dialog.transferables.First(t => t.Label == label).CountToTransfer = count;

        // Two colonists with two stacks of 30 wood (mass 0.5 each), all chosen, sent with packing.
        protected static Caravan PackTwoColonists(int destination = -1)
        {
            HostGame.NewPawn("Alice", "colonist");
            HostGame.NewPawn("Bob", "colonist");
            HostGame.NewItem("wood", 30, 0.5f);
            HostGame.NewItem("wood", 30, 0.5f);
            Dialog_FormCaravan dialog = Form(destination);
            Choose(dialog, "Alice", 1);
            Choose(dialog, "Bob", 1);
            Choose(dialog, "wood", 60);
            Click("Send");
            return Find.World.Caravans.Last();
        }

        /// <summary>
        /// Ticks still to wait, for example 2782 right after a default PackTwoColonists.
        /// </summary>
        protected static int PackingTicks(Caravan caravan) => caravan.GetComponent<LoadingComp>().tickDone - Find.TickManager.TicksGame;
    }
}
