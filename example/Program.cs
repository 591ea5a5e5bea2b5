// The host program: does the game's part on top of the stand-in in stubs/. It starts a game, loads
// the mod from its folder as the game does (settings from the config folder given as the first
// argument), then plays the player's part from commands read one a line from standard input.
using System.Globalization;
using OffMapCaravanLoading;
using System.Reflection;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

// The config folder is the one required argument; without it the program prints usage and exits
// with code 1 before any game state exists.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: Example CONFIG_FOLDER < commands");
    return 1;
}
// Parsing and printing use the invariant culture, so masses, slider values and the printed hour
// use a dot whatever the machine's locale.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
HostGame.NewGame();
// LoadMod must finish before any caravan forms, since it builds WorldObjectDefOf.Caravan with the
// comps the mod's patches add.
HostGame.LoadMod(HostGame.FindModRoot(), args[0], Assembly.Load("OffMapCaravanLoading"));
Map map = HostGame.Map;

string? line;
while ((line = Console.ReadLine()) != null)
{
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0 || w[0].StartsWith('#'))
        continue;
    Console.WriteLine("> " + line);
    // rest keeps the spacing of everything after the command word, so click and slide can take
    // labels with spaces.
    string rest = line.Trim().Substring(w[0].Length).Trim();
    // A second word from 1 to the caravan count picks that caravan, so 'inspect 2' means
    // Caravans[1]; anything else leaves null and the guarded cases below fall to default.
    Caravan? caravan = w.Length > 1 && int.TryParse(w[1], out int n) && n >= 1 && n <= Find.World.Caravans.Count ? Find.World.Caravans[n - 1] : null;
    switch (w[0])
    {
        case "pawn":
            HostGame.NewPawn(w[1], w[2]);
            break;
        case "item":
            HostGame.NewItem(w[1], int.Parse(w[2]), float.Parse(w[3]), w.Length > 4 ? w[4] : null);
            break;
        case "hostiles":
            // Old hostiles are collected before any is removed; 'on' then adds exactly one raider,
            // so repeating the command never stacks them.
            foreach (Pawn p in map.Pawns.Where(p => p.Faction != null && p.Faction.hostileToPlayer).ToList())
                map.things.Remove(p);
            if (w[1] == "on")
                HostGame.NewPawn("Raider", "hostile");
            break;
        case "devmode":
            Prefs.DevMode = w[1] == "on";
            break;
        case "settings":
            Find.WindowStack.Add(new Dialog_ModSettings(HostGame.Mods[0]));
            Draw();
            break;
        case "form":
            // A numeric second word is the destination tile, else -1; 'reform' anywhere on the
            // line opens the reform variant, e.g. 'form 5055 reform'.
            Find.WindowStack.Add(new Dialog_FormCaravan(map, w.Contains("reform"), w.Length > 1 && int.TryParse(w[1], out int dest) ? dest : -1));
            Draw();
            break;
        case "choose":
            // Only a caravan dialog on top can take a choice; the count is clamped to 0..MaxCount,
            // so 'choose Rice 99' with 30 on the map sets 30.
            TransferableOneWay? entry = (Find.WindowStack.Top as Dialog_FormCaravan)?.transferables.FirstOrDefault(t => t.Label == w[1]);
            if (entry == null)
                Console.WriteLine("nothing to choose called " + w[1]);
            else
                entry.CountToTransfer = Math.Clamp(int.Parse(w[2]), 0, entry.MaxCount);
            break;
        case "draw":
            Draw();
            break;
        case "click":
            // "LABEL #2" clicks the second control with that label.
            int hash = rest.LastIndexOf(" #");
            Widgets.clickQueued = hash < 0 ? rest : rest.Substring(0, hash);
            // 'Send #2' gives clickSkip 1: one earlier match is passed over.
            Widgets.clickSkip = hash < 0 ? 0 : int.Parse(rest.Substring(hash + 2)) - 1;
            Draw();
            // A value still queued after Draw means no control took the click; clearing it below
            // keeps later draws from clicking.
            if (Widgets.clickQueued != null)
                Console.WriteLine("nothing to click called " + Widgets.clickQueued);
            Widgets.clickQueued = null;
            break;
        case "slide":
            // The label is all but the last word, which is the value: 'slide Max load 50' gives
            // 'Max load' and 50.
            Widgets.slideQueued = rest.Substring(0, rest.LastIndexOf(' '));
            Widgets.slideValue = float.Parse(w[^1]);
            Draw();
            if (Widgets.slideQueued != null)
                Console.WriteLine("no slider called " + Widgets.slideQueued);
            Widgets.slideQueued = null;
            break;
        case "close":
            Find.WindowStack.Top?.Close();
            break;
        case "tick":
            Find.TickManager.DoTicks(int.Parse(w[1]));
            // Ticks into the local day over 2500 per hour: at longitude 0 a TicksAbs of 55000
            // prints hour 22.
            Console.WriteLine($"tick {Find.TickManager.TicksGame}, local hour {GenDate.DayTick(Find.TickManager.TicksAbs, Find.WorldGrid.LongLatOf(map.Tile).x) / 2500f:0.#}");
            break;
        case "caravans":
            foreach (Caravan c in Find.World.Caravans)
            {
                LoadingComp? comp = c.GetComponent<LoadingComp>();
                Console.WriteLine($"{c.Label}: tile {c.Tile}, destination {c.pather.Destination}, pather {(c.pather.Paused ? "paused" : "not paused")}, " +
                    (comp == null ? "no LoadingComp" : $"busyPacking {comp.busyPacking}, tickDone {comp.tickDone}"));
                foreach (Pawn p in c.pawns)
                    Console.WriteLine($"  {p.Label} ({p.def.label}): " + string.Join(", ", p.inventory.innerContainer.Select(t => $"{t.Label} x{t.stackCount}")));
            }
            break;
        case "inspect" when caravan != null:
            Console.WriteLine(caravan.GetInspectString());
            break;
        case "gizmos" when caravan != null:
            foreach (Gizmo g in caravan.GetGizmos())
                Console.WriteLine($"  {g.GetType().Name}: {(g as Command)?.defaultLabel}");
            break;
        case "menu" when caravan != null:
            foreach (MapParent parent in Find.World.worldObjects.OfType<MapParent>())
                Console.WriteLine($"  {parent.Label}: " + string.Join(" | ", parent.GetFloatMenuOptions(caravan).Select(o => o.Label)));
            break;
        case "order" when caravan != null:
            Find.WorldSelector.AutoOrderToTile(caravan, int.Parse(w[2]));
            Console.WriteLine($"{caravan.Label}: destination {caravan.pather.Destination}");
            break;
        default:
            Console.WriteLine("unknown command, or no such caravan");
            break;
    }
}
return 0;

static void Draw()
{
    // Only the top window is drawn, into a fixed 900 by 700 rect; queued clicks and slides act
    // during this call.
    if (Find.WindowStack.Top == null)
        Console.WriteLine("no window open");
    else
        Find.WindowStack.Top.DoWindowContents(new Rect(0f, 0f, 900f, 700f));
}
