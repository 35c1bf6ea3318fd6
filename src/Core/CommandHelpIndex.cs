/*
 * Builds a searchable help index for CAD commands by combining curated help entries with entries
 * generated from a command registry. CreateFromRegistry walks the registry's commands in order.
 * For each one it looks up a curated entry by normalized name and either merges the two
 * (MergeEntry) or builds a generated entry alone (BuildGeneratedEntry). Generated text, prompts,
 * inputs and output are chosen mainly by the command's HandlerKind and menu path. The private
 * constructor then sorts the entries for display and fills a case-insensitive name-and-alias
 * lookup. TryFindEntry and Search only read that state; no shown method changes it after
 * construction.
 */
using GalriNor.App.Models.Help;
using GalriNor.App.Services.Commands;
using System.Collections.Generic;
using System.Linq;
namespace Core {
    using System;
    /// <summary>
    /// Instances are created only through CreateFromRegistry, directly or through CreateDefault,
    /// because the constructor is private.
    /// </summary>
    public sealed class CommandHelpIndex {
        /// <summary>
        /// Sorted by Category and then CommandName. Entries exposes this order, and Search starts
        /// from it before re-sorting.
        /// </summary>
        private readonly System.Collections.Generic.List<GalriNor.App.Models.Help.CommandHelpEntry> entries;
        /// <summary>
        /// Keys are normalized command names and aliases compared with OrdinalIgnoreCase, so keys
        /// that differ only in letter case collide and resolve to one entry.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, GalriNor.App.Models.Help.CommandHelpEntry> lookup = new System.Collections.Generic.Dictionary<string, GalriNor.App.Models.Help.CommandHelpEntry>((System.Collections.Generic.IEqualityComparer<string>)System.StringComparer.OrdinalIgnoreCase);
        private CommandHelpIndex(System.Collections.Generic.IEnumerable<GalriNor.App.Models.Help.CommandHelpEntry> source) {
            // The source is materialized once, so a lazy sequence is enumerated a single time and
            // both the sort and the lookup loop see the same items.
            System.Collections.Generic.List<GalriNor.App.Models.Help.CommandHelpEntry> list = System.Linq.Enumerable.ToList<GalriNor.App.Models.Help.CommandHelpEntry>(source);
            // OrderBy and ThenBy use the default string comparer, not an ordinal one. ThenBy only
            // orders entries that share a category.
            entries = System.Linq.Enumerable.ToList<GalriNor.App.Models.Help.CommandHelpEntry>((System.Collections.Generic.IEnumerable<GalriNor.App.Models.Help.CommandHelpEntry>)System.Linq.Enumerable.ThenBy<GalriNor.App.Models.Help.CommandHelpEntry, string>(System.Linq.Enumerable.OrderBy<GalriNor.App.Models.Help.CommandHelpEntry, string>((System.Collections.Generic.IEnumerable<GalriNor.App.Models.Help.CommandHelpEntry>)list, (System.Func<GalriNor.App.Models.Help.CommandHelpEntry, string>)((GalriNor.App.Models.Help.CommandHelpEntry entry) => entry.Category)), (System.Func<GalriNor.App.Models.Help.CommandHelpEntry, string>)((GalriNor.App.Models.Help.CommandHelpEntry entry) => entry.CommandName)));
            // The lookup is filled from the unsorted list, so registry order decides collisions:
            // AddLookup keeps the first entry stored under a key. For example, if an earlier
            // command has an alias equal to a later command's name, looking up that name returns
            // the earlier command.
            foreach (GalriNor.App.Models.Help.CommandHelpEntry entry in list) {
                this.AddLookup(entry.CommandName, entry);
                // An entry's own name is added before its aliases, but only within that entry.
                // Across entries, the rule is simply that the earlier entry wins.
                foreach (string alias in entry.Aliases) {
                    this.AddLookup(alias, entry);
                }
            }
        }
        /// <summary>
        /// Returns the sorted list built in the constructor, ordered by category and then by name.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<GalriNor.App.Models.Help.CommandHelpEntry> Entries {
            get {
                return entries;
            }
        }
        /// <summary>
        /// Builds an index over the registry produced by CadCommandRegistry.CreateDefault.
        /// </summary>
        public static CommandHelpIndex CreateDefault() {
            return CreateFromRegistry(GalriNor.App.Services.Commands.CadCommandRegistry.CreateDefault());
        }
        /// <summary>
        /// Produces exactly one help entry per registry command, in registry order. Curated entries
        /// whose name matches no registry command are never added to the index.
        /// </summary>
        public static CommandHelpIndex CreateFromRegistry(GalriNor.App.Services.Commands.CadCommandRegistry registry) {
            System.Collections.Generic.Dictionary<string, GalriNor.App.Models.Help.CommandHelpEntry> curated = CreateCuratedEntries();
            System.Collections.Generic.List<GalriNor.App.Models.Help.CommandHelpEntry> result = new System.Collections.Generic.List<GalriNor.App.Models.Help.CommandHelpEntry>();
            foreach (GalriNor.App.Services.Commands.CadCommandInfo command in registry.Commands) {
                GalriNor.App.Models.Help.CommandHelpEntry curatedEntry;
                // The key is normalized with the same NormalizeName used as the key selector in
                // CreateCuratedEntries, so a curated entry matches its command regardless of
                // letter case.
                if (curated.TryGetValue(GalriNor.App.Services.Commands.CadCommandInfo.NormalizeName(command.Name), out curatedEntry)) {
                    result.Add(MergeEntry(command, curatedEntry, registry));
                } else {
                    result.Add(BuildGeneratedEntry(command, registry));
                }
            }
            return new CommandHelpIndex(result);
        }
        /// <summary>
        /// Matches the whole normalized name or alias only; partial text finds nothing here, and
        /// substring matching is left to Search.
        /// </summary>
        public bool TryFindEntry(string commandOrAlias, out GalriNor.App.Models.Help.CommandHelpEntry entry) {
            if (string.IsNullOrWhiteSpace(commandOrAlias)) {
                // A blank query matches no entry, so the lookup fails and no entry is returned.
                entry = null;
                return false;
            }
            // Normalizing the query the same way AddLookup normalized the keys is what lets an
            // alias typed in any case reach its entry.
            return lookup.TryGetValue(GalriNor.App.Services.Commands.CadCommandInfo.NormalizeName(commandOrAlias), out entry);
        }
        /// <summary>
        /// Filters by category and by free-text term, and returns a new read-only list sorted by
        /// command name. When both arguments are blank, every entry is returned.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<GalriNor.App.Models.Help.CommandHelpEntry> Search(string term, string category) {
            System.Collections.Generic.IEnumerable<GalriNor.App.Models.Help.CommandHelpEntry> results = entries;
            // The category filter is skipped when the category is blank or equals Wt() ignoring
            // case. Otherwise an entry's category must equal it exactly, ignoring case; a partial
            // category does not match.
            if (!string.IsNullOrWhiteSpace(category) && !string.Equals(category, Localization.StringTable.Wt(), System.StringComparison.OrdinalIgnoreCase)) {
                results = System.Linq.Enumerable.Where<GalriNor.App.Models.Help.CommandHelpEntry>(results, (GalriNor.App.Models.Help.CommandHelpEntry entry) => string.Equals(entry.Category, category, System.StringComparison.OrdinalIgnoreCase));
            }
            if (!string.IsNullOrWhiteSpace(term)) {
                // Trimmed once outside the predicate, so a term of "  arc " is matched as "arc"
                // for every entry.
                string trimmed = term.Trim();
                // An entry passes if the term occurs, ignoring case, in its name, any alias, its
                // short or long description, or its menu path. Combined with the category filter,
                // both conditions must hold.
                results = System.Linq.Enumerable.Where<GalriNor.App.Models.Help.CommandHelpEntry>(results, (GalriNor.App.Models.Help.CommandHelpEntry entry) =>
                    entry.CommandName.Contains(trimmed, System.StringComparison.OrdinalIgnoreCase)
                    || System.Linq.Enumerable.Any<string>((System.Collections.Generic.IEnumerable<string>)entry.Aliases, (string alias) => alias.Contains(trimmed, System.StringComparison.OrdinalIgnoreCase))
                    || entry.ShortDescription.Contains(trimmed, System.StringComparison.OrdinalIgnoreCase)
                    || entry.LongDescription.Contains(trimmed, System.StringComparison.OrdinalIgnoreCase)
                    || entry.MenuPath.Contains(trimmed, System.StringComparison.OrdinalIgnoreCase));
            }
            // The Where chain is lazy and is evaluated only when AddRange enumerates it here.
            System.Collections.Generic.List<GalriNor.App.Models.Help.CommandHelpEntry> sorted = new System.Collections.Generic.List<GalriNor.App.Models.Help.CommandHelpEntry>();
            // Re-sorts by CommandName alone. OrderBy is stable, so entries with equal names keep
            // their category order from entries.
            sorted.AddRange((System.Collections.Generic.IEnumerable<GalriNor.App.Models.Help.CommandHelpEntry>)System.Linq.Enumerable.OrderBy<GalriNor.App.Models.Help.CommandHelpEntry, string>(results, (System.Func<GalriNor.App.Models.Help.CommandHelpEntry, string>)((GalriNor.App.Models.Help.CommandHelpEntry entry) => entry.CommandName)));
            // The results are wrapped in ListReadOnlyWrapper rather than returned as the List
            // itself.
            return new global::Collections.ListReadOnlyWrapper<GalriNor.App.Models.Help.CommandHelpEntry>(sorted);
        }
        /// <summary>
        /// Adds one lookup key for an entry. A blank name is ignored, and a duplicate key keeps the
        /// entry already stored.
        /// </summary>
        private void AddLookup(string name, GalriNor.App.Models.Help.CommandHelpEntry entry) {
            string key = GalriNor.App.Services.Commands.CadCommandInfo.NormalizeName(name);
            // Blank keys are skipped so that an empty alias cannot become a key. TryAdd returns
            // false instead of throwing on a duplicate, which gives the first-wins rule.
            if (!string.IsNullOrWhiteSpace(key)) {
                lookup.TryAdd(key, entry);
            }
        }
        /// <summary>
        /// Builds an entry purely from registry data. Each part comes from its own helper, and
        /// category, prompts, inputs and output all depend on HandlerKind or the menu path.
        /// </summary>
        private static GalriNor.App.Models.Help.CommandHelpEntry BuildGeneratedEntry(GalriNor.App.Services.Commands.CadCommandInfo command, GalriNor.App.Services.Commands.CadCommandRegistry registry) {
            string category = GetCategory(command);
            bool limited = IsLimited(command);
            System.Collections.Generic.List<string> notes = new System.Collections.Generic.List<string>();
            // Notes hold zero, one or two items: the limited notice first, then the shortcut note
            // if there is one.
            if (limited) {
                notes.Add(Localization.StringTable.cSS());
            }
            if (!string.IsNullOrWhiteSpace(command.KeyboardShortcut)) {
                // The shortcut is wrapped between cSs() and aRH(). A command that is limited and
                // has a shortcut gets both notes, in that order.
                notes.Add(Localization.StringTable.cSs() + command.KeyboardShortcut + Localization.StringTable.aRH());
            }
            // The argument order is name, aliases, menu path, category, short description, long
            // description, usage steps, prompts, required inputs, output, notes, related commands,
            // examples. MergeEntry and CreateCuratedEntries use the same order.
            return new GalriNor.App.Models.Help.CommandHelpEntry(command.Name, command.Aliases, command.MenuPath, category, command.Description, BuildLongDescription(command), BuildUsageSteps(command), BuildPrompts(command), BuildRequiredInputs(command), BuildOutput(command), notes, BuildRelatedCommands(command, registry), BuildExamples(command));
        }
        /// <summary>
        /// Merges curated help for one command with the generated entry for that command. Identity
        /// fields come from the command, and descriptive fields come from the curated entry unless
        /// it is blank or empty.
        /// </summary>
        private static GalriNor.App.Models.Help.CommandHelpEntry MergeEntry(GalriNor.App.Services.Commands.CadCommandInfo command, GalriNor.App.Models.Help.CommandHelpEntry curated, GalriNor.App.Services.Commands.CadCommandRegistry registry) {
            // The generated entry is always built, even when the curated entry is complete, so
            // every field has a fallback to take.
            GalriNor.App.Models.Help.CommandHelpEntry generated = BuildGeneratedEntry(command, registry);
            // The name always comes from the registry command, so the curated name only serves to
            // match the command.
            string name = command.Name;
            // The command's aliases win whenever it has at least one. Curated aliases are used
            // only when the command has none.
            System.Collections.Generic.IReadOnlyList<string> aliases = command.Aliases.Count > 0 ? command.Aliases : curated.Aliases;
            string menuPath = command.MenuPath;
            // Only null falls back to the curated menu path. An empty string from the command is
            // kept, unlike the text fields below, which also treat whitespace as missing.
            if (menuPath == null) {
                menuPath = curated.MenuPath;
            }
            // Curated text wins unless it is null, empty or whitespace. For example, a curated
            // category of "  " gives way to the category from GetCategory.
            string category = string.IsNullOrWhiteSpace(curated.Category) ? generated.Category : curated.Category;
            string shortDescription = string.IsNullOrWhiteSpace(curated.ShortDescription) ? generated.ShortDescription : curated.ShortDescription;
            string longDescription = string.IsNullOrWhiteSpace(curated.LongDescription) ? generated.LongDescription : curated.LongDescription;
            // Curated lists win only when they hold at least one item. An empty curated list takes
            // the generated one.
            System.Collections.Generic.IReadOnlyList<string> usageSteps = curated.UsageSteps.Count > 0 ? curated.UsageSteps : generated.UsageSteps;
            System.Collections.Generic.IReadOnlyList<string> prompts = curated.Prompts.Count > 0 ? curated.Prompts : generated.Prompts;
            System.Collections.Generic.IReadOnlyList<string> requiredInputs = curated.RequiredInputs.Count > 0 ? curated.RequiredInputs : generated.RequiredInputs;
            string output = string.IsNullOrWhiteSpace(curated.Output) ? generated.Output : curated.Output;
            System.Collections.Generic.List<string> notes = new System.Collections.Generic.List<string>();
            // Notes are combined rather than replaced: generated notes first, then curated ones,
            // with case-insensitive duplicates dropped and the first occurrence kept. For example,
            // generated [A, B] and curated [b, C] give [A, B, C].
            notes.AddRange(System.Linq.Enumerable.Distinct<string>(System.Linq.Enumerable.Concat<string>((System.Collections.Generic.IEnumerable<string>)generated.Notes, (System.Collections.Generic.IEnumerable<string>)curated.Notes), (System.Collections.Generic.IEqualityComparer<string>)System.StringComparer.OrdinalIgnoreCase));
            // Related commands and examples follow the same rule as the other lists: curated if
            // non-empty, otherwise generated.
            return new GalriNor.App.Models.Help.CommandHelpEntry(name, aliases, menuPath, category, shortDescription, longDescription, usageSteps, prompts, requiredInputs, output, new global::Collections.ListReadOnlyWrapper<string>(notes), curated.RelatedCommands.Count > 0 ? curated.RelatedCommands : generated.RelatedCommands, curated.Examples.Count > 0 ? curated.Examples : generated.Examples);
        }
        /// <summary>
        /// Takes the category from the text before the first '/' in the menu path. When there is no
        /// menu path, the category is derived from HandlerKind.
        /// </summary>
        private static string GetCategory(GalriNor.App.Services.Commands.CadCommandInfo command) {
            int separator;
            if (!string.IsNullOrWhiteSpace(command.MenuPath)) {
                // Only the first separator counts: "Draw/Line/Arc" gives "Draw", and a path with
                // no '/' is used whole.
                separator = command.MenuPath.IndexOf('/');
                if (separator >= 0) {
                    return command.MenuPath.Substring(0, separator);
                }
                return command.MenuPath;
            }
            string category;
            GalriNor.App.Services.Commands.CadCommandHandlerKind kind = command.HandlerKind;
            // This branch is reached only when the menu path is null, empty or whitespace. Any
            // kind not listed falls to Fu().
            switch (kind) {
            case GalriNor.App.Services.Commands.CadCommandHandlerKind.FdToolsPlaceholder: category = Localization.StringTable.atq(); break;
            // Native commands use their Tool value as text, or bqC() when Tool is null.
            case GalriNor.App.Services.Commands.CadCommandHandlerKind.Native: category = command.Tool?.ToString() ?? Localization.StringTable.bqC(); break;
            case GalriNor.App.Services.Commands.CadCommandHandlerKind.FdToolsFallback: category = Localization.StringTable.cST(); break;
            default: category = Localization.StringTable.Fu(); break;
            }
            return category;
        }
        /// <summary>
        /// Appends at most one suffix to the trimmed description. The fallback check comes first,
        /// so a fallback command gets cSt() and not cSU(), even though IsLimited is also true for
        /// it.
        /// </summary>
        private static string BuildLongDescription(GalriNor.App.Services.Commands.CadCommandInfo command) {
            string description = command.Description.Trim();
            if (command.HandlerKind == GalriNor.App.Services.Commands.CadCommandHandlerKind.FdToolsFallback) {
                return description + Localization.StringTable.cSt();
            }
            if (IsLimited(command)) {
                return description + Localization.StringTable.cSU();
            }
            return description;
        }
        /// <summary>
        /// Returns four steps when the command has a menu path and three otherwise: a step built
        /// around the name, the optional menu step, a step chosen by whether the handler is Native,
        /// and a final fixed step.
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<string> BuildUsageSteps(GalriNor.App.Services.Commands.CadCommandInfo command) {
            System.Collections.Generic.List<string> steps = new System.Collections.Generic.List<string> { Localization.StringTable.cSu() + command.Name + Localization.StringTable.cSV() };
            if (!string.IsNullOrWhiteSpace(command.MenuPath)) {
                steps.Add(Localization.StringTable.cSv() + command.MenuPath + Localization.StringTable.cSW());
            }
            // Every non-Native kind, including the placeholder and fallback kinds, gets the same
            // step, cSw().
            steps.Add(command.HandlerKind == GalriNor.App.Services.Commands.CadCommandHandlerKind.Native ? Localization.StringTable.cSX() : Localization.StringTable.cSw());
            steps.Add(Localization.StringTable.cSx());
            return steps;
        }
        /// <summary>
        /// Native commands get two prompts. LegacyPlaceholder and FdToolsPlaceholder each get one
        /// specific prompt, and every other kind, including FdToolsFallback, gets csA().
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<string> BuildPrompts(GalriNor.App.Services.Commands.CadCommandInfo command) {
            System.Collections.Generic.IReadOnlyList<string> prompts;
            switch (command.HandlerKind) {
            case GalriNor.App.Services.Commands.CadCommandHandlerKind.Native: prompts = new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.cSY(), Localization.StringTable.cSy()}); break;
            case GalriNor.App.Services.Commands.CadCommandHandlerKind.LegacyPlaceholder: prompts = new global::Collections.SingleItemList<string>(Localization.StringTable.cSZ()); break;
            case GalriNor.App.Services.Commands.CadCommandHandlerKind.FdToolsPlaceholder: prompts = new global::Collections.SingleItemList<string>(Localization.StringTable.cSz()); break;
            default: prompts = new global::Collections.SingleItemList<string>(Localization.StringTable.csA()); break;
            }
            return prompts;
        }
        /// <summary>
        /// Every branch returns exactly one item. LegacyPlaceholder has no case of its own here, so
        /// it shares the default csC().
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<string> BuildRequiredInputs(GalriNor.App.Services.Commands.CadCommandInfo command) {
            System.Collections.Generic.IReadOnlyList<string> inputs;
            switch (command.HandlerKind) {
            case GalriNor.App.Services.Commands.CadCommandHandlerKind.Native: inputs = new global::Collections.SingleItemList<string>(Localization.StringTable.csa()); break;
            case GalriNor.App.Services.Commands.CadCommandHandlerKind.FdToolsPlaceholder: inputs = new global::Collections.SingleItemList<string>(Localization.StringTable.csB()); break;
            case GalriNor.App.Services.Commands.CadCommandHandlerKind.FdToolsFallback: inputs = new global::Collections.SingleItemList<string>(Localization.StringTable.csb()); break;
            default: inputs = new global::Collections.SingleItemList<string>(Localization.StringTable.csC()); break;
            }
            return inputs;
        }
        /// <summary>
        /// One output text per kind. As in BuildRequiredInputs, LegacyPlaceholder falls to the
        /// default csE().
        /// </summary>
        private static string BuildOutput(GalriNor.App.Services.Commands.CadCommandInfo command) {
            string output;
            switch (command.HandlerKind) {
            case GalriNor.App.Services.Commands.CadCommandHandlerKind.Native: output = Localization.StringTable.csc(); break;
            case GalriNor.App.Services.Commands.CadCommandHandlerKind.FdToolsPlaceholder: output = Localization.StringTable.csD(); break;
            case GalriNor.App.Services.Commands.CadCommandHandlerKind.FdToolsFallback: output = Localization.StringTable.csd(); break;
            default: output = Localization.StringTable.csE(); break;
            }
            return output;
        }
        /// <summary>
        /// Returns one or two examples: the command name, or Bqh() when the name is null, followed
        /// by the first alias if there is one. Further aliases are not used.
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<string> BuildExamples(GalriNor.App.Services.Commands.CadCommandInfo command) {
            System.Collections.Generic.List<string> examples = new System.Collections.Generic.List<string> { command.Name ?? Localization.StringTable.Bqh() };
            if (command.Aliases.Count > 0) {
                examples.Add(command.Aliases[0]);
            }
            return examples;
        }
        /// <summary>
        /// Lists up to six other commands that share this command's category, in registry order.
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<string> BuildRelatedCommands(GalriNor.App.Services.Commands.CadCommandInfo command, GalriNor.App.Services.Commands.CadCommandRegistry registry) {
            string category = GetCategory(command);
            System.Collections.Generic.List<string> related = new System.Collections.Generic.List<string>();
            // The command itself is excluded by reference, not by name, so a different registry
            // item with the same name can still appear. Names are de-duplicated ignoring case
            // before the cut, so if nine commands share the category, the first six distinct names
            // are kept.
            related.AddRange(System.Linq.Enumerable.Take<string>(System.Linq.Enumerable.Distinct<string>(System.Linq.Enumerable.Select<GalriNor.App.Services.Commands.CadCommandInfo, string>(System.Linq.Enumerable.Where<GalriNor.App.Services.Commands.CadCommandInfo>((System.Collections.Generic.IEnumerable<GalriNor.App.Services.Commands.CadCommandInfo>)registry.Commands, (GalriNor.App.Services.Commands.CadCommandInfo other) => !object.ReferenceEquals(other, command) && string.Equals(GetCategory(other), category, System.StringComparison.OrdinalIgnoreCase)), (System.Func<GalriNor.App.Services.Commands.CadCommandInfo, string>)((GalriNor.App.Services.Commands.CadCommandInfo other) => other.Name)), (System.Collections.Generic.IEqualityComparer<string>)System.StringComparer.OrdinalIgnoreCase), 6));
            return new global::Collections.ListReadOnlyWrapper<string>(related);
        }
        /// <summary>
        /// A command counts as limited when its kind is FdToolsFallback, or when its description
        /// contains cse() or csF(), ignoring case. This drives the extra note in
        /// BuildGeneratedEntry and the suffix in BuildLongDescription.
        /// </summary>
        private static bool IsLimited(GalriNor.App.Services.Commands.CadCommandInfo command) {
            return command.HandlerKind == GalriNor.App.Services.Commands.CadCommandHandlerKind.FdToolsFallback || command.Description.Contains(Localization.StringTable.cse(), System.StringComparison.OrdinalIgnoreCase) || command.Description.Contains(Localization.StringTable.csF(), System.StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns the curated entries keyed by normalized command name, ignoring case, for
        /// CreateFromRegistry to match against.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, GalriNor.App.Models.Help.CommandHelpEntry> CreateCuratedEntries() {
            // ToDictionary throws if two curated entries normalize to the same name, so each
            // curated command name must be distinct after normalizing. Arguments follow the
            // constructor order shown in BuildGeneratedEntry, and fields passed as null here are
            // filled from the command or the generated entry during MergeEntry.
            return System.Linq.Enumerable.ToDictionary<GalriNor.App.Models.Help.CommandHelpEntry, string>((System.Collections.Generic.IEnumerable<GalriNor.App.Models.Help.CommandHelpEntry>)new GalriNor.App.Models.Help.CommandHelpEntry[]{
                new GalriNor.App.Models.Help.CommandHelpEntry(Localization.StringTable.ayt(), null, null, null, Localization.StringTable.csf(), Localization.StringTable.csG(), new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.csg(), Localization.StringTable.csH(), Localization.StringTable.csh()}), null, new global::Collections.SingleItemList<string>(Localization.StringTable.csI()), Localization.StringTable.csi(), null, new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.avM(), Localization.StringTable.ayy()}), new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.ayt(), Localization.StringTable.csJ(), Localization.StringTable.csj()})),
                new GalriNor.App.Models.Help.CommandHelpEntry(Localization.StringTable.avP(), null, null, null, Localization.StringTable.csK(), Localization.StringTable.csk(), new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.csL(), Localization.StringTable.csl(), Localization.StringTable.csM()}), null, new global::Collections.SingleItemList<string>(Localization.StringTable.csm()), Localization.StringTable.csN(), null, new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.csn(), Localization.StringTable.aXl(), Localization.StringTable.avO()}), new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.BBS(), Localization.StringTable.avP()})),
                new GalriNor.App.Models.Help.CommandHelpEntry(Localization.StringTable.aXm(), null, null, null, Localization.StringTable.csO(), Localization.StringTable.cso(), new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.csP(), Localization.StringTable.csp(), Localization.StringTable.csQ()}), new global::Collections.SingleItemList<string>(Localization.StringTable.csq()), new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.csR(), Localization.StringTable.csr(), Localization.StringTable.csS()}), Localization.StringTable.css(), null, new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.axk(), Localization.StringTable.axl(), Localization.StringTable.axj(), Localization.StringTable.avP()}), new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.aXm(), Localization.StringTable.Cxn()})),
                new GalriNor.App.Models.Help.CommandHelpEntry(Localization.StringTable.axk(), null, null, null, Localization.StringTable.csT(), Localization.StringTable.cst(), new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.csU(), Localization.StringTable.csu(), Localization.StringTable.csV()}), null, new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.csv(), Localization.StringTable.csW(), Localization.StringTable.csw()}), Localization.StringTable.csX(), null, new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.aXm(), Localization.StringTable.axl(), Localization.StringTable.axj()}), new global::Collections.SingleItemList<string>(Localization.StringTable.axk())),
                new GalriNor.App.Models.Help.CommandHelpEntry(Localization.StringTable.axl(), null, null, null, Localization.StringTable.csx(), Localization.StringTable.csY(), new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.csy(), Localization.StringTable.csu(), Localization.StringTable.csZ()}), null, new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.csv(), Localization.StringTable.csW(), Localization.StringTable.csw()}), Localization.StringTable.csz(), null, new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.axk(), Localization.StringTable.axj(), Localization.StringTable.aXm()}), new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.axl(), Localization.StringTable.cTA()})),
                new GalriNor.App.Models.Help.CommandHelpEntry(Localization.StringTable.axj(), null, null, null, Localization.StringTable.cTa(), Localization.StringTable.cTB(), new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.cTb(), Localization.StringTable.cTC(), Localization.StringTable.cTc()}), null, new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.cTD(), Localization.StringTable.csW(), Localization.StringTable.csw()}), Localization.StringTable.cTd(), null, new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.axk(), Localization.StringTable.axl(), Localization.StringTable.axe()}), new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.axj(), Localization.StringTable.CdI()})),
                new GalriNor.App.Models.Help.CommandHelpEntry(Localization.StringTable.axo(), null, null, null, Localization.StringTable.cTE(), Localization.StringTable.cTe(), new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.cTF(), Localization.StringTable.cTf(), Localization.StringTable.cTG()}), null, new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.cTg(), Localization.StringTable.cTH()}), Localization.StringTable.cTh(), null, new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.avy(), Localization.StringTable.avz(), Localization.StringTable.aVz()}), new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.axo(), Localization.StringTable.cTI()})),
                new GalriNor.App.Models.Help.CommandHelpEntry(Localization.StringTable.axR(), null, null, null, Localization.StringTable.cTi(), Localization.StringTable.cTJ(), new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.cTj(), Localization.StringTable.cTK(), Localization.StringTable.cTk()}), null, new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.cTL(), Localization.StringTable.cTl()}), Localization.StringTable.cTM(), null, new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.axp(), Localization.StringTable.cTm(), Localization.StringTable.axS()}), new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.axR(), Localization.StringTable.cTN()})),
                new GalriNor.App.Models.Help.CommandHelpEntry(Localization.StringTable.awD(), null, null, null, Localization.StringTable.cTn(), Localization.StringTable.cTO(), new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.cTo(), Localization.StringTable.cTP(), Localization.StringTable.cTp()}), null, new global::Collections.SingleItemList<string>(Localization.StringTable.cTQ()), Localization.StringTable.cTq(), null, new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.awE(), Localization.StringTable.awC(), Localization.StringTable.awF(), Localization.StringTable.wA()}), new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.awD(), Localization.StringTable.cTR()})),
                new GalriNor.App.Models.Help.CommandHelpEntry(Localization.StringTable.aXz(), null, null, null, Localization.StringTable.cTr(), Localization.StringTable.cTS(), new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.cTs(), Localization.StringTable.cTT(), Localization.StringTable.cTt()}), null, new global::Collections.SingleItemList<string>(Localization.StringTable.cTU()), Localization.StringTable.cTu(), null, new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.axa(), Localization.StringTable.axb(), Localization.StringTable.axc()}), new global::Collections.SingleItemList<string>(Localization.StringTable.aXz())),
                new GalriNor.App.Models.Help.CommandHelpEntry(Localization.StringTable.wA(), null, null, null, Localization.StringTable.cTV(), Localization.StringTable.cTv(), new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.cTW(), Localization.StringTable.cTw(), Localization.StringTable.cTX()}), null, new global::Collections.SingleItemList<string>(Localization.StringTable.cTx()), Localization.StringTable.cTY(), null, new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.awo(), Localization.StringTable.awp(), Localization.StringTable.awD()}), new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.wA(), Localization.StringTable.cTy()})),
                new GalriNor.App.Models.Help.CommandHelpEntry(Localization.StringTable.awo(), null, null, null, Localization.StringTable.cTZ(), Localization.StringTable.cTz(), new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.ctA(), Localization.StringTable.cta(), Localization.StringTable.ctB()}), null, new global::Collections.SingleItemList<string>(Localization.StringTable.ctb()), Localization.StringTable.ctC(), null, new global::Collections.ArrayReadOnlyList<string>(new string[]{Localization.StringTable.wA(), Localization.StringTable.wa(), Localization.StringTable.awD()}), new global::Collections.SingleItemList<string>(Localization.StringTable.awo()))
            }, (System.Func<GalriNor.App.Models.Help.CommandHelpEntry, string>)((GalriNor.App.Models.Help.CommandHelpEntry entry) => GalriNor.App.Services.Commands.CadCommandInfo.NormalizeName(entry.CommandName)), (System.Collections.Generic.IEqualityComparer<string>)System.StringComparer.OrdinalIgnoreCase);
        }
    }
}
