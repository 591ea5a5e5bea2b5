// Stand-in for the game's Verse namespace: only the members that the mod and its host program call,
// each doing the plain thing its callers need, written from those callers. Not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RimWorld.Planet;
using UnityEngine;
using Verse.Sound;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public static class Find
    {
        public static TickManager TickManager;
        public static World World;
        public static WorldSelector WorldSelector;
        public static WorldRoutePlanner WorldRoutePlanner;
        public static WindowStack WindowStack;
        public static WorldGrid WorldGrid => World.grid;
    }

    public class TickManager
    {
        public int gameStartAbsTick;
        public int TicksGame { get; private set; }
        public int TicksAbs => TicksGame + gameStartAbsTick;

        public void DoTicks(int count)
        {
            for (int i = 0; i < count; i++)
            {
                TicksGame++;
                Find.World.Tick();
            }
        }
    }

    public static class Prefs
    {
        public static bool DevMode;
    }

    public static class ModsConfig
    {
        public static bool BiotechActive, IdeologyActive;
    }

    public static class Log
    {
        private static readonly HashSet<int> usedKeys = new HashSet<int>();

        public static void ErrorOnce(string text, int key)
        {
            if (usedKeys.Add(key))
                Console.WriteLine("Error: " + text);
        }
    }

    public static class Translator
    {
        // There is no language data, so a key stands for itself, followed by its arguments.
        public static string Translate(this string key, params object[] args) =>
            args.Length == 0 ? key : key + "(" + string.Join(", ", args) + ")";
    }

    public static class GenText
    {
        public static string Formatted(this string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);

        public static bool NullOrEmpty(this string text) => string.IsNullOrEmpty(text);

        public static string TrimEndNewlines(this string text) => text.TrimEnd('\r', '\n');
    }

    public static class GenCollection
    {
        public static void SortBy<T, TKey>(this List<T> list, Func<T, TKey> key)
        {
            List<T> sorted = list.OrderBy(key).ToList();
            list.Clear();
            list.AddRange(sorted);
        }
    }

    public class Def
    {
        public string defName;
    }

    public class MessageTypeDef : Def { }

    public class SoundDef : Def { }

    public static class Messages
    {
        public static void Message(string text, MessageTypeDef def, bool historical = true) =>
            Console.WriteLine($"Message ({def.defName}): {text}");
    }

    public static class GenFilePaths
    {
        public static string ConfigFolderPath;
    }

    public class ModContentPack
    {
        public readonly string RootDir, PackageId, Name;

        public ModContentPack(string rootDir, string packageId, string name)
        {
            RootDir = rootDir;
            PackageId = packageId;
            Name = name;
        }
    }

    public abstract class ModSettings
    {
        public virtual void ExposeData() { }
    }

    public abstract class Mod
    {
        private ModSettings modSettings;

        public ModContentPack Content { get; }

        public Mod(ModContentPack content)
        {
            Content = content;
        }

        private string SettingsFile => Path.Combine(GenFilePaths.ConfigFolderPath, $"Mod_{Content.PackageId}_{modSettings.GetType().Name}.xml");

        // The first call builds the settings and reads them from the settings file, if there is one.
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T();
                if (File.Exists(SettingsFile))
                    Scribe.Read(SettingsFile, modSettings);
            }
            return (T)modSettings;
        }

        public void WriteSettings()
        {
            if (modSettings != null)
                Scribe.Write(SettingsFile, modSettings);
        }

        public virtual void DoSettingsWindowContents(Rect inRect) { }

        public virtual string SettingsCategory() => "";
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XElement node;

        public static void Write(string path, ModSettings settings)
        {
            node = new XElement("ModSettings");
            mode = LoadSaveMode.Saving;
            settings.ExposeData();
            mode = LoadSaveMode.Inactive;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            node.Save(path);
        }

        public static void Read(string path, ModSettings settings)
        {
            node = XElement.Load(path);
            mode = LoadSaveMode.LoadingVars;
            settings.ExposeData();
            mode = LoadSaveMode.Inactive;
        }
    }

    public static class Scribe_Values
    {
        // Saving writes the value under its key; loading reads it back, or the default when the key is missing.
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            // Saving here writes every value, even one equal to its default and whatever forceSave
            // says; the game's Scribe_Values skips a value equal to its default unless forceSave
            // is set.
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                Scribe.node.Add(new XElement(label, Convert.ToString(value, CultureInfo.InvariantCulture)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement element = Scribe.node.Element(label);
                value = element == null ? defaultValue : (T)Convert.ChangeType(element.Value, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }

    public static class Text
    {
        public static TextAnchor Anchor;
    }

    // Drawing shows each control as a line of text. The host queues the player's click or slider
    // value by label; the control drawn with that label takes it.
    public static class Widgets
    {
        public static string clickQueued, slideQueued;
        public static int clickSkip;
        public static float slideValue;

        public static void Label(Rect rect, string label) => Console.WriteLine("  " + label);

        public static bool ButtonText(Rect rect, string label)
        {
            Console.WriteLine($"  [{label}]");
            return Clicked(label);
        }

        internal static bool Clicked(string label)
        {
            // The game's buttons answer the mouse; here a queued click goes to a control with its
            // label only after clickSkip earlier matches have been passed over, and controls with
            // other labels leave the skip count alone.
            if (label != clickQueued || clickSkip-- > 0)
                return false;
            clickQueued = null;
            Console.WriteLine("  -> clicked");
            return true;
        }
    }

    public class Listing_Standard
    {
        /// <summary>
        /// Begin, End and Gap do nothing here, while the game's listing lays controls out inside
        /// the rect and moves down by the gap.
        /// </summary>
        public void Begin(Rect rect) { }

        public void End() { }

        public void Gap(float gapHeight = 12f) { }

        public void Label(string label, float maxHeight = -1f, string tooltip = null) => Console.WriteLine("  " + label);

        public bool RadioButton(string label, bool active)
        {
            Console.WriteLine($"  ({(active ? "*" : " ")}) {label}");
            return Widgets.Clicked(label);
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            Console.WriteLine($"  [{(checkOn ? "x" : " ")}] {label}");
            if (Widgets.Clicked(label))
                checkOn = !checkOn;
        }

        public float SliderLabeled(string label, float val, float min, float max, float labelPct = 0.5f)
        {
            Console.WriteLine($"  {label} <{min} .. {max}> {val}");
            // The game's slider follows the mouse; here a queued value goes to the first slider
            // whose label starts with the queued text, clamped to min and max.
            if (Widgets.slideQueued == null || !label.StartsWith(Widgets.slideQueued))
                return val;
            Widgets.slideQueued = null;
            val = Math.Min(Math.Max(Widgets.slideValue, min), max);
            Console.WriteLine($"  -> slid to {val}");
            return val;
        }
    }

    public abstract class Window
    {
        public SoundDef soundClose = new SoundDef { defName = "Window_Close" };

        public abstract void DoWindowContents(Rect inRect);

        public virtual void PostClose() { }

        public void Close() => Find.WindowStack.TryRemove(this);
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();

        public Window Top => Windows.LastOrDefault();

        public void Add(Window window) => Windows.Add(window);

        public bool TryRemove(Window window)
        {
            if (!Windows.Remove(window))
                return false;
            window.PostClose();
            return true;
        }
    }

    public class Dialog_ModSettings : Window
    {
        private readonly Mod mod;

        public Dialog_ModSettings(Mod mod)
        {
            this.mod = mod;
        }

        public override void DoWindowContents(Rect inRect)
        {
            Console.WriteLine($"== {mod.SettingsCategory()} ==");
            mod.DoSettingsWindowContents(inRect);
        }

        // Closing the window saves the settings.
        public override void PostClose() => mod.WriteSettings();
    }

    public interface IThingHolder { }

    public class ThingDef : Def
    {
        public string label;
        public float BaseMass;
        public bool isFood, isBed;
    }

    public abstract class ThingOwner
    {
        public IThingHolder Owner;

        public abstract void Remove(Thing thing);
    }

    public class ThingOwner<T> : ThingOwner, IEnumerable<T> where T : Thing
    {
        private readonly List<T> things = new List<T>();

        public ThingOwner(IThingHolder owner)
        {
            Owner = owner;
        }

        public int Count => things.Count;

        public T this[int index] => things[index];

        // A thing has one holder at a time, so adding it takes it from the one before.
        public void TryAdd(T thing)
        {
            thing.holdingOwner?.Remove(thing);
            things.Add(thing);
            thing.holdingOwner = this;
        }

        public override void Remove(Thing thing)
        {
            things.Remove((T)thing);
            thing.holdingOwner = null;
        }

        public IEnumerator<T> GetEnumerator() => things.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Thing
    {
        public ThingDef def;
        public int stackCount = 1;
        public ThingOwner holdingOwner;

        public virtual string Label => def.label;

        public Map Map => holdingOwner?.Owner as Map;

        public bool Spawned => Map != null;

        // Taking a whole stack takes the thing itself from its holder; less splits a new stack off.
        public Thing SplitOff(int count)
        {
            if (count >= stackCount)
            {
                holdingOwner?.Remove(this);
                return this;
            }
            stackCount -= count;
            return new Thing { def = def, stackCount = count };
        }
    }

    public static class MinifyUtility
    {
        // Nothing in the stand-in is a building that can be minified.
        public static Thing TryMakeMinified(this Thing thing) => thing;
    }

    public class Corpse : Thing, IThingHolder
    {
        public readonly ThingOwner<Thing> worn;

        public Corpse()
        {
            worn = new ThingOwner<Thing>(this);
        }

        // What the corpse wears is left on its map.
        public void Strip()
        {
            Map map = Map;
            foreach (Thing thing in worn.ToList())
                map.things.TryAdd(thing);
        }
    }

    public class RaceProperties
    {
        public bool Humanlike, Animal, IsMechanoid;
    }

    public class LifeStageDef : Def
    {
        public bool alwaysDowned;
    }

    public class Pawn_AgeTracker
    {
        public LifeStageDef CurLifeStage = new LifeStageDef();
    }

    public class Pawn_InventoryTracker : IThingHolder
    {
        public readonly ThingOwner<Thing> innerContainer;

        public Pawn_InventoryTracker()
        {
            innerContainer = new ThingOwner<Thing>(this);
        }

        public bool TryAddAndUnforbid(Thing item)
        {
            // This stub adds without any check and always returns true, while the game's version
            // can fail to add and also unforbids the item.
            innerContainer.TryAdd(item);
            return true;
        }
    }

    public class Pawn : Thing
    {
        public string name;
        public RimWorld.Faction Faction;
        public RaceProperties RaceProps = new RaceProperties();
        public bool IsPrisoner, Downed, InMentalState;
        public Pawn_AgeTracker ageTracker = new Pawn_AgeTracker();
        public Pawn_InventoryTracker inventory = new Pawn_InventoryTracker();

        public override string Label => name;

        public bool IsColonist => Faction == RimWorld.Faction.OfPlayer && RaceProps.Humanlike && !IsPrisoner;
    }

    public class Map : IThingHolder
    {
        public int Tile;
        public readonly ThingOwner<Thing> things;

        public Map()
        {
            things = new ThingOwner<Thing>(this);
        }

        public IEnumerable<Pawn> Pawns => things.OfType<Pawn>();
    }

    public class Gizmo { }

    public class Command : Gizmo
    {
        public string defaultLabel;
    }

    public class Command_Action : Command { }

    public class Command_Toggle : Command { }

    public class FloatMenuOption
    {
        public readonly string Label;

        public FloatMenuOption(string label)
        {
            Label = label;
        }
    }
}

namespace Verse.Sound
{
    public static class SoundStarter
    {
        public static void PlayOneShotOnCamera(this SoundDef soundDef, Map onlyThisMap = null) =>
            Console.WriteLine($"  (sound {soundDef.defName})");
    }
}
