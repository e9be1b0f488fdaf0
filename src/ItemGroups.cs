/*
 * Assigns items to named groups using rules from a text file in the BepInEx config folder. Every
 * call to Of first calls EnsureLoaded. That writes the default file if none exists, and parses the
 * file again when its write time has changed, which also clears the lookup cache. Of goes through
 * the groups in file order and the first match wins; an item that matches nothing falls back to
 * "Other". If the file can't be read, the groups loaded earlier are kept, or the built-in defaults
 * are parsed if nothing has loaded yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DvergrSorter
{
	/// <summary>
	/// Which group every item belongs to, in its own file rather than in the .cfg:
	/// edits apply without waiting for a restart, and comments survive.
	/// The file is written only when it is missing.
	/// </summary>
	internal static class ItemGroups
	{
		private sealed class Group
		{
			public string Name = null!;
			/// <summary>
			/// A group matches when either the item's type is in this set or any pattern matches.
			/// </summary>
			public HashSet<ItemDrop.ItemData.ItemType> Types = new();
			public List<Regex> Patterns = new();
		}

		private const string FileName = "DvergrSorter.groups.txt";

		private const string Fallback = "Other";

		private const string DefaultFile =
			"# DvergrSorter item groups: the dvergr keeps each group together, one group per chest where possible.\n"
			+ "# One group per line:   Group name = rule, rule, ...\n"
			+ "# The first line with a matching rule wins. A rule is either\n"
			+ "#   type:ItemType   Valheim's item type: OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft, Bow, Shield,\n"
			+ "#                   Torch, Attach_Atgeir, Helmet, Chest, Legs, Hands, Shoulder, Utility, Trinket, Tool, Ammo,\n"
			+ "#                   AmmoNonEquipable, Trophy, Fish, Consumable, Material, Misc, Customization\n"
			+ "#   anything else   a regular expression matched against the item's internal name without '$item_'\n"
			+ "#                   (e.g. wood, finewood, copperore, deerhide, bonefragments). Case-insensitive.\n"
			+ "# Items matching nothing go to 'Other'. Changes apply on the dvergr's next round.\n"
			+ "\n"
			+ "Weapons & shields = type:OneHandedWeapon, type:TwoHandedWeapon, type:TwoHandedWeaponLeft, type:Bow, type:Attach_Atgeir, type:Shield, type:Torch\n"
			+ "Armor & capes     = type:Helmet, type:Chest, type:Legs, type:Hands, type:Shoulder, type:Utility, type:Trinket\n"
			+ "Tools             = type:Tool\n"
			+ "Ammo              = type:Ammo, type:AmmoNonEquipable\n"
			+ "Trophies          = type:Trophy\n"
			+ "Fish              = type:Fish\n"
			+ "Meads             = mead\n"
			+ "Food              = type:Consumable\n"
			+ "Valuables         = coin, amber, ruby, pearl, gemstone, necklace, jewel\n"
			+ "Wood              = wood$, roundlog, elderbark, barkabranch\n"
			+ "Ores & metals     = (?<!c)ore$, scrap$, ^(copper|tin|bronze|iron|silver|blackmetal|flametal|gold)$, nails, chain$, ingot\n"
			+ "Stone             = stone, marble, grausten, obsidian, flint, crystal, coal, hardrock\n"
			+ "Hides & leather   = hide$, pelt$, leather, scale$, chitin, carapace, scraps, straps\n"
			+ "Bones             = bone, skull, tooth, antler, horn, carrion\n"
			+ "Plants & seeds    = seed, cone, dandelion, thistle, mushroom, flax, barley, carrot, turnip, onion, root, fern, seaweed, berries, sap\n"
			+ "Cooking           = meat, egg, entrails, blubber, flour, honey, dough, blood\n"
			+ "Other materials   = type:Material, type:Misc\n";

		private static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, FileName);

		private static List<Group>? _groups;
		/// <summary>
		/// UTC write time of the file that was last parsed; a different time means the file was
		/// edited.
		/// </summary>
		private static DateTime _loadedStamp;
		private static readonly Dictionary<string, string> _cache = new();

		/// <summary>Group of an item, cached by name and item type.</summary>
		public static string Of(ItemDrop.ItemData item)
		{
			EnsureLoaded();
			string name = item.m_shared.m_name ?? "";
			// The key includes the item type because type: rules depend on it, so the same name
			// with a different type gets its own entry.
			string key = name + "|" + (int)item.m_shared.m_itemType;
			if (_cache.TryGetValue(key, out string? g)) return g;

			// Length 6 is "$item_": "$item_finewood" becomes "finewood", "$foo" becomes "foo", and
			// a name without "$" is left as it is.
			string bare = name.StartsWith("$item_") ? name.Substring(6) : name.TrimStart('$');
			g = Fallback;
			foreach (Group group in _groups!)
			{
				// Earlier lines win. In the default file an item whose bare name contains "mead"
				// goes to Meads even when it is a Consumable, because the Meads line comes before
				// Food.
				if (group.Types.Contains(item.m_shared.m_itemType) || group.Patterns.Any(p => p.IsMatch(bare)))
				{
					g = group.Name;
					break;
				}
			}
			_cache[key] = g;
			return g;
		}

		public static void EnsureLoaded()
		{
			try
			{
				// Written only when the file is missing, so edits and comments already in it are
				// never overwritten.
				if (!File.Exists(FilePath)) File.WriteAllText(FilePath, DefaultFile);
				DateTime stamp = File.GetLastWriteTimeUtc(FilePath);
				// This check runs on every lookup; the file is read and parsed again only when its
				// timestamp changes.
				if (_groups != null && stamp == _loadedStamp) return;

				_groups = Parse(File.ReadAllLines(FilePath));
				_loadedStamp = stamp;
				// Cached names may refer to groups that were renamed or reordered, so they are
				// dropped.
				_cache.Clear();
				DvergrSorterPlugin.Log.LogInfo($"Loaded {_groups.Count} item groups from {FileName}");
			}
			catch (Exception ex)
			{
				// If no groups have loaded yet, the built-in defaults are used. The stamp isn't
				// updated when reading fails, so the next call tries the file again and logs again
				// if it still fails.
				_groups ??= Parse(DefaultFile.Split('\n'));
				DvergrSorterPlugin.Log.LogError($"Couldn't read {FileName}, using defaults: {ex.Message}");
			}
		}

		private static List<Group> Parse(IEnumerable<string> lines)
		{
			var groups = new List<Group>();
			foreach (string raw in lines)
			{
				string line = raw.Trim();
				if (line.Length == 0 || line.StartsWith("#")) continue;
				int eq = line.IndexOf('=');
				// Skips lines with no '=' and lines that start with '=' (empty group name). Only
				// the first '=' splits the line, so a rule may itself contain '='.
				if (eq <= 0) continue;

				var g = new Group { Name = line.Substring(0, eq).Trim() };
				// Rules are split at commas, so a pattern can't contain a comma.
				foreach (string rule in line.Substring(eq + 1).Split(',').Select(s => s.Trim()).Where(s => s.Length > 0))
				{
					if (rule.StartsWith("type:", StringComparison.OrdinalIgnoreCase))
					{
						// Type names are case-insensitive. An unknown type is logged and dropped,
						// while the rest of the group is kept.
						if (Enum.TryParse(rule.Substring(5).Trim(), true, out ItemDrop.ItemData.ItemType t))
							g.Types.Add(t);
						else
							DvergrSorterPlugin.Log.LogWarning($"Unknown item type in '{rule}' (group {g.Name})");
						continue;
					}
					// Patterns aren't anchored unless they say so, so "stone" matches anywhere in
					// the bare name. An invalid pattern is logged and left out.
					try { g.Patterns.Add(new Regex(rule, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)); }
					catch (ArgumentException) { DvergrSorterPlugin.Log.LogWarning($"Bad pattern '{rule}' (group {g.Name})"); }
				}
				// A group is added even if none of its rules were valid; it then never matches but
				// still holds its place.
				groups.Add(g);
			}
			return groups;
		}
	}
}
