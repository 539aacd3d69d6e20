/*
 * Builds a catalogue of plant profiles from a built-in list plus metadata rows, indexes their
 * normalized names, and turns a typed name and height into a profile and default section options.
 * The catalogue and the name index are each built lazily once, and the index reads All, so
 * building it forces the catalogue first. Resolve tries an exact name, then ever shorter leading
 * word runs. ForOptions prefers an explicit profile key, then the identity and item names, and
 * finally may swap areca or ravenala for a size variant chosen by height. DefaultOptions turns
 * Kind into trench and root sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Valbeno.OfficeTools {
    /// <summary>
    /// Fields are fixed after construction except LibraryGroup and CatalogId, which FromMetadata's
    /// object initializer sets after the constructor has run.
    /// </summary>
    internal sealed class SectionPlantProfile {
        internal const string Standard = "standard";
        internal readonly string Key, Scientific, Display;
        internal readonly int Kind;
        /// <summary>
        /// Variant profiles do not get their scientific name as an alias, and NameIndex skips them
        /// when indexing scientific names, so a lookup reaches them only through their own aliases
        /// or through ForOptions.
        /// </summary>
        internal readonly bool SingleStem, Variant;
        private readonly double height, spread;
        private readonly string[] aliases;
        private readonly string genus;
        internal string LibraryGroup { get; private set; }
        internal string CatalogId { get; private set; }
        internal string DetailCategory {
            get {
                // Key prefixes are tested before Kind, so the kind 1 strelitzia and ravenala
                // profiles get a category, while other non-palm kinds return null.
                if (Key.StartsWith("strelitzia-", StringComparison.Ordinal) || Key.StartsWith("ravenala", StringComparison.Ordinal)) return "Tropical broadleaf";
                if (Key == "bismarckia" || Key.StartsWith("washingtonia-", StringComparison.Ordinal)) return "Fan palms";
                return Kind == 0 ? "Ornamental palms" : null;
            }
        }
        /// <summary>
        /// The aliases are already normalized, but they are normalized again together with the raw
        /// display and scientific text.
        /// </summary>
        internal string SearchText { get { return Normalize(Display + " " + Scientific + " " + string.Join(" ", aliases)); } }
        internal string LibraryTitle {
            // The scientific name is appended only for profiles that have a catalog id and whose
            // display text differs from it, ignoring case.
            get { return CatalogId != null && !string.Equals(Display, Scientific, StringComparison.OrdinalIgnoreCase) ? Display + " — " + Scientific : Display; }
        }

        /// <summary>
        /// Shorthand used by the built-in list, where every profile is a non-variant.
        /// </summary>
        private SectionPlantProfile(string key, string scientific, string display, int kind, bool singleStem, double height, double spread, params string[] aliases)
            : this(key, scientific, display, kind, singleStem, height, spread, false, aliases) { }

        private SectionPlantProfile(string key, string scientific, string display, int kind, bool singleStem, double height, double spread, bool variant, string[] aliases) {
            Key = key; Scientific = scientific; Display = display; Kind = kind; SingleStem = singleStem;
            this.height = height; this.spread = spread; Variant = variant;
            // Tests run in order, so strelitzia-alba (kind 1) lands in the palm group before the
            // Trees test is reached; kind 2 falls through to Shrubs unless its key is agave, aloe
            // or yucca.
            LibraryGroup = kind == 0 || key.StartsWith("ravenala", StringComparison.Ordinal) || key.StartsWith("strelitzia-", StringComparison.Ordinal) ? "Palms and lookalikes" : kind == 3 ? "Ground cover" : kind == 1 ? "Trees" : key == "agave" || key == "aloe" || key == "yucca" ? "Architectural" : "Shrubs";
            // Putting the normalized scientific name first lets NameIndex match it as an alias,
            // and normalizing every alias lets the index use plain ordinal keys.
            this.aliases = (variant ? aliases : new string[] { scientific }.Concat(aliases)).Select(Normalize).ToArray();
            // Holds the first word of the normalized scientific name, e.g. "chrysalidocarpus" for
            // areca; NameIndex uses it as a prefix key for kind 2 and 3 profiles.
            genus = Normalize(scientific).Split(' ')[0];
        }

        internal static SectionPlantProfile[] All { get { return Catalogue.Value; } }

        /// <summary>
        /// The explicit XAttribute casts to int and double throw if kind, height or spread is
        /// missing. SingleStem is true only for kind 1 rows other than ravenala-juvenile, and a
        /// group attribute overrides the group computed by the constructor.
        /// </summary>
        private static SectionPlantProfile FromMetadata(XElement row) {
            return new SectionPlantProfile((string)row.Attribute("id"), (string)row.Attribute("name"),
                (string)row.Attribute("label"), (int)row.Attribute("kind"),
                (int)row.Attribute("kind") == 1 && (string)row.Attribute("id") != "ravenala-juvenile",
                (double)row.Attribute("height"), (double)row.Attribute("spread"), (string)row.Attribute("variant") == "1",
                row.Elements("alias").Select(a => a.Value).ToArray()) {
                    LibraryGroup = (string)row.Attribute("group") ?? DefaultGroup(row),
                    CatalogId = (string)row.Attribute("catalog_id")
                };
        }

        /// <summary>
        /// Unlike the constructor rule, this checks the three architectural keys first, treats
        /// ravenala-juvenile as a lookalike, and puts fountain-grass and pampas in ground cover
        /// whatever their kind.
        /// </summary>
        private static string DefaultGroup(XElement row) {
            string key = (string)row.Attribute("id");
            int kind = (int)row.Attribute("kind");
            if (key == "agave" || key == "aloe" || key == "yucca") return "Architectural";
            if (kind == 0 || key == "ravenala-juvenile") return "Palms and lookalikes";
            if (key == "fountain-grass" || key == "pampas" || kind == 3) return "Ground cover";
            return kind == 1 ? "Trees" : "Shrubs";
        }

        /// <summary>
        /// Null becomes empty. Text is lowercased invariantly and three specific code points become
        /// U+0627. Each run of characters that are neither letters nor decimal digits becomes one
        /// space, then the result is trimmed, e.g. "Traveller's palm" becomes "traveller s palm".
        /// </summary>
        internal static string Normalize(string value) {
            string text = (value ?? "").ToLowerInvariant().Replace('\u0623', '\u0627').Replace('\u0625', '\u0627').Replace('\u0622', '\u0627');
            return Regex.Replace(text, @"[^\p{L}\p{Nd}]+", " ").Trim();
        }

        /// <summary>
        /// Input that normalizes to nothing gives null. "areca palm large" misses Exact, then the
        /// loop cuts off the last word and finds "areca palm" in Prefix; single-word aliases such
        /// as "areca" match only exactly.
        /// </summary>
        internal static SectionPlantProfile Resolve(string name) {
            string text = Normalize(name); if (text.Length == 0) return null;
            NameIndex names = Names.Value; SectionPlantProfile found;
            if (names.Exact.TryGetValue(text, out found)) return found;
            // Each pass looks for the space before the current cut, so the tried prefix loses one
            // word at a time and the loop stops once no inner space remains.
            for (int space = text.LastIndexOf(' '); space > 0; space = text.LastIndexOf(' ', space - 1))
                if (names.Prefix.TryGetValue(text.Substring(0, space), out found)) return found;
            return null;
        }

        /// <summary>
        /// Kinds above 3 give null. A non-blank PlantProfile is taken as a key and gives null if
        /// unknown. An identity match wins only when it is a variant; otherwise the item name is
        /// tried, falling back to the identity.
        /// </summary>
        internal static SectionPlantProfile ForOptions(SectionOptions options) {
            if (options.Kind > 3) return null;
            if (!String.IsNullOrWhiteSpace(options.PlantProfile)) return All.FirstOrDefault(p => p.Key == options.PlantProfile);
            SectionPlantProfile identified = Resolve(options.PlantIdentity);
            SectionPlantProfile profile = identified != null && identified.Variant ? identified : Resolve(options.ItemName) ?? identified;
            if (profile == null || profile.Variant || options.Height <= 0) return profile;
            // Areca at 1.30 or less becomes areca-compact and at 2.70 or more becomes
            // areca-multihead; ravenala at 2.20 or less becomes ravenala-juvenile. A height of 0
            // or less skips this step.
            string targetKey = profile.Key == "areca" && options.Height <= 1.30 ? "areca-compact" : profile.Key == "areca" && options.Height >= 2.70 ? "areca-multihead" : profile.Key == "ravenala" && options.Height <= 2.20 ? "ravenala-juvenile" : null;
            // These keys are not in Original, so they must come from the metadata rows; First
            // throws if one is absent.
            return targetKey == null ? profile : All.First(p => p.Key == targetKey);
        }

        /// <summary>
        /// Width is 1.8, 1.6, 0.85 or 1.5 for kinds 0, 1, 2 and others. Depth is 0.65, 0.50 or
        /// 0.36, and RootDepth copies it. Only kind 3 gets 30 cm of soil.
        /// </summary>
        internal SectionOptions DefaultOptions() {
            double width = Kind == 0 ? 1.8 : Kind == 1 ? 1.6 : Kind == 2 ? .85 : 1.5;
            double depth = Kind == 0 ? .65 : Kind == 1 ? .50 : .36;
            return new SectionOptions {
                Kind = Kind, ItemName = Scientific, PlantProfile = Key, Width = width, Depth = depth,
                RootWidth = Kind == 0 ? .85 : Kind == 1 ? .72 : .42, RootDepth = depth,
                SoilCm = Kind == 3 ? 30 : 0, Height = height, Spread = spread,
                LeftWidth = 1.20, RightWidth = 1.20,
                Left = SectionLibrary.Surface(1), Right = SectionLibrary.Surface(4)
            };
        }

        /// <summary>
        /// Built-in profiles come before the metadata rows in All, so in NameIndex they claim any
        /// shared name first.
        /// </summary>
        private static readonly SectionPlantProfile[] Original = {
            new SectionPlantProfile("areca", "Chrysalidocarpus lutescens", "Areca · Established garden clump", 0, false, 2.10, 1.90,
                "Dypsis lutescens", "Areca lutescens", "Areca palm", "Golden cane palm", "Butterfly palm", "Areca",
                "أريكا", "اريكا", "الأريكا", "الاريكا"),
            new SectionPlantProfile("chamaedorea-elegans", "Chamaedorea elegans", "Chamaedorea · Parlour palm", 0, true, 1.35, 1.18,
                "Neanthe bella", "Collinia elegans", "Parlour palm", "Parlor palm", "Chamaedorea",
                "شمادوريا", "شمادورية", "الشمادوريا"),
            new SectionPlantProfile("chamaedorea-canes", "Chamaedorea seifrizii", "Chamaedorea · Bamboo palm", 0, false, 2.0, 1.45,
                "Chamaedorea costaricana", "Chamaedorea microspadix", "Chamaedorea hooperiana", "Bamboo palm",
                "Cascade palm", "Chamaedorea atrovirens"),
            new SectionPlantProfile("strelitzia-alba", "Strelitzia alba", "Strelitzia alba · Augusta", 1, false, 2.80, 2.05,
                "Strelitzia augusta", "White Strelitzia", "Augusta", "أوجاستا", "اوجاستا", "الاوغستا", "الاوجاستا", "أوغستا", "اغستا"),
            new SectionPlantProfile("strelitzia-nicolai", "Strelitzia nicolai", "Strelitzia nicolai · Giant bird of paradise", 1, false, 3.15, 2.45,
                "Giant bird of paradise", "Giant white bird of paradise", "White bird of paradise"),
            new SectionPlantProfile("ravenala", "Ravenala madagascariensis", "Ravenala · Mature fan with visible trunk", 1, true, 4.20, 3.50,
                "Ravenala", "Traveller's palm", "Traveler's palm", "Travellers palm", "Travelers palm", "Traveller's tree", "Travelers tree",
                "رافينالا", "رافيناللا", "الرافينالا", "رافيناله"),
            new SectionPlantProfile("bismarckia", "Bismarckia nobilis", "Bismarckia · Broad fan palm", 0, true, 4.0, 3.9,
                "Bismarck palm", "Bismark palm", "Bismarckia", "بسماركيا", "بسماركية", "البسماركيا", "بسماركا"),
            new SectionPlantProfile("washingtonia-robusta", "Washingtonia robusta", "Washingtonia robusta · Mexican fan palm", 0, true, 5.0, 2.55,
                "Mexican fan palm", "Washingtonia filifera var robusta", "Washingtonia × filibusta", "Washingtonia filibusta", "Washingtonia",
                "واشنطونيا", "واشنطنيا", "الواشنطونيا", "واشنطونيا روبستا"),
            new SectionPlantProfile("washingtonia-filifera", "Washingtonia filifera", "Washingtonia filifera · California fan palm", 0, true, 4.30, 2.90,
                "California fan palm", "Desert fan palm", "واشنطونيا فيليفيرا")
        };

        /// <summary>
        /// Lazy with its default thread-safe mode builds the array once on first use of All.
        /// </summary>
        private static readonly Lazy<SectionPlantProfile[]> Catalogue = new Lazy<SectionPlantProfile[]>(delegate {
            return Original.Concat(SectionArt.ProfileMetadata.Select(FromMetadata)).ToArray();
        });
        private static readonly Lazy<NameIndex> Names = new Lazy<NameIndex>(delegate { return new NameIndex(All); });

        /// <summary>
        /// Every Add is guarded by ContainsKey, so the first profile to claim a name keeps it and
        /// later duplicates are ignored.
        /// </summary>
        private sealed class NameIndex {
            internal readonly Dictionary<string, SectionPlantProfile> Exact = new Dictionary<string, SectionPlantProfile>(StringComparer.Ordinal);
            internal readonly Dictionary<string, SectionPlantProfile> Prefix = new Dictionary<string, SectionPlantProfile>(StringComparer.Ordinal);

            internal NameIndex(IEnumerable<SectionPlantProfile> profiles) {
                SectionPlantProfile[] all = profiles.ToArray();
                // Scientific names of non-variants are indexed first, so they win over an
                // identical alias of another profile.
                foreach (SectionPlantProfile profile in all.Where(p => !p.Variant)) {
                    string scientific = Normalize(profile.Scientific);
                    if (!Exact.ContainsKey(scientific)) Exact.Add(scientific, profile);
                    if (!Prefix.ContainsKey(scientific)) Prefix.Add(scientific, profile);
                }
                foreach (SectionPlantProfile profile in all)
                    foreach (string alias in profile.aliases.Where(a => a.Length > 0)) {
                        if (!Exact.ContainsKey(alias)) Exact.Add(alias, profile);
                        // Prefix gets only multi-word aliases and, for kind 2 and 3, the genus;
                        // any other single-word alias matches only exactly.
                        if ((alias.Contains(" ") || profile.Kind >= 2 && alias == profile.genus) && !Prefix.ContainsKey(alias)) Prefix.Add(alias, profile);
                    }
            }
        }
    }
}
