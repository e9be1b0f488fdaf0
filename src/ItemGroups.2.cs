using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DvergrSorter
{
    // Which group an item belongs in, and therefore which chest. Rules are plain text in
    // BepInEx/config/DvergrSorter.groups.txt, written with these defaults if the file's
    // missing. Edit the file, no restart needed, it's picked up on the next scan.
    internal static class ItemGroups
    {
        private const string FileName = "DvergrSorter.groups.txt";
        /// <summary>
        /// Used when no rule matches, and not listed in the file, so it always exists.
        /// </summary>
        private const string Fallback = "Other";

        private const string DefaultFile =
@"# DvergrSorter item groups: the dvergr keeps each group together, one group per chest where possible.
# One group per line:   Group name = rule, rule, ...
# The first line with a matching rule wins. A rule is either
#   type:ItemType   Valheim's item type: OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft, Bow, Shield,
#                   Torch, Attach_Atgeir, Helmet, Chest, Legs, Hands, Shoulder, Utility, Trinket, Tool, Ammo,
#                   AmmoNonEquipable, Trophy, Fish, Consumable, Material, Misc, Customization
#   anything else   a regular expression matched against the item's internal name without '$item_'
#                   (e.g. wood, finewood, copperore, deerhide, bonefragments). Case-insensitive.
# Items matching nothing go to 'Other'. Changes apply on the dvergr's next round.

Weapons & shields = type:OneHandedWeapon, type:TwoHandedWeapon, type:TwoHandedWeaponLeft, type:Bow, type:Attach_Atgeir, type:Shield, type:Torch
Armor & capes     = type:Helmet, type:Chest, type:Legs, type:Hands, type:Shoulder, type:Utility, type:Trinket
Tools             = type:Tool
Ammo              = type:Ammo, type:AmmoNonEquipable
Trophies          = type:Trophy
Fish              = type:Fish
Meads             = mead
Food              = type:Consumable
Valuables         = coin, amber, ruby, pearl, gemstone, necklace, jewel
Wood              = wood$, roundlog, elderbark, barkabranch
Ores & metals     = (?<!c)ore$, scrap$, ^(copper|tin|bronze|iron|silver|blackmetal|flametal|gold)$, nails, chain$, ingot
Stone             = stone, marble, grausten, obsidian, flint, crystal, coal, hardrock
Hides & leather   = hide$, pelt$, leather, scale$, chitin, carapace, scraps, straps
Bones             = bone, skull, tooth, antler, horn, carrion
Plants & seeds    = seed, cone, dandelion, thistle, mushroom, flax, barley, carrot, turnip, onion, root, fern, seaweed, berries, sap
Cooking           = meat, egg, entrails, blubber, flour, honey, dough, blood
Other materials   = type:Material, type:Misc
";

        private class Group
        {
            public string Name;
            public HashSet<ItemDrop.ItemData.ItemType> Types = new HashSet<ItemDrop.ItemData.ItemType>();
            public List<Regex> Patterns = new List<Regex>();
        }

        private static List<Group> _groups;
        private static DateTime _loadedStamp;
        /// <summary>
        /// Keyed by item name plus item type, because a rule may match on either; cleared whenever
        /// the rules are reloaded.
        /// </summary>
        private static readonly Dictionary<string, string> _cache = new Dictionary<string, string>();

        private static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, FileName);

        public static string Of(ItemDrop.ItemData item)
        {
            EnsureLoaded();
            string name = item.m_shared.m_name ?? "";
            // For example "$item_wood|" followed by the type number; two items sharing a name but
            // differing in type are cached apart.
            string key = name + "|" + ((int)item.m_shared.m_itemType);
            string group;
            if (_cache.TryGetValue(key, out group)) return group;
            // "$item_copperore" becomes "copperore", which is the text the file's regexes are
            // written against.
            string bare = name.StartsWith("$item_") ? name.Substring(6) : name.TrimStart('$');
            group = Fallback;
            foreach (Group g in _groups)
            {
                // Groups are tried in file order and the first match wins, so a broad rule placed
                // early hides later groups.
                if (g.Types.Contains(item.m_shared.m_itemType) || g.Patterns.Any(p => p.IsMatch(bare)))
                {
                    group = g.Name;
                    break;
                }
            }
            _cache[key] = group;
            return group;
        }

        // Reloads the rules whenever the file has changed, so edits take effect on the
        // dvergr's next round without a restart.
        public static void EnsureLoaded()
        {
            try
            {
                // Writes the defaults only when the file is missing, never over an edited file.
                if (!File.Exists(FilePath)) File.WriteAllText(FilePath, DefaultFile);
                DateTime stamp = File.GetLastWriteTimeUtc(FilePath);
                // Skips reparsing while the write time is unchanged, so calling this on every
                // lookup stays cheap.
                if (_groups != null && stamp == _loadedStamp) return;
                _groups = Parse(File.ReadAllLines(FilePath));
                _loadedStamp = stamp;
                _cache.Clear();
                DvergrSorterPlugin.Log.LogInfo("Loaded " + _groups.Count + " item groups from " + FileName);
            }
            catch (Exception e)
            {
                // On a read error earlier rules stay in use; defaults are parsed only when nothing
                // has loaded yet, so Of never sees a null list.
                if (_groups == null) _groups = Parse(DefaultFile.Split('\n'));
                DvergrSorterPlugin.Log.LogError("Couldn't read " + FileName + ", using defaults: " + e.Message);
            }
        }

        private static List<Group> Parse(IEnumerable<string> lines)
        {
            List<Group> groups = new List<Group>();
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                // Lines without '=' or with an empty name before it are ignored.
                if (eq <= 0) continue;
                Group g = new Group { Name = line.Substring(0, eq).Trim() };
                foreach (string rule in line.Substring(eq + 1).Split(',').Select(r => r.Trim()).Where(r => r.Length > 0))
                {
                    if (rule.StartsWith("type:", StringComparison.OrdinalIgnoreCase))
                    {
                        ItemDrop.ItemData.ItemType t;
                        // The type name is matched ignoring case; unknown names are logged and
                        // left out while the other rules on the line still apply.
                        if (Enum.TryParse(rule.Substring(5).Trim(), true, out t)) g.Types.Add(t);
                        else DvergrSorterPlugin.Log.LogWarning("Unknown item type in '" + rule + "' (group " + g.Name + ")");
                    }
                    else
                    {
                        // A bad regex is logged and skipped rather than dropping the whole group.
                        try { g.Patterns.Add(new Regex(rule, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)); }
                        catch (ArgumentException) { DvergrSorterPlugin.Log.LogWarning("Bad pattern '" + rule + "' (group " + g.Name + ")"); }
                    }
                }
                // A group with no valid rules is still kept and simply never matches.
                groups.Add(g);
            }
            return groups;
        }
    }
}
