/*
 * Stores the mod's packing-time options and lets the player edit them. The settings class keeps
 * every option in static fields, so other code can read them without an instance, and ExposeData
 * saves and loads them through Scribe. The mod class loads the saved values when it is built, then
 * draws a settings window whose radio buttons, sliders and checkbox write straight into those
 * statics. Times are kept in ticks and shown in hours at 2500 ticks per hour, and
 * GetExampleTimeTaken computes a preview time for a fixed case.
 */
using UnityEngine;
using Verse;

namespace OffMapCaravanLoading
{
	//Mod settings, saved by Scribe
	public class OffMapCaravanLoadingSettings : ModSettings
	{
		/// <summary>
		/// Sets how the pawn count divides the per-item time: 0 by its square root, 1 by the count
		/// itself, 2 not at all, matching the radio buttons below.
		/// </summary>
		public static int pawnScaling = 0;
		/// <summary>
		/// 0 counts item stacks, 1 uses weight, and 2 ignores items so that only the base time
		/// applies.
		/// </summary>
		public static int itemScaling = 0;
		/// <summary>
		/// Times are in ticks, and 2500 ticks make one in-game hour, so the defaults are a 1h base,
		/// a 24h maximum and a 4h hostile wait.
		/// </summary>
		public static float minTime = 2500f;
		/// <summary>
		/// 0 never pauses, 1 pauses at night and 2 pauses by day.
		/// </summary>
		public static int loadResting = 0;
		public static float timeperItem = 200f;
		public static bool leaveHostile = false;
		public static float hostileTime = 10000f;
		public static float maxTime = 60000f;
		public override void ExposeData()
		{
			// Each key has a prefix to keep it distinct in the settings file. Each default matches
			// its field initializer, so a missing entry loads the same value as a fresh install.
			Scribe_Values.Look<int>(ref loadResting, "CaravanLoadingloadResting", 0, false);
			Scribe_Values.Look<float>(ref minTime, "CaravanLoadingminTime", 2500f, false);
			Scribe_Values.Look<float>(ref maxTime, "CaravanLoadingmaxTime", 60000f, false);
			Scribe_Values.Look<int>(ref pawnScaling, "CaravanLoadingpawnScaling", 0, false);
			Scribe_Values.Look<int>(ref itemScaling, "CaravanLoadingitemScaling", 0, false);
			Scribe_Values.Look<float>(ref timeperItem, "CaravanLoadingtimeperItem", 200f, false);
			Scribe_Values.Look<bool>(ref leaveHostile, "CaravanLoadingleaveHostile", false, false);
			Scribe_Values.Look<float>(ref hostileTime, "CaravanLoadinghostileTime", 10000f, false);
			base.ExposeData();
		}
	}
	//Option values of the int settings above, numbered as their radio buttons
	public enum ItemScaling { PerItem = 0, None = 2 }

	public enum PawnScaling { Square = 0, Linear = 1, Constant = 2 }

	public enum SchedulingStyle { PauseAtNight = 1, PauseAtDay = 2 }

	//Settings in mod menu
	public class OffMapCaravanLoadingMod : Mod
	{
		public OffMapCaravanLoadingSettings settings;

		public OffMapCaravanLoadingMod(ModContentPack content) : base(content)
		{
			// GetSettings loads the saved values, which ExposeData writes into the static fields,
			// so the settings are in place before the window is first drawn.
			this.settings = GetSettings<OffMapCaravanLoadingSettings>();
		}

		public override void DoSettingsWindowContents(Rect inRect)
		{
			Listing_Standard listing_Standard = new Listing_Standard();
			listing_Standard.Begin(inRect);

			listing_Standard.Label("Pawn scaling", -1f, "How should the number of pawns affect the time taken to pack");
			// RadioButton returns true when clicked, and the assignment then makes this the
			// selected option. The checked state comes from comparing against the current value.
			if (listing_Standard.RadioButton("1 / Square root of pawn count", OffMapCaravanLoadingSettings.pawnScaling == 0))
			{
				OffMapCaravanLoadingSettings.pawnScaling = 0;
			}
			if (listing_Standard.RadioButton("1 / Pawn count", OffMapCaravanLoadingSettings.pawnScaling == 1))
			{
				OffMapCaravanLoadingSettings.pawnScaling = 1;
			}
			if (listing_Standard.RadioButton("No scaling", OffMapCaravanLoadingSettings.pawnScaling == 2))
			{
				OffMapCaravanLoadingSettings.pawnScaling = 2;
			}
			listing_Standard.Gap(12f);


			listing_Standard.Label("Item stack/weight scaling", -1f, "Should the time taken to pack depend on stack count or Weight");
			if (listing_Standard.RadioButton("Scale by stack count", OffMapCaravanLoadingSettings.itemScaling == 0))
			{
				OffMapCaravanLoadingSettings.itemScaling = 0;
			}
			if (listing_Standard.RadioButton("Scale by weight", OffMapCaravanLoadingSettings.itemScaling == 1))
			{
				OffMapCaravanLoadingSettings.itemScaling = 1;
			}
			if (listing_Standard.RadioButton("No scaling", OffMapCaravanLoadingSettings.itemScaling == 2))
			{
				OffMapCaravanLoadingSettings.itemScaling = 2;
			}
			listing_Standard.Gap(12f);

			// The base slider is capped at the current maximum and the maximum slider starts at
			// the current base, so the two values can't cross.
			OffMapCaravanLoadingSettings.minTime = listing_Standard.SliderLabeled("Base packing time: " + "{0}h".Formatted((OffMapCaravanLoadingSettings.minTime / 2500).ToString("f1")), OffMapCaravanLoadingSettings.minTime, 0, OffMapCaravanLoadingSettings.maxTime, 0.5f);
			listing_Standard.Gap(12f);

			OffMapCaravanLoadingSettings.maxTime = listing_Standard.SliderLabeled("Maximum packing time: " + "{0}h".Formatted((OffMapCaravanLoadingSettings.maxTime / 2500).ToString("f1")), OffMapCaravanLoadingSettings.maxTime, OffMapCaravanLoadingSettings.minTime, 60000, 0.5f);
			listing_Standard.Gap(12f);

			OffMapCaravanLoadingSettings.timeperItem = listing_Standard.SliderLabeled("Scale factor per item stack/weight: " + "{0}".Formatted(Mathf.RoundToInt(OffMapCaravanLoadingSettings.timeperItem)), OffMapCaravanLoadingSettings.timeperItem, 0, 1000, 0.5f);
			listing_Standard.Gap(12f);

			// This is recomputed every time the window is drawn, so the preview follows slider
			// changes at once.
			listing_Standard.Label("Time taken to pack 30 stacks/kg with 4 pawns: " + "{0}h".Formatted((GetExampleTimeTaken() / 2500f).ToString("f1")));
			listing_Standard.Gap(12f);

			listing_Standard.CheckboxLabeled("Load if hostiles on map", ref OffMapCaravanLoadingSettings.leaveHostile, "Should pawns be allowed to load if there are hostiles on the map (uses hostile wait time)");
			listing_Standard.Gap(12f);

			OffMapCaravanLoadingSettings.hostileTime = listing_Standard.SliderLabeled("Hostile wait time: " + "{0}h".Formatted((OffMapCaravanLoadingSettings.hostileTime / 2500).ToString("f1")), OffMapCaravanLoadingSettings.hostileTime, 0, 60000, 0.5f);
			listing_Standard.Gap(12f);

			listing_Standard.Label("Pause packing during caravan resting", -1f, "Should a caravan stop loading during rest time");
			if (listing_Standard.RadioButton("No pausing", OffMapCaravanLoadingSettings.loadResting == 0))
			{
				OffMapCaravanLoadingSettings.loadResting = 0;
			}
			if (listing_Standard.RadioButton("Pause at night", OffMapCaravanLoadingSettings.loadResting == 1))
			{
				OffMapCaravanLoadingSettings.loadResting = 1;
			}
			if (listing_Standard.RadioButton("Pause at day", OffMapCaravanLoadingSettings.loadResting == 2))
			{
				OffMapCaravanLoadingSettings.loadResting = 2;
			}


			listing_Standard.End();
			base.DoSettingsWindowContents(inRect);
		}

		/// <summary>
		/// Starts from the base time and adds 30 units times the per-item factor. That amount is
		/// divided by 2 (the square root of 4 pawns), by 4, or by 1, depending on the pawn scaling.
		/// With the defaults this gives 2500 + 30*200/2 = 5500 ticks, shown as 2.2h. With no item
		/// scaling only the base time counts. The int casts drop any fraction.
		/// </summary>
		public static int GetExampleTimeTaken()
		{
			int result = (int)OffMapCaravanLoadingSettings.minTime;
			if (OffMapCaravanLoadingSettings.itemScaling != 2)
			{
				if (OffMapCaravanLoadingSettings.pawnScaling == 0)
                {
					result += (int)((30.0f * OffMapCaravanLoadingSettings.timeperItem) / 2);
				}
				if (OffMapCaravanLoadingSettings.pawnScaling == 1)
				{
					result += (int)((30.0f * OffMapCaravanLoadingSettings.timeperItem) / 4);
				}
				if (OffMapCaravanLoadingSettings.pawnScaling == 2)
				{
					result += (int)(30.0f * OffMapCaravanLoadingSettings.timeperItem);
				}
			}
			// Clamps the result to the maximum. For example, a 2000 factor with no pawn scaling
			// gives 2500 + 60000, which is cut to 60000.
			if (result > OffMapCaravanLoadingSettings.maxTime)
			{
				result = (int)OffMapCaravanLoadingSettings.maxTime;
			}
			return result;
		}

		/// <summary>
		/// This is the title shown for the mod in the game's mod settings list.
		/// </summary>
		public override string SettingsCategory()
		{
			return "Off Map Caravan Loading";
		}
	}
}
