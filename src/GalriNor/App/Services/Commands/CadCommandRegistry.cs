// ReSharper disable StringLiteralTypo
// ReSharper disable InconsistentNaming
// ReSharper disable CommentTypo
// ReSharper disable IdentifierTypo
#nullable enable

using System.Collections.Generic;
using Collections;
using static global::Localization.StringTable;

namespace GalriNor.App.Services.Commands;

/// <summary>
/// Builds and holds a catalogue of CadCommandInfo entries that can be looked up by name without
/// regard to letter case. CreateDefault starts from an empty registry and calls eighteen private
/// group methods in a fixed sequence. Each group method does nothing but call Register once per
/// entry, passing a CadCommandInfo whose strings come from the statically imported StringTable
/// getters. Register appends the entry to an ordered list and maps each string from the entry's
/// AllNames into a dictionary, keeping the first mapping when a string repeats, so the sequence of
/// group calls decides which entry a shared string resolves to. TryGetCommand passes the query
/// through CadCommandInfo.NormalizeName before the dictionary lookup, and Commands exposes the list
/// in registration order.
/// </summary>
public sealed class CadCommandRegistry
{
    /// <summary>
    /// Holds one key per distinct string that Register has seen in any entry's AllNames, each
    /// pointing at the first entry that supplied it. OrdinalIgnoreCase compares character by
    /// character with no culture rules, so two strings that differ only in letter case are treated
    /// as one key and the later one is dropped.
    /// </summary>
    private readonly Dictionary<string, CadCommandInfo> _commandsByName = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds every entry Register receives, in call order, including repeats. An entry is listed
    /// here even when all of its names were already taken in the dictionary; such an entry shows up
    /// through Commands but TryGetCommand can never return it.
    /// </summary>
    private readonly List<CadCommandInfo> _commands = [];

    /// <summary>
    /// Returns the list object itself behind a read-only interface, not a snapshot, so a reference
    /// taken early also shows entries added by later Register calls. After CreateDefault the list
    /// holds 333 entries, the sum of the per-group calls (23, 16, 19, 27, 19, 25, 6, 29, 21, 26, 4,
    /// 21, 21, 12, 20, 17, 8 and 19).
    /// </summary>
    public IReadOnlyList<CadCommandInfo> Commands => _commands;

    /// <summary>
    /// Returns a fully populated registry. The group calls run in this sequence, not in the order
    /// the methods are declared in the class, and the sequence matters: where two groups pass the
    /// same string, the entry registered first keeps the dictionary key and Commands lists the
    /// groups' entries in this order.
    /// </summary>
    public static CadCommandRegistry CreateDefault()
    {
        // Both collections start empty, so the first Register call below can never lose a name.
        CadCommandRegistry registry = new();
        // This group runs first, so none of its names can be displaced by any later group.
        registry.RegisterGeneralAndFieldDecorCommands();
        // This group runs before RegisterEditCommands. Both register an entry whose first argument
        // is GetString4870 and whose list holds GetString16880 and GetString16881, so the entry
        // from this group is the one TryGetCommand returns for those strings, while Commands lists
        // both.
        registry.RegisterDrawingCommands();
        registry.RegisterTypeSetCommands();
        // This group runs before RegisterBlockLibraryCommands. Each passes GetString17169 in the
        // list argument of one entry; if AllNames carries list strings, the entry registered here
        // keeps that key.
        registry.RegisterAreaCommands();
        registry.RegisterSymbolCommands();
        // This group runs before RegisterEditCommands. Each passes GetString5550 in the list
        // argument of one entry, so the entry registered here is first to offer that string to the
        // dictionary.
        registry.RegisterBlockLibraryCommands();
        registry.RegisterMarkupTaggingCommands();
        // This group runs before RegisterFdToolsCommands, even though it is declared after
        // RegisterEditCommands in the class.
        registry.RegisterToolsCommands();
        // This group runs before RegisterProjectSupplementalCommands, which also passes
        // GetString16809 in a list, and before RegisterEditCommands, which also passes
        // GetString5548. In both cases the entry registered here is the first to offer the string.
        registry.RegisterFdToolsCommands();
        registry.RegisterWorkspaceModuleCommands();
        registry.RegisterProjectSupplementalCommands();
        // Runs before RegisterGeometryAreaCommands and RegisterViewCommands; none of these three
        // groups shares a first argument with another group.
        registry.RegisterDrawingEditingCommands();
        registry.RegisterGeometryAreaCommands();
        registry.RegisterSurveyPointCommands();
        registry.RegisterUtilityCommands();
        registry.RegisterViewCommands();
        // Second to last, so the entries here lose every string already mapped by an earlier
        // group: GetString4870 and its two list strings to RegisterDrawingCommands, GetString5550
        // to RegisterBlockLibraryCommands and GetString5548 to RegisterFdToolsCommands.
        registry.RegisterEditCommands();
        // Runs last. Its entries therefore come last in Commands, and any string they share with
        // an earlier group would resolve to the earlier entry.
        registry.RegisterSystemCommands();
        // The returned registry stays open: Register is public, so callers can add entries after
        // this point under the same first-wins rule.
        return registry;
    }

    /// <summary>
    /// Normalizes the query with CadCommandInfo.NormalizeName and then looks it up in the
    /// case-insensitive dictionary, so a query differing from a stored key only in letter case
    /// still matches. The dictionary keys are stored as AllNames produced them; this method does
    /// not normalize them again. On a miss it returns false, and, as with Dictionary.TryGetValue,
    /// command holds the default value.
    /// </summary>
    public bool TryGetCommand(string name, out CadCommandInfo command) => _commandsByName.TryGetValue(CadCommandInfo.NormalizeName(name), out command);

    /// <summary>
    /// Adds one entry. It appends to the ordered list unconditionally, then offers each of the
    /// entry's names to the dictionary. No check is made for an entry registered twice: the same
    /// instance would appear twice in Commands and its names would simply map to it again.
    /// </summary>
    public void Register(CadCommandInfo command)
    {
        // The append happens before any name mapping and regardless of its outcome, which is why
        // Commands can hold entries that no name resolves to.
        _commands.Add(command);
        // The set of lookup strings is whatever CadCommandInfo.AllNames yields; this class adds no
        // names of its own and reads none of the entry's other arguments.
        foreach (string name in command.AllNames)
        {
            // TryAdd returns false instead of throwing when the key exists, so a clash is silently
            // ignored and the first entry keeps the key. For example, the GetString4870 entry from
            // RegisterDrawingCommands is registered first, so when RegisterEditCommands registers
            // its own GetString4870 entry, TryAdd returns false and lookups still reach the first
            // one. Dictionary.Add would throw ArgumentException here instead. If AllNames yields
            // the same string twice for one entry, the second TryAdd is a no-op against that same
            // entry.
            _commandsByName.TryAdd(name, command);
        }
    }

    /// <summary>
    /// Registers 23 entries, all with CadCommandHandlerKind.LegacyPlaceholder and none with a
    /// CadToolKind. The tenth argument is true throughout; the eleventh is true except for the last
    /// two entries.
    /// </summary>
    private void RegisterGeneralAndFieldDecorCommands()
    {
        // Every call in this class passes twelve arguments in the same positions: a string first,
        // a CadCommandHandlerKind second, a string third, an optional string list fourth, optional
        // strings fifth to seventh, an optional CadToolKind eighth, an optional string ninth, two
        // booleans and a final null. Here the sixth argument repeats the first, a pattern used by
        // many entries below.
        Register(new CadCommandInfo(GetString4679(), CadCommandHandlerKind.LegacyPlaceholder, GetString16984(), null, GetString16985(), GetString4679(), null, null, null, true, true, null));
        // The list argument is an ArrayReadOnlyList built from a collection expression; entries
        // with a single extra string use SingleItemList instead. This entry also sets the seventh
        // argument, which only three entries in this group do, the others being in
        // RegisterSystemCommands.
        Register(new CadCommandInfo(GetString4681(), CadCommandHandlerKind.LegacyPlaceholder, GetString16986(), new ArrayReadOnlyList<string>([GetString16987(), GetString16988()]), GetString16989(), GetString4681(), GetString16990(), null, null, true, true, null));
        // Only the first, second, third and fifth arguments carry values besides the fixed
        // booleans.
        Register(new CadCommandInfo(GetString4682(), CadCommandHandlerKind.LegacyPlaceholder, GetString16991(), null, GetString16992(), null, null, null, null, true, true, null));
        // Another of the few entries with a seventh argument; its sixth repeats the first, as
        // above.
        Register(new CadCommandInfo(GetString4683(), CadCommandHandlerKind.LegacyPlaceholder, GetString16993(), null, GetString16994(), GetString4683(), GetString16995(), null, null, true, true, null));
        // The list holds the same string as the first argument. If AllNames includes both, the
        // second offer of that string reaches TryAdd after the first has already mapped it to this
        // entry, so it changes nothing.
        Register(new CadCommandInfo(GetString4684(), CadCommandHandlerKind.LegacyPlaceholder, GetString16996(), new SingleItemList<string>(GetString4684()), GetString16997(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString4686(), CadCommandHandlerKind.LegacyPlaceholder, GetString16998(), new SingleItemList<string>(GetString16999()), GetString17000(), null, null, null, null, true, true, null));
        // A minimal entry: only the first three arguments and the two booleans are given.
        Register(new CadCommandInfo(GetString8790(), CadCommandHandlerKind.LegacyPlaceholder, GetString17001(), null, null, null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString8792(), CadCommandHandlerKind.LegacyPlaceholder, GetString17002(), null, null, null, null, null, null, true, true, null));
        // Sets the list, fifth and sixth arguments, with the sixth repeating the first.
        Register(new CadCommandInfo(GetString4688(), CadCommandHandlerKind.LegacyPlaceholder, GetString17003(), new SingleItemList<string>(GetString17004()), GetString17005(), GetString4688(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString4690(), CadCommandHandlerKind.LegacyPlaceholder, GetString17006(), new SingleItemList<string>(GetString17007()), GetString17008(), GetString4690(), null, null, null, true, true, null));
        // Start of three entries that pass a third and fifth argument but no list and no sixth
        // argument.
        Register(new CadCommandInfo(GetString16700(), CadCommandHandlerKind.LegacyPlaceholder, GetString17009(), null, GetString17010(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16701(), CadCommandHandlerKind.LegacyPlaceholder, GetString17011(), null, GetString17012(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16702(), CadCommandHandlerKind.LegacyPlaceholder, GetString17013(), null, GetString17014(), null, null, null, null, true, true, null));
        // One of the fullest entries in the group: list, fifth, sixth and seventh arguments are
        // all set.
        Register(new CadCommandInfo(GetString4692(), CadCommandHandlerKind.LegacyPlaceholder, GetString17015(), new SingleItemList<string>(GetString16703()), GetString17016(), GetString4692(), GetString4693(), null, null, true, true, null));
        // Two list strings, no sixth argument.
        Register(new CadCommandInfo(GetString4697(), CadCommandHandlerKind.LegacyPlaceholder, GetString17017(), new ArrayReadOnlyList<string>([GetString16704(), GetString16705()]), GetString17018(), null, null, null, null, true, true, null));
        // Start of a run of entries with no fifth argument; some of them still pass a list.
        Register(new CadCommandInfo(GetString16706(), CadCommandHandlerKind.LegacyPlaceholder, GetString17019(), null, null, null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16708(), CadCommandHandlerKind.LegacyPlaceholder, GetString17020(), null, null, null, null, null, null, true, true, null));
        // A list but no fifth or sixth argument.
        Register(new CadCommandInfo(GetString16711(), CadCommandHandlerKind.LegacyPlaceholder, GetString17021(), new SingleItemList<string>(GetString16712()), null, null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16709(), CadCommandHandlerKind.LegacyPlaceholder, GetString17022(), new SingleItemList<string>(GetString16710()), null, null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16713(), CadCommandHandlerKind.LegacyPlaceholder, GetString17023(), null, null, null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16707(), CadCommandHandlerKind.LegacyPlaceholder, GetString17024(), null, null, null, null, null, null, true, true, null));
        // The eleventh argument is false here and on the next entry only; every other entry in
        // this group passes true. Its three-item list is the longest in the group.
        Register(new CadCommandInfo(GetString4698(), CadCommandHandlerKind.LegacyPlaceholder, GetString17025(), new ArrayReadOnlyList<string>([GetString17026(), GetString17027(), GetString17028()]), GetString17029(), null, null, null, null, true, false, null));
        // Like the previous entry the eleventh argument is false, but this one also repeats the
        // first argument as the sixth.
        Register(new CadCommandInfo(GetString4675(), CadCommandHandlerKind.LegacyPlaceholder, GetString17030(), new ArrayReadOnlyList<string>([GetString16714(), GetString16715()]), GetString17031(), GetString4675(), null, null, null, true, false, null));
    }

    /// <summary>
    /// Registers 16 entries mixing Native, LegacyPlaceholder and FdToolsPlaceholder. Every
    /// FdToolsPlaceholder entry in the class sits in this group and each passes a ninth argument;
    /// no other entry in the class does. From the GetString16886 entry on, the tenth argument is
    /// false except on the GetString15471 entry.
    /// </summary>
    private void RegisterDrawingCommands()
    {
        // Native entry with one list string and a fifth argument.
        Register(new CadCommandInfo(GetString4723(), CadCommandHandlerKind.Native, GetString17032(), new SingleItemList<string>(GetString5556()), GetString17033(), null, null, null, null, true, true, null));
        // The four-item list ends with the first argument itself, and the sixth argument is a
        // different string from the first, unlike most entries that set it.
        Register(new CadCommandInfo(GetString4725(), CadCommandHandlerKind.LegacyPlaceholder, GetString17034(), new ArrayReadOnlyList<string>([GetString8799(), GetString17035(), GetString17036(), GetString4725()]), GetString17037(), GetString17038(), null, null, null, true, true, null));
        // First FdToolsPlaceholder entry. The ninth argument is a string distinct from the first;
        // the next three entries follow the same shape.
        Register(new CadCommandInfo(GetString16894(), CadCommandHandlerKind.FdToolsPlaceholder, GetString17039(), new SingleItemList<string>(GetString17040()), GetString17041(), null, null, null, GetString17042(), true, true, null));
        Register(new CadCommandInfo(GetString16898(), CadCommandHandlerKind.FdToolsPlaceholder, GetString17043(), new SingleItemList<string>(GetString17044()), GetString17045(), null, null, null, GetString17046(), true, true, null));
        Register(new CadCommandInfo(GetString4727(), CadCommandHandlerKind.FdToolsPlaceholder, GetString17047(), new SingleItemList<string>(GetString17048()), GetString17049(), null, null, null, GetString17050(), true, true, null));
        Register(new CadCommandInfo(GetString4729(), CadCommandHandlerKind.FdToolsPlaceholder, GetString17051(), new SingleItemList<string>(GetString17052()), GetString17053(), null, null, null, GetString17054(), true, true, null));
        // Same shape as the entries above, except that the ninth argument repeats the first.
        Register(new CadCommandInfo(GetString4731(), CadCommandHandlerKind.FdToolsPlaceholder, GetString17055(), new SingleItemList<string>(GetString17056()), GetString17057(), null, null, null, GetString4731(), true, true, null));
        // The tenth argument turns false from this entry on, while the eleventh stays true.
        Register(new CadCommandInfo(GetString16886(), CadCommandHandlerKind.FdToolsPlaceholder, GetString17058(), new SingleItemList<string>(GetString17059()), GetString17060(), null, null, null, GetString17061(), false, true, null));
        // Native entry with only the first three arguments and the two booleans.
        Register(new CadCommandInfo(GetString16885(), CadCommandHandlerKind.Native, GetString17062(), null, null, null, null, null, null, false, true, null));
        // The first argument is repeated as both the sixth and the ninth; no list is passed. The
        // next two entries share this shape.
        Register(new CadCommandInfo(GetString4504(), CadCommandHandlerKind.FdToolsPlaceholder, GetString17063(), null, GetString17064(), GetString4504(), null, null, GetString4504(), false, true, null));
        Register(new CadCommandInfo(GetString4506(), CadCommandHandlerKind.FdToolsPlaceholder, GetString17065(), null, GetString17066(), GetString4506(), null, null, GetString4506(), false, true, null));
        // Same as the two entries before but with a one-string list.
        Register(new CadCommandInfo(GetString4503(), CadCommandHandlerKind.FdToolsPlaceholder, GetString17067(), new SingleItemList<string>(GetString17068()), GetString17069(), GetString4503(), null, null, GetString4503(), false, true, null));
        // The one entry near the end of this group with the tenth argument true.
        Register(new CadCommandInfo(GetString15471(), CadCommandHandlerKind.LegacyPlaceholder, GetString17070(), new SingleItemList<string>(GetString16734()), GetString17071(), GetString15471(), null, null, null, true, true, null));
        // Registered again in RegisterEditCommands with the same first, fourth and fifth arguments
        // but a different third argument and true as the tenth. Because this group runs first,
        // this entry owns those names in the dictionary.
        Register(new CadCommandInfo(GetString4870(), CadCommandHandlerKind.LegacyPlaceholder, GetString17072(), new ArrayReadOnlyList<string>([GetString16880(), GetString16881()]), GetString17073(), GetString4870(), null, null, null, false, true, null));
        // FdToolsPlaceholder entry with no list and no fifth argument; the ninth argument is its
        // only optional value. The next entry has the same shape.
        Register(new CadCommandInfo(GetString17074(), CadCommandHandlerKind.FdToolsPlaceholder, GetString17075(), null, null, null, null, null, GetString17076(), false, true, null));
        Register(new CadCommandInfo(GetString17077(), CadCommandHandlerKind.FdToolsPlaceholder, GetString17078(), null, null, null, null, null, GetString17079(), false, true, null));
    }

    /// <summary>
    /// Type-set commands. All are Native, and each passes a CadToolKind as the input kind.
    /// </summary>
    private void RegisterTypeSetCommands()
    {
        // Only the first four entries of this group set a sixth argument, each repeating the
        // first.
        Register(new CadCommandInfo(GetString4834(), CadCommandHandlerKind.Native, GetString17080(), new SingleItemList<string>(GetString5323()), GetString17081(), GetString4834(), null, CadToolKind.Time, null, true, true, null));
        Register(new CadCommandInfo(GetString4835(), CadCommandHandlerKind.Native, GetString17082(), new ArrayReadOnlyList<string>([GetString5604(), GetString17083()]), GetString17084(), GetString4835(), null, CadToolKind.Boolean, null, true, true, null));
        Register(new CadCommandInfo(GetString4836(), CadCommandHandlerKind.Native, GetString17085(), new SingleItemList<string>(GetString5325()), GetString17086(), GetString4836(), null, CadToolKind.Choice, null, true, true, null));
        Register(new CadCommandInfo(GetString4838(), CadCommandHandlerKind.Native, GetString17087(), new ArrayReadOnlyList<string>([GetString17088(), GetString17089()]), GetString17090(), GetString4838(), null, CadToolKind.Email, null, true, true, null));
        // From here to the end of the group the sixth argument is null.
        Register(new CadCommandInfo(GetString4840(), CadCommandHandlerKind.Native, GetString17091(), new SingleItemList<string>(GetString17092()), GetString17093(), null, null, CadToolKind.Phone, null, true, true, null));
        Register(new CadCommandInfo(GetString4841(), CadCommandHandlerKind.Native, GetString17094(), new SingleItemList<string>(GetString5549()), GetString17095(), null, null, CadToolKind.Password, null, true, true, null));
        Register(new CadCommandInfo(GetString4843(), CadCommandHandlerKind.Native, GetString17096(), new SingleItemList<string>(GetString17097()), GetString17098(), null, null, CadToolKind.Multiline, null, true, true, null));
        Register(new CadCommandInfo(GetString4844(), CadCommandHandlerKind.Native, GetString17099(), new SingleItemList<string>(GetString17100()), GetString17101(), null, null, CadToolKind.Readonly, null, true, true, null));
        // The list string comes from GetShortString1819, a different getter from the GetString
        // family used by its neighbours; Register treats it the same way.
        Register(new CadCommandInfo(GetString4848(), CadCommandHandlerKind.Native, GetString17102(), new SingleItemList<string>(GetShortString1819()), GetString17103(), null, null, CadToolKind.Hidden, null, true, true, null));
        Register(new CadCommandInfo(GetString4850(), CadCommandHandlerKind.Native, GetString17104(), new ArrayReadOnlyList<string>([GetString17105(), GetString17106()]), GetString17107(), null, null, CadToolKind.Url, null, true, true, null));
        Register(new CadCommandInfo(GetString4857(), CadCommandHandlerKind.Native, GetString17108(), new SingleItemList<string>(GetString17109()), GetString17110(), null, null, CadToolKind.Required, null, true, true, null));
        Register(new CadCommandInfo(GetString4859(), CadCommandHandlerKind.Native, GetString17111(), new SingleItemList<string>(GetString17112()), GetString17113(), null, null, CadToolKind.Optional, null, true, true, null));
        Register(new CadCommandInfo(GetString4861(), CadCommandHandlerKind.Native, GetString17114(), new SingleItemList<string>(GetString17115()), GetString17116(), null, null, CadToolKind.Default, null, true, true, null));
        // The one entry in this group with no list argument.
        Register(new CadCommandInfo(GetString4863(), CadCommandHandlerKind.Native, GetString17117(), null, GetString17118(), null, null, CadToolKind.Custom, null, true, true, null));
        Register(new CadCommandInfo(GetString4865(), CadCommandHandlerKind.Native, GetString17119(), new SingleItemList<string>(GetString17120()), GetString17121(), null, null, CadToolKind.Other, null, true, true, null));
        // CadToolKind.Extra is passed again by two entries in RegisterAreaCommands and one in
        // RegisterProjectSupplementalCommands, so a CadToolKind value does not identify a single
        // entry.
        Register(new CadCommandInfo(GetString4866(), CadCommandHandlerKind.Native, GetString17122(), new ArrayReadOnlyList<string>([GetString5544(), GetString17123()]), GetString17124(), null, null, CadToolKind.Extra, null, true, true, null));
        Register(new CadCommandInfo(GetString4868(), CadCommandHandlerKind.Native, GetString17125(), new SingleItemList<string>(GetString17126()), GetString17127(), null, null, CadToolKind.Reserved, null, true, true, null));
        // This entry and the next both use CadToolKind.Deprecated. They differ in name,
        // handler and alias.
        Register(new CadCommandInfo(GetString4872(), CadCommandHandlerKind.Native, GetString17128(), new SingleItemList<string>(GetString5558()), GetString17129(), null, null, CadToolKind.Deprecated, null, true, true, null));
        Register(new CadCommandInfo(GetString4874(), CadCommandHandlerKind.Native, GetString17130(), new SingleItemList<string>(GetString5547()), GetString17131(), null, null, CadToolKind.Deprecated, null, true, true, null));
    }

    /// <summary>
    /// Registers 27 LegacyPlaceholder entries. Several pass a CadToolKind (Extra, Boolean, Email,
    /// Revert), which shows that the eighth argument is not limited to Native entries.
    /// </summary>
    private void RegisterAreaCommands()
    {
        // Most entries in this group repeat the first argument as the sixth, as here.
        Register(new CadCommandInfo(GetString5117(), CadCommandHandlerKind.LegacyPlaceholder, GetString17132(), new SingleItemList<string>(GetString13515()), GetString17133(), GetString5117(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5119(), CadCommandHandlerKind.LegacyPlaceholder, GetString17134(), new SingleItemList<string>(GetString16759()), GetString17135(), GetString5119(), null, null, null, true, true, null));
        // The first argument comes from GetShortString855, is repeated as the sixth, and there is
        // no fifth argument. The next entry has the same shape.
        Register(new CadCommandInfo(GetShortString855(), CadCommandHandlerKind.LegacyPlaceholder, GetString17136(), new SingleItemList<string>(GetString16771()), null, GetShortString855(), null, null, null, true, true, null));
        // The third argument GetString17137 is passed again by four later entries in this group;
        // nothing in this class compares third arguments.
        Register(new CadCommandInfo(GetString16846(), CadCommandHandlerKind.LegacyPlaceholder, GetString17137(), new SingleItemList<string>(GetString16848()), null, GetString16846(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5121(), CadCommandHandlerKind.LegacyPlaceholder, GetString17138(), new SingleItemList<string>(GetString13287()), GetString17139(), GetString5121(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5123(), CadCommandHandlerKind.LegacyPlaceholder, GetString17140(), new SingleItemList<string>(GetString16849()), GetString17141(), GetString5123(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5125(), CadCommandHandlerKind.LegacyPlaceholder, GetString17142(), null, GetString17143(), GetString5125(), null, null, null, true, true, null));
        // CadToolKind.Extra, which the next entry and entries in other groups also use.
        Register(new CadCommandInfo(GetString5127(), CadCommandHandlerKind.LegacyPlaceholder, GetString17144(), new SingleItemList<string>(GetString16850()), GetString17145(), GetString5127(), null, CadToolKind.Extra, null, true, true, null));
        Register(new CadCommandInfo(GetShortString1268(), CadCommandHandlerKind.LegacyPlaceholder, GetString17146(), new SingleItemList<string>(GetString16774()), GetString17147(), GetShortString1268(), null, CadToolKind.Extra, null, true, true, null));
        // CadToolKind.Boolean, which RegisterTypeSetCommands and a later entry in this group also
        // use.
        Register(new CadCommandInfo(GetString5130(), CadCommandHandlerKind.LegacyPlaceholder, GetString17148(), null, GetString17149(), GetString5130(), null, CadToolKind.Boolean, null, true, true, null));
        Register(new CadCommandInfo(GetString5132(), CadCommandHandlerKind.LegacyPlaceholder, GetString17150(), new SingleItemList<string>(GetString16851()), GetString17151(), GetString5132(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5134(), CadCommandHandlerKind.LegacyPlaceholder, GetString17152(), null, GetString17153(), GetString5134(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5136(), CadCommandHandlerKind.LegacyPlaceholder, GetString17154(), new SingleItemList<string>(GetString17155()), GetString17156(), GetString5136(), null, null, null, true, true, null));
        // Reuses GetString17137 as its third argument but, unlike the earlier entry with it, sets
        // no sixth argument.
        Register(new CadCommandInfo(GetString16852(), CadCommandHandlerKind.LegacyPlaceholder, GetString17137(), null, GetString17157(), null, null, null, null, true, true, null));
        // CadToolKind.Email, which RegisterTypeSetCommands also uses.
        Register(new CadCommandInfo(GetString5253(), CadCommandHandlerKind.LegacyPlaceholder, GetString17158(), new SingleItemList<string>(GetString16854()), GetString17159(), GetString5253(), null, CadToolKind.Email, null, true, true, null));
        // Start of three entries that reuse GetString17137 and set no sixth argument.
        Register(new CadCommandInfo(GetString16855(), CadCommandHandlerKind.LegacyPlaceholder, GetString17137(), new SingleItemList<string>(GetString11870()), GetString17160(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16857(), CadCommandHandlerKind.LegacyPlaceholder, GetString17137(), new SingleItemList<string>(GetString16859()), GetString17161(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16860(), CadCommandHandlerKind.LegacyPlaceholder, GetString17137(), null, GetString17162(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5259(), CadCommandHandlerKind.LegacyPlaceholder, GetString17163(), new SingleItemList<string>(GetString17164()), GetString17165(), GetString5259(), null, null, null, true, true, null));
        // Two consecutive minimal entries with only the first three arguments and the booleans.
        Register(new CadCommandInfo(GetString11533(), CadCommandHandlerKind.LegacyPlaceholder, GetString17166(), null, null, null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString11504(), CadCommandHandlerKind.LegacyPlaceholder, GetString17167(), null, null, null, null, null, null, true, true, null));
        // Its list string GetString17169 is also in a RegisterBlockLibraryCommands entry's list;
        // since this group runs first, this entry is first to offer it.
        Register(new CadCommandInfo(GetString5255(), CadCommandHandlerKind.LegacyPlaceholder, GetString17168(), new SingleItemList<string>(GetString17169()), GetString17170(), GetString5255(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5257(), CadCommandHandlerKind.LegacyPlaceholder, GetString17171(), null, GetString17172(), GetString5257(), null, null, null, true, true, null));
        // CadToolKind.Revert appears only on this entry.
        Register(new CadCommandInfo(GetString5137(), CadCommandHandlerKind.LegacyPlaceholder, GetString17173(), null, GetString17174(), GetString5137(), null, CadToolKind.Revert, null, true, true, null));
        // The first argument comes from GetShortString210 and is repeated as the sixth;
        // CadToolKind.Boolean again.
        Register(new CadCommandInfo(GetShortString210(), CadCommandHandlerKind.LegacyPlaceholder, GetString17175(), new SingleItemList<string>(GetString14507()), GetString17176(), GetShortString210(), null, CadToolKind.Boolean, null, true, true, null));
        // Two list strings and no sixth argument, the only such entry near the end of the group.
        Register(new CadCommandInfo(GetString5140(), CadCommandHandlerKind.LegacyPlaceholder, GetString17177(), new ArrayReadOnlyList<string>([GetString16776(), GetString16777()]), GetString17178(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5142(), CadCommandHandlerKind.LegacyPlaceholder, GetString17179(), new SingleItemList<string>(GetString8834()), GetString17180(), GetString5142(), null, null, null, true, true, null));
    }

    /// <summary>
    /// Registers 19 LegacyPlaceholder entries; none passes a CadToolKind and all pass true for both
    /// booleans.
    /// </summary>
    private void RegisterSymbolCommands()
    {
        // Has a list and fifth argument but no sixth; most later entries in the group add a sixth
        // equal to the first.
        Register(new CadCommandInfo(GetString5145(), CadCommandHandlerKind.LegacyPlaceholder, GetString17181(), new SingleItemList<string>(GetString13248()), GetString17182(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5147(), CadCommandHandlerKind.LegacyPlaceholder, GetString15531(), null, GetString17183(), GetString5147(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5149(), CadCommandHandlerKind.LegacyPlaceholder, GetString17184(), new SingleItemList<string>(GetString16862()), GetString17185(), GetString5149(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5151(), CadCommandHandlerKind.LegacyPlaceholder, GetString17186(), null, GetString17187(), GetString5151(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5153(), CadCommandHandlerKind.LegacyPlaceholder, GetString17188(), new SingleItemList<string>(GetString16863()), GetString17189(), GetString5153(), null, null, null, true, true, null));
        // A first argument from the GetString17190 getter with a list but no sixth argument.
        Register(new CadCommandInfo(GetString17190(), CadCommandHandlerKind.LegacyPlaceholder, GetString17191(), new SingleItemList<string>(GetString17192()), GetString17193(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5155(), CadCommandHandlerKind.LegacyPlaceholder, GetString17194(), null, GetString17195(), GetString5155(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5157(), CadCommandHandlerKind.LegacyPlaceholder, GetString17196(), null, GetString17197(), GetString5157(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5159(), CadCommandHandlerKind.LegacyPlaceholder, GetString17198(), new SingleItemList<string>(GetString17199()), GetString17200(), GetString5159(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5161(), CadCommandHandlerKind.LegacyPlaceholder, GetString17201(), new SingleItemList<string>(GetString16864()), GetString17202(), GetString5161(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5163(), CadCommandHandlerKind.LegacyPlaceholder, GetString17203(), new SingleItemList<string>(GetString16865()), GetString17204(), GetString5163(), null, null, null, true, true, null));
        // Another entry without a sixth argument, though it passes a list.
        Register(new CadCommandInfo(GetString5165(), CadCommandHandlerKind.LegacyPlaceholder, GetString17205(), new SingleItemList<string>(GetString13124()), GetString17206(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5167(), CadCommandHandlerKind.LegacyPlaceholder, GetString17207(), new SingleItemList<string>(GetString11196()), GetString17208(), GetString5167(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5169(), CadCommandHandlerKind.LegacyPlaceholder, GetString17209(), null, GetString17210(), GetString5169(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5171(), CadCommandHandlerKind.LegacyPlaceholder, GetString17211(), new SingleItemList<string>(GetString15496()), GetString17212(), GetString5171(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5173(), CadCommandHandlerKind.LegacyPlaceholder, GetString17213(), new SingleItemList<string>(GetString10407()), GetString17214(), GetString5173(), null, null, null, true, true, null));
        // The group's only two-item list; the sixth argument repeats the first.
        Register(new CadCommandInfo(GetString16866(), CadCommandHandlerKind.LegacyPlaceholder, GetString17215(), new ArrayReadOnlyList<string>([GetString16867(), GetString16868()]), GetString17216(), GetString16866(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5175(), CadCommandHandlerKind.LegacyPlaceholder, GetString17217(), new SingleItemList<string>(GetString16773()), GetString17218(), GetString5175(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5177(), CadCommandHandlerKind.LegacyPlaceholder, GetString17219(), new SingleItemList<string>(GetString15512()), GetString17220(), GetString5177(), null, null, null, true, true, null));
    }

    /// <summary>
    /// Block-library commands. All are Native with a CadToolKind input kind.
    /// </summary>
    private void RegisterBlockLibraryCommands()
    {
        // Three list strings and the first argument repeated as the sixth, the longest list in
        // this group.
        Register(new CadCommandInfo(GetString4407(), CadCommandHandlerKind.Native, GetString17221(), new ArrayReadOnlyList<string>([GetString3445(), GetString5636(), GetString17222()]), GetString17223(), GetString4407(), null, CadToolKind.Advanced, null, true, true, null));
        // Repeats the first argument as the sixth; after the next entry only two more entries in
        // the group do so.
        Register(new CadCommandInfo(GetString4879(), CadCommandHandlerKind.Native, GetString17224(), new SingleItemList<string>(GetString5559()), GetString17225(), GetString4879(), null, CadToolKind.Path, null, true, true, null));
        Register(new CadCommandInfo(GetString4877(), CadCommandHandlerKind.Native, GetString17226(), new ArrayReadOnlyList<string>([GetString17227(), GetString15973()]), GetString17228(), null, null, CadToolKind.Color, null, true, true, null));
        Register(new CadCommandInfo(GetString4881(), CadCommandHandlerKind.Native, GetString17229(), new SingleItemList<string>(GetString17230()), GetString17231(), null, null, CadToolKind.Font, null, true, true, null));
        // Its list string GetString17169 is also in a RegisterAreaCommands entry's list; that
        // group runs first, so this entry is the later one to offer it.
        Register(new CadCommandInfo(GetString4882(), CadCommandHandlerKind.Native, GetString17232(), new SingleItemList<string>(GetString17169()), GetString17233(), null, null, CadToolKind.Range, null, true, true, null));
        Register(new CadCommandInfo(GetString4884(), CadCommandHandlerKind.Native, GetString17234(), new SingleItemList<string>(GetString17235()), GetString17236(), null, null, CadToolKind.Finish, null, true, true, null));
        Register(new CadCommandInfo(GetString4886(), CadCommandHandlerKind.Native, GetString17237(), new SingleItemList<string>(GetString4487()), GetString17238(), null, null, CadToolKind.Basic, null, true, true, null));
        Register(new CadCommandInfo(GetString4888(), CadCommandHandlerKind.Native, GetString17239(), new SingleItemList<string>(GetString17240()), GetString17241(), null, null, CadToolKind.Primary, null, true, true, null));
        Register(new CadCommandInfo(GetString4890(), CadCommandHandlerKind.Native, GetString17242(), new SingleItemList<string>(GetString17243()), GetString17244(), null, null, CadToolKind.Secondary, null, true, true, null));
        Register(new CadCommandInfo(GetString4892(), CadCommandHandlerKind.Native, GetString17245(), new SingleItemList<string>(GetString5331()), GetString17246(), null, null, CadToolKind.Left, null, true, true, null));
        Register(new CadCommandInfo(GetString4893(), CadCommandHandlerKind.Native, GetString17247(), new SingleItemList<string>(GetString17248()), GetString17249(), null, null, CadToolKind.Right, null, true, true, null));
        Register(new CadCommandInfo(GetString4895(), CadCommandHandlerKind.Native, GetString17250(), new SingleItemList<string>(GetString5329()), GetString17251(), null, null, CadToolKind.Tertiary, null, true, true, null));
        // CadToolKind.Quaternary is also passed by an entry in
        // RegisterProjectSupplementalCommands.
        Register(new CadCommandInfo(GetString4897(), CadCommandHandlerKind.Native, GetString17252(), new SingleItemList<string>(GetString5417()), GetString17253(), null, null, CadToolKind.Quaternary, null, true, true, null));
        // One of the few entries in this group whose sixth argument repeats the first.
        Register(new CadCommandInfo(GetString17254(), CadCommandHandlerKind.Native, GetString17255(), new SingleItemList<string>(GetString17256()), GetString17257(), GetString17254(), null, CadToolKind.Start, null, true, true, null));
        // Its list string GetString5550 also appears in a RegisterEditCommands entry's list; this
        // group runs earlier, so this entry is first to offer it.
        Register(new CadCommandInfo(GetString4901(), CadCommandHandlerKind.Native, GetString17258(), new SingleItemList<string>(GetString5550()), GetString17259(), null, null, CadToolKind.Top, null, true, true, null));
        Register(new CadCommandInfo(GetString4903(), CadCommandHandlerKind.Native, GetString17260(), new SingleItemList<string>(GetString3134()), GetString17261(), null, null, CadToolKind.Bottom, null, true, true, null));
        Register(new CadCommandInfo(GetString4905(), CadCommandHandlerKind.Native, GetString17262(), new SingleItemList<string>(GetString17263()), GetString17264(), null, null, CadToolKind.Center, null, true, true, null));
        // No list argument; the same holds for the Small entry below.
        Register(new CadCommandInfo(GetString4907(), CadCommandHandlerKind.Native, GetString17265(), null, GetString17266(), null, null, CadToolKind.Middle, null, true, true, null));
        Register(new CadCommandInfo(GetString4909(), CadCommandHandlerKind.Native, GetString17267(), new SingleItemList<string>(GetString17268()), GetString17269(), null, null, CadToolKind.Narrow, null, true, true, null));
        Register(new CadCommandInfo(GetString4911(), CadCommandHandlerKind.Native, GetString17270(), null, GetString17271(), null, null, CadToolKind.Small, null, true, true, null));
        Register(new CadCommandInfo(GetString4913(), CadCommandHandlerKind.Native, GetString17272(), new SingleItemList<string>(GetString17273()), GetString17274(), null, null, CadToolKind.Large, null, true, true, null));
        // Two list strings with the first argument repeated as the sixth.
        Register(new CadCommandInfo(GetString17275(), CadCommandHandlerKind.Native, GetString17276(), new ArrayReadOnlyList<string>([GetString17277(), GetString17278()]), GetString17279(), GetString17275(), null, CadToolKind.Light, null, true, true, null));
        Register(new CadCommandInfo(GetString4915(), CadCommandHandlerKind.Native, GetString17280(), new SingleItemList<string>(GetString17281()), GetString17282(), null, null, CadToolKind.Dark, null, true, true, null));
        // Three list strings, the other long list in this group.
        Register(new CadCommandInfo(GetString4916(), CadCommandHandlerKind.Native, GetString17283(), new ArrayReadOnlyList<string>([GetString17284(), GetString17285(), GetString17286()]), GetString17287(), null, null, CadToolKind.Legacy, null, true, true, null));
        // The last entry passes CadToolKind.Unknown and two list strings.
        Register(new CadCommandInfo(GetString4899(), CadCommandHandlerKind.Native, GetString17288(), new ArrayReadOnlyList<string>([GetString17289(), GetString17290()]), GetString17291(), null, null, CadToolKind.Unknown, null, true, true, null));
    }

    /// <summary>
    /// Registers six LegacyPlaceholder entries with no CadToolKind and both booleans true.
    /// </summary>
    private void RegisterMarkupTaggingCommands()
    {
        // The five-item list starts with GetString5755, which is also passed as the sixth argument
        // instead of the first argument.
        Register(new CadCommandInfo(GetString16908(), CadCommandHandlerKind.LegacyPlaceholder, GetString17292(), new ArrayReadOnlyList<string>([GetString5755(), GetString17293(), GetString17294(), GetString17295(), GetString17296()]), GetString17297(), GetString5755(), null, null, null, true, true, null));
        // From here on the entries set no sixth argument.
        Register(new CadCommandInfo(GetString16721(), CadCommandHandlerKind.LegacyPlaceholder, GetString17298(), new SingleItemList<string>(GetString16722()), GetString17299(), null, null, null, null, true, true, null));
        // Three entries in a row with no list, differing only in their string arguments.
        Register(new CadCommandInfo(GetString16723(), CadCommandHandlerKind.LegacyPlaceholder, GetString17300(), null, GetString17301(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16724(), CadCommandHandlerKind.LegacyPlaceholder, GetString17302(), null, GetString17303(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16725(), CadCommandHandlerKind.LegacyPlaceholder, GetString17304(), null, GetString17305(), null, null, null, null, true, true, null));
        // Three list strings and no sixth argument.
        Register(new CadCommandInfo(GetString16726(), CadCommandHandlerKind.LegacyPlaceholder, GetString17306(), new ArrayReadOnlyList<string>([GetString16727(), GetString16728(), GetString16729()]), GetString17307(), null, null, null, null, true, true, null));
    }

    private void RegisterToolsCommands()
    {
        // Registers 29 entries. All except the GetString16719 entry pass a CadToolKind, and the
        // Native ones sit together near the end around one LegacyPlaceholder entry. This first
        // entry takes its first argument from GetShortString2340 and repeats it as the sixth.
        Register(new CadCommandInfo(GetShortString2340(), CadCommandHandlerKind.LegacyPlaceholder, GetString17308(), new SingleItemList<string>(GetString15545()), GetString17309(), GetShortString2340(), null, CadToolKind.Toggle, null, true, true, null));
        Register(new CadCommandInfo(GetShortString2341(), CadCommandHandlerKind.LegacyPlaceholder, GetString17310(), new SingleItemList<string>(GetString16740()), GetString17311(), GetShortString2341(), null, CadToolKind.Enable, null, true, true, null));
        Register(new CadCommandInfo(GetString5069(), CadCommandHandlerKind.LegacyPlaceholder, GetString17312(), new SingleItemList<string>(GetString16748()), GetString17313(), GetString5069(), null, CadToolKind.Disable, null, true, true, null));
        Register(new CadCommandInfo(GetString5071(), CadCommandHandlerKind.LegacyPlaceholder, GetString17314(), new SingleItemList<string>(GetString16749()), GetString17315(), GetString5071(), null, CadToolKind.Select, null, true, true, null));
        // No list argument; the CadToolKind and repeated first argument are set as on its
        // neighbours.
        Register(new CadCommandInfo(GetString5072(), CadCommandHandlerKind.LegacyPlaceholder, GetString17316(), null, GetString17317(), GetString5072(), null, CadToolKind.Deselect, null, true, true, null));
        // No fifth argument here, and none on the Sort entry either; the other entries in this
        // group set one.
        Register(new CadCommandInfo(GetString16746(), CadCommandHandlerKind.LegacyPlaceholder, GetString17318(), null, null, GetString16746(), null, CadToolKind.Group2, null, true, true, null));
        Register(new CadCommandInfo(GetString5073(), CadCommandHandlerKind.LegacyPlaceholder, GetString17319(), null, GetString17320(), GetString5073(), null, CadToolKind.Ungroup, null, true, true, null));
        Register(new CadCommandInfo(GetString5075(), CadCommandHandlerKind.LegacyPlaceholder, GetString17321(), null, GetString17322(), GetString5075(), null, CadToolKind.Align, null, true, true, null));
        Register(new CadCommandInfo(GetString5077(), CadCommandHandlerKind.LegacyPlaceholder, GetString17323(), null, GetString17324(), GetString5077(), null, CadToolKind.Distribute, null, true, true, null));
        // Another entry with no fifth argument.
        Register(new CadCommandInfo(GetString16737(), CadCommandHandlerKind.LegacyPlaceholder, GetString17325(), null, null, GetString16737(), null, CadToolKind.Sort, null, true, true, null));
        Register(new CadCommandInfo(GetString5079(), CadCommandHandlerKind.LegacyPlaceholder, GetString17326(), new SingleItemList<string>(GetString16742()), GetString17327(), GetString5079(), null, CadToolKind.Filter, null, true, true, null));
        Register(new CadCommandInfo(GetString5081(), CadCommandHandlerKind.LegacyPlaceholder, GetString17328(), new SingleItemList<string>(GetString16750()), GetString17329(), GetString5081(), null, CadToolKind.Search, null, true, true, null));
        Register(new CadCommandInfo(GetString5083(), CadCommandHandlerKind.LegacyPlaceholder, GetString17330(), new SingleItemList<string>(GetString16738()), GetString17331(), GetString5083(), null, CadToolKind.Merge, null, true, true, null));
        Register(new CadCommandInfo(GetString5085(), CadCommandHandlerKind.LegacyPlaceholder, GetString17332(), new SingleItemList<string>(GetString16739()), GetString17333(), GetString5085(), null, CadToolKind.Split, null, true, true, null));
        Register(new CadCommandInfo(GetString5087(), CadCommandHandlerKind.LegacyPlaceholder, GetString17334(), new SingleItemList<string>(GetString16741()), GetString17335(), GetString5087(), null, CadToolKind.Insert, null, true, true, null));
        Register(new CadCommandInfo(GetString5091(), CadCommandHandlerKind.LegacyPlaceholder, GetString17336(), new SingleItemList<string>(GetString16743()), GetString17337(), GetString5091(), null, CadToolKind.Append, null, true, true, null));
        Register(new CadCommandInfo(GetString5093(), CadCommandHandlerKind.LegacyPlaceholder, GetString17338(), new SingleItemList<string>(GetString16744()), GetString17339(), GetString5093(), null, CadToolKind.Prepend, null, true, true, null));
        Register(new CadCommandInfo(GetString5095(), CadCommandHandlerKind.LegacyPlaceholder, GetString17340(), new SingleItemList<string>(GetString16745()), GetString17341(), GetString5095(), null, CadToolKind.Remove, null, true, true, null));
        Register(new CadCommandInfo(GetString5097(), CadCommandHandlerKind.LegacyPlaceholder, GetString17342(), new SingleItemList<string>(GetString16747()), GetString17343(), GetString5097(), null, CadToolKind.Clear2, null, true, true, null));
        Register(new CadCommandInfo(GetString5098(), CadCommandHandlerKind.LegacyPlaceholder, GetString17344(), null, GetString17345(), GetString5098(), null, CadToolKind.Reset2, null, true, true, null));
        // First of the Native entries in this group, with two list strings.
        Register(new CadCommandInfo(GetString5100(), CadCommandHandlerKind.Native, GetString17346(), new ArrayReadOnlyList<string>([GetString17347(), GetString17348()]), GetString17349(), GetString5100(), null, CadToolKind.Apply, null, true, true, null));
        Register(new CadCommandInfo(GetString5102(), CadCommandHandlerKind.Native, GetString17350(), new SingleItemList<string>(GetString17351()), GetString17352(), GetString5102(), null, CadToolKind.Commit, null, true, true, null));
        Register(new CadCommandInfo(GetString5104(), CadCommandHandlerKind.Native, GetString17353(), new SingleItemList<string>(GetString17354()), GetString17355(), GetString5104(), null, CadToolKind.Rollback, null, true, true, null));
        // A LegacyPlaceholder entry among the Native ones, with two list strings and
        // CadToolKind.Validate.
        Register(new CadCommandInfo(GetString5106(), CadCommandHandlerKind.LegacyPlaceholder, GetString17356(), new ArrayReadOnlyList<string>([GetString16717(), GetString16718()]), GetString17357(), GetString5106(), null, CadToolKind.Validate, null, true, true, null));
        Register(new CadCommandInfo(GetString5108(), CadCommandHandlerKind.Native, GetString17358(), new SingleItemList<string>(GetString17359()), GetString17360(), GetString5108(), null, CadToolKind.Normalize, null, true, true, null));
        Register(new CadCommandInfo(GetString5110(), CadCommandHandlerKind.Native, GetString17361(), new SingleItemList<string>(GetString17362()), GetString17363(), GetString5110(), null, CadToolKind.Format, null, true, true, null));
        // Native entry without a list.
        Register(new CadCommandInfo(GetString5112(), CadCommandHandlerKind.Native, GetString17364(), null, GetString17365(), GetString5112(), null, CadToolKind.Parse, null, true, true, null));
        // The only entry in this group with no CadToolKind and the only one with the tenth
        // argument false.
        Register(new CadCommandInfo(GetString16719(), CadCommandHandlerKind.LegacyPlaceholder, GetString17366(), new SingleItemList<string>(GetString16720()), GetString17367(), GetString16719(), null, null, null, false, true, null));
        // The group ends with a LegacyPlaceholder entry passing CadToolKind.Encode.
        Register(new CadCommandInfo(GetString5114(), CadCommandHandlerKind.LegacyPlaceholder, GetString17368(), new SingleItemList<string>(GetString16716()), GetString17369(), GetString5114(), null, CadToolKind.Encode, null, true, true, null));
    }

    private void RegisterEditCommands()
    {
        // Registers 21 entries mixing Native and LegacyPlaceholder. This Native entry has no fifth
        // argument but repeats the first as the sixth, and its list string GetString5550 was
        // already offered by RegisterBlockLibraryCommands.
        Register(new CadCommandInfo(GetString8794(), CadCommandHandlerKind.Native, GetString17370(), new SingleItemList<string>(GetString5550()), null, GetString8794(), null, CadToolKind.Text, null, true, true, null));
        // Its list string GetString5548 also appears in a RegisterFdToolsCommands list, and that
        // group runs before this one.
        Register(new CadCommandInfo(GetString8797(), CadCommandHandlerKind.Native, GetString17371(), new SingleItemList<string>(GetString5548()), null, GetString8797(), null, CadToolKind.Date, null, true, true, null));
        // Start of LegacyPlaceholder entries with no CadToolKind.
        Register(new CadCommandInfo(GetString4929(), CadCommandHandlerKind.LegacyPlaceholder, GetString17372(), new SingleItemList<string>(GetString16733()), GetString17373(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString4924(), CadCommandHandlerKind.LegacyPlaceholder, GetString17374(), new ArrayReadOnlyList<string>([GetString16730(), GetString16731(), GetString16732()]), GetString17375(), null, null, null, null, true, true, null));
        // Repeats the first argument as the sixth, unlike its immediate neighbours.
        Register(new CadCommandInfo(GetString4695(), CadCommandHandlerKind.LegacyPlaceholder, GetString17376(), null, GetString17377(), GetString4695(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString4954(), CadCommandHandlerKind.LegacyPlaceholder, GetString17378(), null, GetString17379(), null, null, null, null, true, true, null));
        // The tenth argument is false here and on the next entry.
        Register(new CadCommandInfo(GetString4505(), CadCommandHandlerKind.LegacyPlaceholder, GetString17380(), null, GetString17381(), null, null, null, null, false, true, null));
        Register(new CadCommandInfo(GetString4507(), CadCommandHandlerKind.LegacyPlaceholder, GetString17382(), null, GetString17383(), null, null, null, null, false, true, null));
        // Native entry with no CadToolKind.
        Register(new CadCommandInfo(GetString4941(), CadCommandHandlerKind.Native, GetString17384(), new SingleItemList<string>(GetString17385()), GetString17386(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString4943(), CadCommandHandlerKind.LegacyPlaceholder, GetString17387(), new ArrayReadOnlyList<string>([GetString16735(), GetString16736()]), GetString17388(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString4951(), CadCommandHandlerKind.LegacyPlaceholder, GetString17389(), new ArrayReadOnlyList<string>([GetString16870(), GetString16871()]), GetString17390(), null, null, null, null, true, true, null));
        // The tenth argument is false again.
        Register(new CadCommandInfo(GetString4964(), CadCommandHandlerKind.LegacyPlaceholder, GetString17391(), new SingleItemList<string>(GetString16872()), GetString17392(), null, null, null, null, false, true, null));
        // Shares its first, fourth and fifth arguments with the GetString4870 entry of
        // RegisterDrawingCommands, which runs earlier and keeps those names in the dictionary.
        // This entry is still appended to Commands.
        Register(new CadCommandInfo(GetString4870(), CadCommandHandlerKind.LegacyPlaceholder, GetString17393(), new ArrayReadOnlyList<string>([GetString16880(), GetString16881()]), GetString17073(), GetString4870(), null, null, null, true, true, null));
        // Repeats the first argument as the sixth.
        Register(new CadCommandInfo(GetString4931(), CadCommandHandlerKind.LegacyPlaceholder, GetString17394(), new SingleItemList<string>(GetString16882()), GetString17395(), GetString4931(), null, null, null, true, true, null));
        // Two entries with neither list nor sixth argument.
        Register(new CadCommandInfo(GetString4933(), CadCommandHandlerKind.LegacyPlaceholder, GetString17396(), null, GetString17397(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString4935(), CadCommandHandlerKind.LegacyPlaceholder, GetString17398(), null, GetString17399(), null, null, null, null, true, true, null));
        // Repeats the first argument as the sixth, as does the next entry.
        Register(new CadCommandInfo(GetString4937(), CadCommandHandlerKind.LegacyPlaceholder, GetString17400(), null, GetString17401(), GetString4937(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString4939(), CadCommandHandlerKind.LegacyPlaceholder, GetString17402(), new SingleItemList<string>(GetString16883()), GetString17403(), GetString4939(), null, null, null, true, true, null));
        // The four-item list draws one string from CachedText12553 and the rest from GetString
        // getters. Its first list string, GetString5891, is passed as the sixth argument in place
        // of the first argument.
        Register(new CadCommandInfo(GetString4962(), CadCommandHandlerKind.LegacyPlaceholder, GetString17404(), new ArrayReadOnlyList<string>([GetString5891(), GetString17405(), CachedText12553(), GetString8821()]), GetString17406(), GetString5891(), null, null, null, true, true, null));
        // The group ends with two Native entries carrying CadToolKind values, Stack and Flow.
        Register(new CadCommandInfo(GetString4949(), CadCommandHandlerKind.Native, GetString17407(), new SingleItemList<string>(GetString17408()), GetString17409(), null, null, CadToolKind.Stack, null, true, true, null));
        Register(new CadCommandInfo(GetString4947(), CadCommandHandlerKind.Native, GetString17410(), new SingleItemList<string>(GetString17411()), GetString17412(), null, null, CadToolKind.Flow, null, true, true, null));
    }

    /// <summary>
    /// FD tools commands. They are mostly LegacyPlaceholder, with a Native run at the end carrying
    /// CadToolKind values.
    /// </summary>
    private void RegisterFdToolsCommands()
    {
        // First of the LegacyPlaceholder entries; the first three pass lists of three strings and
        // repeat the first argument as the sixth.
        Register(new CadCommandInfo(GetString4968(), CadCommandHandlerKind.LegacyPlaceholder, GetString17413(), new ArrayReadOnlyList<string>([GetString16754(), GetString16755(), GetString16756()]), GetString17414(), GetString4968(), null, null, null, true, true, null));
        // GetString5548 in this list also appears in a RegisterEditCommands list; this group runs
        // first, so this entry is first to offer it.
        Register(new CadCommandInfo(GetString4970(), CadCommandHandlerKind.LegacyPlaceholder, GetString17415(), new ArrayReadOnlyList<string>([GetString5548(), GetString16757(), GetString16758()]), GetString17416(), GetString4970(), null, null, null, true, true, null));
        // The six-item list, which includes GetString7272, is the longest list in the class.
        Register(new CadCommandInfo(GetString4972(), CadCommandHandlerKind.LegacyPlaceholder, GetString17417(), new ArrayReadOnlyList<string>([GetString16760(), GetString16761(), GetString16762(), GetString7272(), GetString16763(), GetString16764()]), GetString17418(), GetString4972(), null, null, null, true, true, null));
        // Three entries with no list but with the first argument repeated as the sixth.
        Register(new CadCommandInfo(GetString4974(), CadCommandHandlerKind.LegacyPlaceholder, GetString17419(), null, GetString17420(), GetString4974(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString4975(), CadCommandHandlerKind.LegacyPlaceholder, GetString17421(), null, GetString17422(), GetString4975(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString4977(), CadCommandHandlerKind.LegacyPlaceholder, GetString17423(), null, GetString17424(), GetString4977(), null, null, null, true, true, null));
        // Start of six entries with no sixth argument.
        Register(new CadCommandInfo(GetString5802(), CadCommandHandlerKind.LegacyPlaceholder, GetString17425(), new ArrayReadOnlyList<string>([GetString16765(), GetString16766()]), GetString17426(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5803(), CadCommandHandlerKind.LegacyPlaceholder, GetString17427(), new SingleItemList<string>(GetString16767()), GetString17428(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5805(), CadCommandHandlerKind.LegacyPlaceholder, GetString17429(), new SingleItemList<string>(GetString16768()), GetString17430(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16769(), CadCommandHandlerKind.LegacyPlaceholder, GetString17431(), new SingleItemList<string>(GetString5806()), GetString17432(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5807(), CadCommandHandlerKind.LegacyPlaceholder, GetString17433(), new SingleItemList<string>(GetString16770()), GetString17434(), null, null, null, null, true, true, null));
        // No list and no sixth argument.
        Register(new CadCommandInfo(GetString5808(), CadCommandHandlerKind.LegacyPlaceholder, GetString17435(), null, GetString17436(), null, null, null, null, true, true, null));
        // From here to the Native run every entry repeats the first argument as the sixth.
        Register(new CadCommandInfo(GetString4979(), CadCommandHandlerKind.LegacyPlaceholder, GetString17437(), null, GetString17438(), GetString4979(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString4981(), CadCommandHandlerKind.LegacyPlaceholder, GetString17439(), null, GetString17440(), GetString4981(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString4983(), CadCommandHandlerKind.LegacyPlaceholder, GetString17441(), null, GetString17442(), GetString4983(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString4985(), CadCommandHandlerKind.LegacyPlaceholder, GetString17443(), null, GetString17444(), GetString4985(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString4987(), CadCommandHandlerKind.LegacyPlaceholder, GetString17445(), null, GetString17446(), GetString4987(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString4989(), CadCommandHandlerKind.LegacyPlaceholder, GetString17447(), null, GetString17448(), GetString4989(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString4991(), CadCommandHandlerKind.LegacyPlaceholder, GetString17449(), null, GetString17450(), GetString4991(), null, null, null, true, true, null));
        // The last LegacyPlaceholder entry has two list strings.
        Register(new CadCommandInfo(GetString4993(), CadCommandHandlerKind.LegacyPlaceholder, GetString17451(), new ArrayReadOnlyList<string>([GetString16800(), GetString16801()]), GetString17452(), GetString4993(), null, null, null, true, true, null));
        // First Native entry. Its list string GetString16809 is also in a
        // RegisterProjectSupplementalCommands list, and this group runs before that one.
        Register(new CadCommandInfo(GetString4944(), CadCommandHandlerKind.Native, GetString17453(), new SingleItemList<string>(GetString16809()), GetString17454(), null, null, CadToolKind.Grid, null, true, true, null));
        Register(new CadCommandInfo(GetString4945(), CadCommandHandlerKind.Native, GetString17455(), new SingleItemList<string>(GetString17456()), GetString17457(), null, null, CadToolKind.List2, null, true, true, null));
        // The only Native entry in this group with no list.
        Register(new CadCommandInfo(GetString4852(), CadCommandHandlerKind.Native, GetString17458(), null, GetString17459(), null, null, CadToolKind.Wrap, null, true, true, null));
        Register(new CadCommandInfo(GetString4854(), CadCommandHandlerKind.Native, GetString17460(), new SingleItemList<string>(GetString17461()), GetString17462(), null, null, CadToolKind.Fill, null, true, true, null));
        Register(new CadCommandInfo(GetString4856(), CadCommandHandlerKind.Native, GetString17463(), new SingleItemList<string>(GetString17464()), GetString17465(), null, null, CadToolKind.Scroll, null, true, true, null));
        // Ends the Native run with CadToolKind.Fit.
        Register(new CadCommandInfo(GetString4846(), CadCommandHandlerKind.Native, GetString17466(), new SingleItemList<string>(GetString17467()), GetString17468(), null, null, CadToolKind.Fit, null, true, true, null));
    }

    private void RegisterWorkspaceModuleCommands()
    {
        // Registers four LegacyPlaceholder entries. The first takes its first argument from
        // GetShortString946 and repeats it as the sixth.
        Register(new CadCommandInfo(GetShortString946(), CadCommandHandlerKind.LegacyPlaceholder, GetString17469(), null, GetString17470(), GetShortString946(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5213(), CadCommandHandlerKind.LegacyPlaceholder, GetString17471(), null, GetString17472(), GetString5213(), null, null, null, true, true, null));
        // Has only a list besides the first three arguments.
        Register(new CadCommandInfo(GetString4434(), CadCommandHandlerKind.LegacyPlaceholder, GetString17473(), new SingleItemList<string>(GetString16844()), null, null, null, null, null, true, true, null));
        // Has only a sixth argument equal to the first.
        Register(new CadCommandInfo(GetString16845(), CadCommandHandlerKind.LegacyPlaceholder, GetString17474(), null, null, GetString16845(), null, null, null, true, true, null));
    }

    private void RegisterProjectSupplementalCommands()
    {
        // Registers 21 LegacyPlaceholder entries. Several pass CadToolKind values also used in
        // other groups (Extra, Deprecated, Quaternary, Range, Readonly).
        Register(new CadCommandInfo(GetString5179(), CadCommandHandlerKind.LegacyPlaceholder, GetString17475(), null, GetString17476(), GetString5179(), null, null, null, true, true, null));
        // CadToolKind.Extra, also passed in RegisterTypeSetCommands and RegisterAreaCommands.
        Register(new CadCommandInfo(GetString5180(), CadCommandHandlerKind.LegacyPlaceholder, GetString17477(), new SingleItemList<string>(GetString16803()), GetString17478(), GetString5180(), null, CadToolKind.Extra, null, true, true, null));
        Register(new CadCommandInfo(GetString5182(), CadCommandHandlerKind.LegacyPlaceholder, GetString17479(), new SingleItemList<string>(GetString15522()), GetString17480(), GetString5182(), null, null, null, true, true, null));
        // No sixth argument, unlike the entries on either side.
        Register(new CadCommandInfo(GetString15521(), CadCommandHandlerKind.LegacyPlaceholder, GetString17481(), new SingleItemList<string>(GetString16805()), GetString17482(), null, null, null, null, true, true, null));
        // CadToolKind.Deprecated, the third entry in the class to pass it after the pair in
        // RegisterTypeSetCommands.
        Register(new CadCommandInfo(GetString5184(), CadCommandHandlerKind.LegacyPlaceholder, GetString17483(), new SingleItemList<string>(GetString16802()), GetString17484(), GetString5184(), null, CadToolKind.Deprecated, null, true, true, null));
        Register(new CadCommandInfo(GetString5186(), CadCommandHandlerKind.LegacyPlaceholder, GetString17485(), null, GetString17486(), GetString5186(), null, null, null, true, true, null));
        // The sixth argument GetString5188 is a different string from the first argument
        // GetString17487, unlike its neighbours where the two match.
        Register(new CadCommandInfo(GetString17487(), CadCommandHandlerKind.LegacyPlaceholder, GetString17488(), null, GetString17489(), GetString5188(), null, null, null, true, true, null));
        // CadToolKind.Quaternary, also used in RegisterBlockLibraryCommands.
        Register(new CadCommandInfo(GetString5190(), CadCommandHandlerKind.LegacyPlaceholder, GetString17490(), new SingleItemList<string>(GetString16806()), GetString17491(), GetString5190(), null, CadToolKind.Quaternary, null, true, true, null));
        // Its list string GetString16809 was already offered by RegisterFdToolsCommands, which
        // runs earlier.
        Register(new CadCommandInfo(GetString16807(), CadCommandHandlerKind.LegacyPlaceholder, GetString17492(), new SingleItemList<string>(GetString16809()), GetString17493(), null, null, null, null, true, true, null));
        // CadToolKind.Range, also used in RegisterBlockLibraryCommands.
        Register(new CadCommandInfo(GetString5192(), CadCommandHandlerKind.LegacyPlaceholder, GetString17494(), new SingleItemList<string>(GetString16810()), GetString17495(), GetString5192(), null, CadToolKind.Range, null, true, true, null));
        Register(new CadCommandInfo(GetString3461(), CadCommandHandlerKind.LegacyPlaceholder, GetString17496(), null, GetString17497(), GetString3461(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5194(), CadCommandHandlerKind.LegacyPlaceholder, GetString17498(), new SingleItemList<string>(GetString16799()), GetString17499(), GetString5194(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16786(), CadCommandHandlerKind.LegacyPlaceholder, GetString17500(), null, GetString17501(), GetString16786(), null, null, null, true, true, null));
        // No list and no sixth argument.
        Register(new CadCommandInfo(GetString16811(), CadCommandHandlerKind.LegacyPlaceholder, GetString17502(), null, GetString17503(), null, null, null, null, true, true, null));
        // CadToolKind.Readonly, also used in RegisterTypeSetCommands.
        Register(new CadCommandInfo(GetString5196(), CadCommandHandlerKind.LegacyPlaceholder, GetString17504(), new SingleItemList<string>(GetString16772()), GetString17505(), GetString5196(), null, CadToolKind.Readonly, null, true, true, null));
        Register(new CadCommandInfo(GetString5198(), CadCommandHandlerKind.LegacyPlaceholder, GetString17506(), new SingleItemList<string>(GetString16813()), GetString17507(), GetString5198(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16814(), CadCommandHandlerKind.LegacyPlaceholder, GetString17508(), new SingleItemList<string>(GetString16815()), GetString17509(), GetString16814(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5200(), CadCommandHandlerKind.LegacyPlaceholder, GetString17510(), new SingleItemList<string>(GetString16787()), GetString17511(), GetString5200(), null, null, null, true, true, null));
        // Start of the last three entries, none of which repeats the first argument as the sixth.
        Register(new CadCommandInfo(GetString5202(), CadCommandHandlerKind.LegacyPlaceholder, GetString17512(), new SingleItemList<string>(GetString16816()), GetString17513(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16817(), CadCommandHandlerKind.LegacyPlaceholder, GetString17514(), new SingleItemList<string>(GetString16819()), GetString17515(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16820(), CadCommandHandlerKind.LegacyPlaceholder, GetString17516(), new SingleItemList<string>(GetString16821()), GetString17517(), null, null, null, null, true, true, null));
    }

    private void RegisterDrawingEditingCommands()
    {
        // Registers 21 LegacyPlaceholder entries with no CadToolKind. This first entry draws one
        // list string from GetShortString2643.
        Register(new CadCommandInfo(GetString5262(), CadCommandHandlerKind.LegacyPlaceholder, GetString17518(), new ArrayReadOnlyList<string>([GetShortString2643(), GetString17519()]), GetString17520(), GetString5262(), null, null, null, true, true, null));
        // No list and no sixth argument.
        Register(new CadCommandInfo(GetString5264(), CadCommandHandlerKind.LegacyPlaceholder, GetString17521(), null, GetString17522(), null, null, null, null, true, true, null));
        // Start of a long run without a fifth argument where the sixth repeats the first; this
        // entry and the next each have two list strings.
        Register(new CadCommandInfo(GetString16822(), CadCommandHandlerKind.LegacyPlaceholder, GetString17523(), new ArrayReadOnlyList<string>([GetString17524(), GetString17525()]), null, GetString16822(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16823(), CadCommandHandlerKind.LegacyPlaceholder, GetString17526(), new ArrayReadOnlyList<string>([GetString17527(), GetString17528()]), null, GetString16823(), null, null, null, true, true, null));
        // From here most entries carry only the repeated first argument besides the required
        // values.
        Register(new CadCommandInfo(GetString16826(), CadCommandHandlerKind.LegacyPlaceholder, GetString17529(), null, null, GetString16826(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16825(), CadCommandHandlerKind.LegacyPlaceholder, GetString17530(), null, null, GetString16825(), null, null, null, true, true, null));
        // The last two-item list in this group.
        Register(new CadCommandInfo(GetString16829(), CadCommandHandlerKind.LegacyPlaceholder, GetString17531(), new ArrayReadOnlyList<string>([GetString17532(), GetString17533()]), null, GetString16829(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16830(), CadCommandHandlerKind.LegacyPlaceholder, GetString17534(), null, null, GetString16830(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16831(), CadCommandHandlerKind.LegacyPlaceholder, GetString17535(), null, null, GetString16831(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16832(), CadCommandHandlerKind.LegacyPlaceholder, GetString17536(), null, null, GetString16832(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16833(), CadCommandHandlerKind.LegacyPlaceholder, GetString17537(), null, null, GetString16833(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16834(), CadCommandHandlerKind.LegacyPlaceholder, GetString17538(), null, null, GetString16834(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16835(), CadCommandHandlerKind.LegacyPlaceholder, GetString17539(), null, null, GetString16835(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16836(), CadCommandHandlerKind.LegacyPlaceholder, GetString17540(), null, null, GetString16836(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16837(), CadCommandHandlerKind.LegacyPlaceholder, GetString17541(), null, null, GetString16837(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16838(), CadCommandHandlerKind.LegacyPlaceholder, GetString17542(), null, null, GetString16838(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16839(), CadCommandHandlerKind.LegacyPlaceholder, GetString17543(), null, null, GetString16839(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16840(), CadCommandHandlerKind.LegacyPlaceholder, GetString17544(), null, null, GetString16840(), null, null, null, true, true, null));
        // Two minimal entries with only the first three arguments and the booleans.
        Register(new CadCommandInfo(GetString15826(), CadCommandHandlerKind.LegacyPlaceholder, GetString17545(), null, null, null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString16841(), CadCommandHandlerKind.LegacyPlaceholder, GetString17546(), null, null, null, null, null, null, true, true, null));
        // Closes the group with a fifth argument and the repeated first argument.
        Register(new CadCommandInfo(GetString5266(), CadCommandHandlerKind.LegacyPlaceholder, GetString17547(), null, GetString17548(), GetString5266(), null, null, null, true, true, null));
    }

    private void RegisterGeometryAreaCommands()
    {
        // Registers 12 entries. Here the first argument appears three times: as the first
        // argument, as the only list string and as the sixth.
        Register(new CadCommandInfo(GetString5089(), CadCommandHandlerKind.LegacyPlaceholder, GetString17549(), new SingleItemList<string>(GetString5089()), GetString17550(), GetString5089(), null, null, null, true, true, null));
        // No sixth argument, the only entry in this group without one.
        Register(new CadCommandInfo(GetString17551(), CadCommandHandlerKind.LegacyPlaceholder, GetString17552(), new SingleItemList<string>(GetString17553()), GetString17554(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5269(), CadCommandHandlerKind.LegacyPlaceholder, GetString17555(), new SingleItemList<string>(GetString16842()), GetString17556(), GetString5269(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5271(), CadCommandHandlerKind.LegacyPlaceholder, GetString17557(), null, GetString17558(), GetString5271(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5273(), CadCommandHandlerKind.LegacyPlaceholder, GetString17559(), null, GetString17560(), GetString5273(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5275(), CadCommandHandlerKind.LegacyPlaceholder, GetString17561(), new SingleItemList<string>(GetString17562()), GetString17563(), GetString5275(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5277(), CadCommandHandlerKind.LegacyPlaceholder, GetString17564(), null, GetString17565(), GetString5277(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5279(), CadCommandHandlerKind.LegacyPlaceholder, GetString17566(), new SingleItemList<string>(GetString17567()), GetString17568(), GetString5279(), null, null, null, true, true, null));
        // CadToolKind.Left, which RegisterBlockLibraryCommands also passes.
        Register(new CadCommandInfo(GetString5281(), CadCommandHandlerKind.LegacyPlaceholder, GetString17569(), new SingleItemList<string>(GetString16843()), GetString17570(), GetString5281(), null, CadToolKind.Left, null, true, true, null));
        Register(new CadCommandInfo(GetString5283(), CadCommandHandlerKind.LegacyPlaceholder, GetString17571(), null, GetString17572(), GetString5283(), null, null, null, true, true, null));
        // The only Native entry in this group, with CadToolKind.Wide.
        Register(new CadCommandInfo(GetString5285(), CadCommandHandlerKind.Native, GetString17573(), new SingleItemList<string>(GetString17574()), GetString17575(), GetString5285(), null, CadToolKind.Wide, null, true, true, null));
        Register(new CadCommandInfo(GetString5287(), CadCommandHandlerKind.LegacyPlaceholder, GetString17576(), null, GetString17577(), GetString5287(), null, null, null, true, true, null));
    }

    private void RegisterViewCommands()
    {
        // Registers 20 entries, all repeating the first argument as the sixth. This one passes
        // CadToolKind.Zoom.
        Register(new CadCommandInfo(GetString4996(), CadCommandHandlerKind.LegacyPlaceholder, GetString17578(), new SingleItemList<string>(GetString17579()), GetString17580(), GetString4996(), null, CadToolKind.Zoom, null, true, true, null));
        Register(new CadCommandInfo(GetString4997(), CadCommandHandlerKind.LegacyPlaceholder, GetString17581(), new SingleItemList<string>(GetString16785()), GetString17582(), GetString4997(), null, CadToolKind.Pan, null, true, true, null));
        // No CadToolKind on this entry or the next three, unlike most of the group.
        Register(new CadCommandInfo(GetString4999(), CadCommandHandlerKind.LegacyPlaceholder, GetString17583(), new SingleItemList<string>(GetString16792()), GetString17584(), GetString4999(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5001(), CadCommandHandlerKind.LegacyPlaceholder, GetString17585(), new ArrayReadOnlyList<string>([GetString16793(), GetString16794()]), GetString17586(), GetString5001(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5003(), CadCommandHandlerKind.LegacyPlaceholder, GetString17587(), null, GetString17588(), GetString5003(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5005(), CadCommandHandlerKind.LegacyPlaceholder, GetString17589(), new SingleItemList<string>(GetString16775()), GetString17590(), GetString5005(), null, CadToolKind.Mirror, null, true, true, null));
        Register(new CadCommandInfo(GetString5007(), CadCommandHandlerKind.LegacyPlaceholder, GetString17591(), null, GetString17592(), GetString5007(), null, CadToolKind.Flip, null, true, true, null));
        Register(new CadCommandInfo(GetString5009(), CadCommandHandlerKind.LegacyPlaceholder, GetString17593(), null, GetString17594(), GetString5009(), null, CadToolKind.Snap, null, true, true, null));
        // CadToolKind.Grid2, a different member from the CadToolKind.Grid used in
        // RegisterFdToolsCommands.
        Register(new CadCommandInfo(GetString5011(), CadCommandHandlerKind.LegacyPlaceholder, GetString17595(), null, GetString17596(), GetString5011(), null, CadToolKind.Grid2, null, true, true, null));
        Register(new CadCommandInfo(GetString5013(), CadCommandHandlerKind.LegacyPlaceholder, GetString17597(), null, GetString17598(), GetString5013(), null, CadToolKind.Ortho, null, true, true, null));
        // Two list strings with CadToolKind.Polar.
        Register(new CadCommandInfo(GetString5015(), CadCommandHandlerKind.LegacyPlaceholder, GetString17599(), new ArrayReadOnlyList<string>([GetString16789(), GetString16790()]), GetString17600(), GetString5015(), null, CadToolKind.Polar, null, true, true, null));
        // The only Native entry in this group.
        Register(new CadCommandInfo(GetString5017(), CadCommandHandlerKind.Native, GetString17601(), new SingleItemList<string>(GetString16791()), GetString17602(), GetString5017(), null, CadToolKind.Track, null, true, true, null));
        // Two entries without a CadToolKind.
        Register(new CadCommandInfo(GetString5020(), CadCommandHandlerKind.LegacyPlaceholder, GetString17603(), null, GetString17604(), GetString5020(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5022(), CadCommandHandlerKind.LegacyPlaceholder, GetString17605(), new ArrayReadOnlyList<string>([GetString16797(), GetString16798()]), GetString17606(), GetString5022(), null, null, null, true, true, null));
        // From here on each entry passes a CadToolKind, the last two also passing a list.
        Register(new CadCommandInfo(GetString5024(), CadCommandHandlerKind.LegacyPlaceholder, GetString17607(), null, GetString17608(), GetString5024(), null, CadToolKind.Pin, null, true, true, null));
        Register(new CadCommandInfo(GetString5026(), CadCommandHandlerKind.LegacyPlaceholder, GetString17609(), null, GetString17610(), GetString5026(), null, CadToolKind.Unpin, null, true, true, null));
        Register(new CadCommandInfo(GetString5028(), CadCommandHandlerKind.LegacyPlaceholder, GetString17611(), null, GetString17612(), GetString5028(), null, CadToolKind.Dock, null, true, true, null));
        Register(new CadCommandInfo(GetString5018(), CadCommandHandlerKind.LegacyPlaceholder, GetString17613(), null, GetString17614(), GetString5018(), null, CadToolKind.Float, null, true, true, null));
        Register(new CadCommandInfo(GetString5030(), CadCommandHandlerKind.LegacyPlaceholder, GetString17615(), new SingleItemList<string>(GetString16784()), GetString17616(), GetString5030(), null, CadToolKind.Hide, null, true, true, null));
        Register(new CadCommandInfo(GetString5032(), CadCommandHandlerKind.LegacyPlaceholder, GetString17617(), new SingleItemList<string>(GetString16788()), GetString17618(), GetString5032(), null, CadToolKind.Show, null, true, true, null));
    }

    private void RegisterSurveyPointCommands()
    {
        // Registers 17 LegacyPlaceholder entries with no CadToolKind, each repeating the first
        // argument as the sixth.
        Register(new CadCommandInfo(GetString5035(), CadCommandHandlerKind.LegacyPlaceholder, GetString17619(), new SingleItemList<string>(GetString16753()), GetString17620(), GetString5035(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5037(), CadCommandHandlerKind.LegacyPlaceholder, GetString17621(), new SingleItemList<string>(GetString13536()), GetString17622(), GetString5037(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5039(), CadCommandHandlerKind.LegacyPlaceholder, GetString17623(), new SingleItemList<string>(GetString16795()), GetString17624(), GetString5039(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5041(), CadCommandHandlerKind.LegacyPlaceholder, GetString17625(), null, GetString17626(), GetString5041(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5043(), CadCommandHandlerKind.LegacyPlaceholder, GetString17627(), new SingleItemList<string>(GetString16751()), GetString17628(), GetString5043(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5044(), CadCommandHandlerKind.LegacyPlaceholder, GetString17629(), null, GetString17630(), GetString5044(), null, null, null, true, true, null));
        // Two list strings.
        Register(new CadCommandInfo(GetString5046(), CadCommandHandlerKind.LegacyPlaceholder, GetString17631(), new ArrayReadOnlyList<string>([GetString16783(), GetString17632()]), GetString17633(), GetString5046(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5048(), CadCommandHandlerKind.LegacyPlaceholder, GetString17634(), new SingleItemList<string>(GetString14565()), GetString17635(), GetString5048(), null, null, null, true, true, null));
        // The third argument comes from GetString15523 and the list string from GetString15530.
        Register(new CadCommandInfo(GetString5050(), CadCommandHandlerKind.LegacyPlaceholder, GetString15523(), new SingleItemList<string>(GetString15530()), GetString17636(), GetString5050(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5052(), CadCommandHandlerKind.LegacyPlaceholder, GetString17637(), new SingleItemList<string>(GetString16752()), GetString17638(), GetString5052(), null, null, null, true, true, null));
        // Two list strings.
        Register(new CadCommandInfo(GetString5054(), CadCommandHandlerKind.LegacyPlaceholder, GetString17639(), new ArrayReadOnlyList<string>([GetString16796(), GetString17640()]), GetString17641(), GetString5054(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5056(), CadCommandHandlerKind.LegacyPlaceholder, GetString17642(), null, GetString17643(), GetString5056(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5058(), CadCommandHandlerKind.LegacyPlaceholder, GetString17644(), new SingleItemList<string>(GetString16780()), GetString17645(), GetString5058(), null, null, null, true, true, null));
        // No list.
        Register(new CadCommandInfo(GetString16781(), CadCommandHandlerKind.LegacyPlaceholder, GetString17646(), null, GetString17647(), GetString16781(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5060(), CadCommandHandlerKind.LegacyPlaceholder, GetString17648(), new SingleItemList<string>(GetString16778()), GetString17649(), GetString5060(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5062(), CadCommandHandlerKind.LegacyPlaceholder, GetString17650(), new SingleItemList<string>(GetString16779()), GetString17651(), GetString5062(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5064(), CadCommandHandlerKind.LegacyPlaceholder, GetString17652(), new SingleItemList<string>(GetString16782()), GetString17653(), GetString5064(), null, null, null, true, true, null));
    }

    private void RegisterUtilityCommands()
    {
        // Registers eight LegacyPlaceholder entries with no CadToolKind. The first seven repeat
        // the first argument as the sixth.
        Register(new CadCommandInfo(GetString5221(), CadCommandHandlerKind.LegacyPlaceholder, GetString17654(), null, GetString17655(), GetString5221(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5234(), CadCommandHandlerKind.LegacyPlaceholder, GetString17656(), null, GetString17657(), GetString5234(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5237(), CadCommandHandlerKind.LegacyPlaceholder, GetString17658(), null, GetString17659(), GetString5237(), null, null, null, true, true, null));
        // The only entry in this group with a list.
        Register(new CadCommandInfo(GetString5244(), CadCommandHandlerKind.LegacyPlaceholder, GetString17660(), new SingleItemList<string>(GetString10241()), GetString17661(), GetString5244(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5246(), CadCommandHandlerKind.LegacyPlaceholder, GetString17662(), null, GetString17663(), GetString5246(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5249(), CadCommandHandlerKind.LegacyPlaceholder, GetString17664(), null, GetString17665(), GetString5249(), null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString5251(), CadCommandHandlerKind.LegacyPlaceholder, GetString17666(), null, GetString17667(), GetString5251(), null, null, null, true, true, null));
        // A minimal entry with only the first three arguments and the booleans.
        Register(new CadCommandInfo(GetString16869(), CadCommandHandlerKind.LegacyPlaceholder, GetString17668(), null, null, null, null, null, null, true, true, null));
    }

    private void RegisterSystemCommands()
    {
        // Registers 19 entries. This first one is the only entry in the class with both booleans
        // false; it has a list, sixth and seventh argument but no fifth.
        Register(new CadCommandInfo(GetString16884(), CadCommandHandlerKind.LegacyPlaceholder, GetString17669(), new SingleItemList<string>(GetString17670()), null, GetString16884(), GetString5536(), null, null, false, false, null));
        // Start of Native entries, several of which set a seventh argument.
        Register(new CadCommandInfo(GetString4406(), CadCommandHandlerKind.Native, GetString17671(), new SingleItemList<string>(GetString5546()), GetString17672(), GetString4406(), GetString4702(), null, null, true, true, null));
        Register(new CadCommandInfo(GetString4511(), CadCommandHandlerKind.Native, GetString17673(), null, GetString17674(), GetString4511(), GetString4703(), null, null, true, true, null));
        // Sets a seventh argument but no sixth, as do the next two entries.
        Register(new CadCommandInfo(GetString4512(), CadCommandHandlerKind.Native, GetString17675(), new SingleItemList<string>(GetString9181()), GetString17676(), null, GetString4705(), null, null, true, true, null));
        Register(new CadCommandInfo(GetString4514(), CadCommandHandlerKind.Native, GetString17677(), null, GetString17678(), null, GetString4706(), null, null, true, true, null));
        Register(new CadCommandInfo(GetString4513(), CadCommandHandlerKind.Native, GetString17679(), null, GetString17680(), null, GetString4708(), null, null, true, true, null));
        // Native entry with only a fifth argument among the optional values.
        Register(new CadCommandInfo(GetString4710(), CadCommandHandlerKind.Native, GetString17681(), null, GetString17682(), null, null, null, null, true, true, null));
        // Two more entries with a seventh argument.
        Register(new CadCommandInfo(GetString4516(), CadCommandHandlerKind.Native, GetString17683(), new SingleItemList<string>(GetString17684()), GetString17685(), null, GetString4712(), null, null, true, true, null));
        Register(new CadCommandInfo(GetString4515(), CadCommandHandlerKind.Native, GetString17686(), new SingleItemList<string>(GetString17687()), GetString17688(), null, GetString4714(), null, null, true, true, null));
        // The only entry in the class with CadCommandHandlerKind.FdToolsFallback; unlike the
        // FdToolsPlaceholder entries in RegisterDrawingCommands, it passes no ninth argument.
        Register(new CadCommandInfo(GetString4716(), CadCommandHandlerKind.FdToolsFallback, GetString17689(), new SingleItemList<string>(GetString17690()), GetString17691(), null, null, null, null, true, true, null));
        // Two more Native entries without a seventh argument.
        Register(new CadCommandInfo(GetString4718(), CadCommandHandlerKind.Native, GetString17692(), null, GetString17693(), null, null, null, null, true, true, null));
        Register(new CadCommandInfo(GetString4720(), CadCommandHandlerKind.Native, GetString17694(), new SingleItemList<string>(GetString17695()), GetString17696(), null, null, null, null, true, true, null));
        // Start of the closing LegacyPlaceholder entries, all with the eleventh argument false.
        // This one takes its list string from GetShortString1840 and its seventh argument from
        // GetShortString1316.
        Register(new CadCommandInfo(GetString5291(), CadCommandHandlerKind.LegacyPlaceholder, GetString15455(), new SingleItemList<string>(GetShortString1840()), GetString17697(), null, GetShortString1316(), null, null, true, false, null));
        // Two list strings, no seventh argument.
        Register(new CadCommandInfo(GetString5293(), CadCommandHandlerKind.LegacyPlaceholder, GetString17698(), new ArrayReadOnlyList<string>([GetString16873(), GetString16874()]), GetString17699(), null, null, null, null, true, false, null));
        Register(new CadCommandInfo(GetString16875(), CadCommandHandlerKind.LegacyPlaceholder, GetString17700(), new SingleItemList<string>(GetString16876()), GetString17701(), null, null, null, null, true, false, null));
        // Two list strings, as in the entry two above.
        Register(new CadCommandInfo(GetString5295(), CadCommandHandlerKind.LegacyPlaceholder, GetString17702(), new ArrayReadOnlyList<string>([GetString16877(), GetString16878()]), GetString17703(), null, null, null, null, true, false, null));
        Register(new CadCommandInfo(GetString5297(), CadCommandHandlerKind.LegacyPlaceholder, GetString17704(), new SingleItemList<string>(GetString16879()), GetString17705(), null, null, null, null, true, false, null));
        // The last two entries pass no list; the final one is the last entry in Commands after
        // CreateDefault.
        Register(new CadCommandInfo(GetString5299(), CadCommandHandlerKind.LegacyPlaceholder, GetString17706(), null, GetString17707(), null, null, null, null, true, false, null));
        Register(new CadCommandInfo(GetString5301(), CadCommandHandlerKind.LegacyPlaceholder, GetString17708(), null, GetString17709(), null, null, null, null, true, false, null));
    }
}
