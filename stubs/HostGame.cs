// Stand-in for the game's start: a new world with the player's map, a mod loaded from its folder
// as the game loads one, and the pawns and things the player puts on the map. Not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    public static class HostGame
    {
        // The game's own defs that mods may patch: the caravan starts with no comps.
        private const string GameDefs = "<Defs><WorldObjectDef><defName>Caravan</defName><comps /></WorldObjectDef></Defs>";

        public static Map Map;
        public static readonly List<Mod> Mods = new List<Mod>();
        private static readonly Dictionary<string, ThingDef> thingDefs = new Dictionary<string, ThingDef>();

        public static void NewGame()
        {
            Find.TickManager = new TickManager();
            Find.World = new World();
            Find.WorldSelector = new WorldSelector();
            Find.WorldRoutePlanner = new WorldRoutePlanner();
            Find.WindowStack = new WindowStack();
            Map = new Map { Tile = 50 * WorldGrid.Width + 50 };
            Find.World.worldObjects.Add(new MapParent { Name = "Home", Tile = Map.Tile, Faction = Faction.OfPlayer, Map = Map });
            Find.World.worldObjects.Add(new Settlement { Name = "Town", Tile = Map.Tile + 5, Faction = new Faction { Name = "Townsfolk" } });
        }

        // The nearest folder at or above the program's own that holds About/About.xml.
        public static string FindModRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "About", "About.xml")))
                dir = dir.Parent ?? throw new DirectoryNotFoundException("No mod folder with About/About.xml above " + AppContext.BaseDirectory);
            return dir.FullName;
        }

        // Reads the mod's identity, applies its patches to the game's defs, builds its Mod classes
        // (which read their saved settings from configFolder) and runs its startup constructors.
        public static List<Mod> LoadMod(string modRoot, string configFolder, Assembly assembly)
        {
            GenFilePaths.ConfigFolderPath = configFolder;
            XmlDocument about = new XmlDocument();
            about.Load(Path.Combine(modRoot, "About", "About.xml"));
            ModContentPack content = new ModContentPack(modRoot, about.SelectSingleNode("ModMetaData/packageId").InnerText, about.SelectSingleNode("ModMetaData/name").InnerText);

            XmlDocument defs = new XmlDocument();
            defs.LoadXml(GameDefs);
            foreach (string file in Directory.GetFiles(Path.Combine(modRoot, "Patches"), "*.xml"))
            {
                XmlDocument patch = new XmlDocument();
                patch.Load(file);
                foreach (XmlElement operation in patch.SelectNodes("Patch/Operation"))
                {
                    if (operation.GetAttribute("Class") != "PatchOperationAdd")
                        throw new NotSupportedException("Patch operation " + operation.GetAttribute("Class"));
                    foreach (XmlNode target in defs.SelectNodes(operation["xpath"].InnerText))
                        foreach (XmlNode value in operation["value"].ChildNodes)
                            target.AppendChild(defs.ImportNode(value, true));
                }
            }
            WorldObjectDefOf.Caravan = new WorldObjectDef { defName = "Caravan" };
            foreach (XmlElement li in defs.SelectNodes("Defs/WorldObjectDef[defName='Caravan']/comps/li"))
            {
                Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(li.GetAttribute("Class"))).First(t => t != null);
                WorldObjectDefOf.Caravan.comps.Add((WorldObjectCompProperties)Activator.CreateInstance(type));
            }

            Mods.Clear();
            foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract))
                Mods.Add((Mod)Activator.CreateInstance(type, content));
            foreach (Type type in assembly.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            return Mods;
        }

        // kind: colonist, animal, prisoner, or hostile (a raider of a faction hostile to the player).
        public static Pawn NewPawn(string name, string kind)
        {
            Pawn pawn = new Pawn { name = name, def = new ThingDef { label = kind }, IsPrisoner = kind == "prisoner" };
            pawn.RaceProps.Animal = kind == "animal";
            pawn.RaceProps.Humanlike = !pawn.RaceProps.Animal;
            pawn.Faction = kind == "prisoner" ? null : kind == "hostile" ? new Faction { Name = "Raiders", hostileToPlayer = true } : Faction.OfPlayer;
            Map.things.TryAdd(pawn);
            return pawn;
        }

        // kind: food, bed, corpse or nothing. Stacks with one label share one def.
        public static Thing NewItem(string label, int count, float mass, string kind = null)
        {
            if (!thingDefs.TryGetValue(label, out ThingDef def) || kind == "corpse")
                thingDefs[label] = def = new ThingDef { label = label, BaseMass = mass, isFood = kind == "food", isBed = kind == "bed" };
            Thing thing = kind == "corpse" ? new Corpse() : new Thing();
            thing.def = def;
            thing.stackCount = count;
            Map.things.TryAdd(thing);
            return thing;
        }
    }
}
