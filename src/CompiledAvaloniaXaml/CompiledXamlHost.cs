/*
 * Builds Avalonia StreamGeometry objects from path-markup text, with one static factory per
 * geometry, all nested in the private GeometryClosure class of CompiledXamlHost. Every factory
 * takes the same two steps in the same order. It first passes the IServiceProvider it was given to
 * LoadIconResources. It then fetches a string from a parameterless Localization.StringTable member
 * and hands that string to StreamGeometry.Parse. The factories differ only in which StringTable
 * member they read, and that member follows a fixed letter sequence set out at the run boundaries
 * below. The methods hold no state of their own, so each call repeats both steps in full.
 */
namespace CompiledAvaloniaXaml {
    public partial class CompiledXamlHost {
        private partial class GeometryClosure {
            /// <summary>
            /// GetStreamGeometry001 opens the eW run, which covers methods 001 to 018 and reads
            /// StringTable members eWR through eWz. Odd numbers take the uppercase final letter and
            /// even numbers the lowercase one, so 001 reads eWR and 002 reads eWr. The signature is
            /// static, takes one IServiceProvider and returns object, so it fits a
            /// Func&lt;IServiceProvider, object&gt; delegate. That lets all 134 factories share one
            /// delegate type.
            /// </summary>
            public static object GetStreamGeometry001(global::System.IServiceProvider serviceProvider) {
                // LoadIconResources runs before the string is fetched. If it throws, neither the
                // StringTable call nor Parse is reached, and the exception leaves this method as
                // is, because none of these factories has a try or catch. The provider is passed
                // on exactly as received, with no null check here, so a null provider reaches
                // LoadIconResources as null.
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                // StreamGeometry.Parse reads Avalonia's path mini-language, made of move, line,
                // curve and close commands with their coordinates. Text it cannot read makes Parse
                // throw, and that exception also reaches the caller unchanged. The geometry comes
                // back typed as object, so callers must cast it before using geometry members.
                // Nothing is cached here: calling the method twice runs LoadIconResources and
                // Parse twice.
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eWR());
            }
            /// <summary>
            /// C# names are case-sensitive, so eWR (read by 001) and eWr (read by 002) are two
            /// separate StringTable members. A one-letter case slip in any of these calls still
            /// compiles whenever the other member exists. It would then quietly parse a different
            /// member's text instead of causing a build error.
            /// </summary>
            public static object GetStreamGeometry002(global::System.IServiceProvider serviceProvider) {
                // The global:: prefix on every type name makes lookup start at the global
                // namespace. A type or namespace named Avalonia, System, XamlIlContext or
                // Localization declared inside CompiledAvaloniaXaml therefore cannot capture these
                // references.
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                // The StringTable members are invoked as methods with empty argument lists, so
                // each factory call runs that member again. The returned text goes straight into
                // Parse and is not kept in any field of this class.
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eWr());
            }
            /// <summary>
            /// Worked index for the eW run: count R as position 0. Method 001 + 2j reads eW plus
            /// the letter j places after R in uppercase, and the next method reads the same letter
            /// in lowercase. For 003, j = 1 gives S, so it reads eWS and 004 reads eWs.
            /// </summary>
            public static object GetStreamGeometry003(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eWS());
            }
            /// <summary>
            /// Only the sequence links each method number to its StringTable member; no check in
            /// the code enforces it. If 004 were edited to call eWS, it would call the same member
            /// as 003. Nothing here would notice two factories reading the same member.
            /// </summary>
            public static object GetStreamGeometry004(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eWs());
            }
            public static object GetStreamGeometry005(global::System.IServiceProvider serviceProvider) {
                // The local is typed as
                // XamlIlContext.Context<Avalonia.Controls.ResourceDictionary>, so whatever
                // LoadIconResources returns must be assignable to that generic context type. A
                // change to its return type has to be matched in the same declaration in all 134
                // factories.
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                // Parse builds a new StreamGeometry on every call. Two callers of 005 therefore
                // receive two separate objects, and any code that wants one shared geometry must
                // keep its own reference to the first result.
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eWT());
            }
            /// <summary>
            /// Worked example for an even number in the eW run: for 006, j = (6 - 2) / 2 = 2, and
            /// two letters after R is T. Even numbers take the lowercase letter, so 006 reads eWt,
            /// the partner of eWT read by 005.
            /// </summary>
            public static object GetStreamGeometry006(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eWt());
            }
            public static object GetStreamGeometry007(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                // Because Parse reads the whole path-markup syntax, a leading F0 or F1 in the text
                // chooses the fill rule of the resulting geometry. The fill rule therefore comes
                // from the StringTable text, not from anything in this method.
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eWU());
            }
            public static object GetStreamGeometry008(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eWu());
            }
            /// <summary>
            /// For 009, j = (9 - 1) / 2 = 4, and four letters after R is V, giving eWV. Method 010
            /// then reads eWv.
            /// </summary>
            public static object GetStreamGeometry009(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eWV());
            }
            public static object GetStreamGeometry010(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                // If the StringTable call throws, the method stops before Parse, after
                // LoadIconResources has already run. Nothing here undoes any effect of that first
                // call, so a failure in the second step leaves the first step's work in place.
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eWv());
            }
            public static object GetStreamGeometry011(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eWW());
            }
            /// <summary>
            /// eWw, read here by 012, differs from eWW (011) only in the case of its last letter.
            /// It also differs from ewW (063) and eww (064) in the case of its second letter. All
            /// four are separate members, which is why these names have to be copied exactly when
            /// the list is edited.
            /// </summary>
            public static object GetStreamGeometry012(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eWw());
            }
            public static object GetStreamGeometry013(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eWX());
            }
            public static object GetStreamGeometry014(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eWx());
            }
            public static object GetStreamGeometry015(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eWY());
            }
            /// <summary>
            /// For 017, j = (17 - 1) / 2 = 8, and eight letters after R is Z, so 017 reads eWZ.
            /// This is the last uppercase member in the eW run.
            /// </summary>
            public static object GetStreamGeometry016(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eWy());
            }
            /// <summary>
            /// eWz closes the eW run. The nine letters R to Z, each in two cases, give 9 × 2 = 18
            /// methods, numbered 001 to 018.
            /// </summary>
            public static object GetStreamGeometry017(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eWZ());
            }
            public static object GetStreamGeometry018(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eWz());
            }
            /// <summary>
            /// GetStreamGeometry019 opens the ew run, which covers 019 to 070 with a lowercase
            /// second letter. Here method 019 + 2k reads ew plus the k-th letter of the alphabet (A
            /// = 0) in uppercase, and the following method reads it in lowercase. The 26 letters
            /// give 52 methods.
            /// </summary>
            public static object GetStreamGeometry019(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewA());
            }
            public static object GetStreamGeometry020(global::System.IServiceProvider serviceProvider) {
                // LoadIconResources is called without a receiver from inside a static method, so
                // the name must resolve to something static that GeometryClosure can reach. An
                // instance member would not compile at this point.
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewa());
            }
            public static object GetStreamGeometry021(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewB());
            }
            public static object GetStreamGeometry022(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewb());
            }
            public static object GetStreamGeometry023(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewC());
            }
            public static object GetStreamGeometry024(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewc());
            }
            /// <summary>
            /// Worked example in the ew run: for 025, k = (25 - 19) / 2 = 3, which is D, so 025
            /// reads ewD and 026 reads ewd.
            /// </summary>
            public static object GetStreamGeometry025(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewD());
            }
            public static object GetStreamGeometry026(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewd());
            }
            public static object GetStreamGeometry027(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewE());
            }
            public static object GetStreamGeometry028(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewe());
            }
            /// <summary>
            /// GeometryClosure is private and nested in CompiledXamlHost. These public static
            /// methods are therefore reachable only from code inside CompiledXamlHost and its
            /// nested types, despite their public modifier.
            /// </summary>
            public static object GetStreamGeometry029(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewF());
            }
            public static object GetStreamGeometry030(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewf());
            }
            public static object GetStreamGeometry031(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewG());
            }
            public static object GetStreamGeometry032(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewg());
            }
            public static object GetStreamGeometry033(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewH());
            }
            public static object GetStreamGeometry034(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewh());
            }
            public static object GetStreamGeometry035(global::System.IServiceProvider serviceProvider) {
                // The call sits inside every factory rather than in one shared helper.
                // LoadIconResources thus runs once per geometry requested, and creating all 134
                // geometries runs it 134 times.
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewI());
            }
            public static object GetStreamGeometry036(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewi());
            }
            public static object GetStreamGeometry037(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewJ());
            }
            public static object GetStreamGeometry038(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewj());
            }
            public static object GetStreamGeometry039(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewK());
            }
            public static object GetStreamGeometry040(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewk());
            }
            public static object GetStreamGeometry041(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewL());
            }
            public static object GetStreamGeometry042(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewl());
            }
            public static object GetStreamGeometry043(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewM());
            }
            public static object GetStreamGeometry044(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewm());
            }
            /// <summary>
            /// For 045, k = (45 - 19) / 2 = 13. The fourteenth letter counting from A as 0 is N,
            /// and 045 is odd, so it reads ewN.
            /// </summary>
            public static object GetStreamGeometry045(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewN());
            }
            public static object GetStreamGeometry046(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewn());
            }
            public static object GetStreamGeometry047(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewO());
            }
            public static object GetStreamGeometry048(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                // StreamGeometry is a reference type, so returning it as object is a plain upcast
                // with no boxing. Callers get back the same object Parse created.
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewo());
            }
            public static object GetStreamGeometry049(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewP());
            }
            public static object GetStreamGeometry050(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewp());
            }
            public static object GetStreamGeometry051(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewQ());
            }
            public static object GetStreamGeometry052(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewq());
            }
            public static object GetStreamGeometry053(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewR());
            }
            /// <summary>
            /// Worked example for an even number in the ew run: lowercase members follow 020 + 2k.
            /// For 054, k = (54 - 20) / 2 = 17, which is R, so 054 reads ewr.
            /// </summary>
            public static object GetStreamGeometry054(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewr());
            }
            public static object GetStreamGeometry055(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewS());
            }
            public static object GetStreamGeometry056(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ews());
            }
            public static object GetStreamGeometry057(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewT());
            }
            public static object GetStreamGeometry058(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewt());
            }
            public static object GetStreamGeometry059(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewU());
            }
            public static object GetStreamGeometry060(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewu());
            }
            public static object GetStreamGeometry061(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewV());
            }
            public static object GetStreamGeometry062(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                // The value handed to Parse is exactly whatever ewv returns. This method does no
                // trimming, replacing or checking of the text first.
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewv());
            }
            public static object GetStreamGeometry063(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewW());
            }
            public static object GetStreamGeometry064(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eww());
            }
            public static object GetStreamGeometry065(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewX());
            }
            public static object GetStreamGeometry066(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewx());
            }
            public static object GetStreamGeometry067(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewY());
            }
            public static object GetStreamGeometry068(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewy());
            }
            public static object GetStreamGeometry069(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                // For 069, k = (69 - 19) / 2 = 25, which is Z, the last uppercase member of the ew
                // run.
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewZ());
            }
            /// <summary>
            /// ewz closes the ew run at 070, since 019 + 52 - 1 = 070. The next method switches the
            /// second letter to an uppercase X.
            /// </summary>
            public static object GetStreamGeometry070(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.ewz());
            }
            /// <summary>
            /// GetStreamGeometry071 opens the eX run, covering 071 to 122. Uppercase members follow
            /// 071 + 2k and lowercase members follow 072 + 2k, with k counted from A = 0, giving 52
            /// methods.
            /// </summary>
            public static object GetStreamGeometry071(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXA());
            }
            public static object GetStreamGeometry072(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXa());
            }
            public static object GetStreamGeometry073(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXB());
            }
            public static object GetStreamGeometry074(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXb());
            }
            public static object GetStreamGeometry075(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXC());
            }
            public static object GetStreamGeometry076(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                // Parse always returns a StreamGeometry, so a caller's cast of this object to
                // StreamGeometry or to its base Geometry succeeds. A cast to an unrelated type
                // fails in the caller, not inside this method.
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXc());
            }
            public static object GetStreamGeometry077(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXD());
            }
            public static object GetStreamGeometry078(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXd());
            }
            public static object GetStreamGeometry079(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXE());
            }
            public static object GetStreamGeometry080(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXe());
            }
            public static object GetStreamGeometry081(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXF());
            }
            public static object GetStreamGeometry082(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXf());
            }
            public static object GetStreamGeometry083(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXG());
            }
            public static object GetStreamGeometry084(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXg());
            }
            public static object GetStreamGeometry085(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXH());
            }
            /// <summary>
            /// For 086, an even number, k = (86 - 72) / 2 = 7, which is H in lowercase, so 086
            /// reads eXh.
            /// </summary>
            public static object GetStreamGeometry086(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXh());
            }
            public static object GetStreamGeometry087(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXI());
            }
            public static object GetStreamGeometry088(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXi());
            }
            public static object GetStreamGeometry089(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXJ());
            }
            public static object GetStreamGeometry090(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXj());
            }
            public static object GetStreamGeometry091(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXK());
            }
            public static object GetStreamGeometry092(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXk());
            }
            public static object GetStreamGeometry093(global::System.IServiceProvider serviceProvider) {
                // The provider's only use is this LoadIconResources call. Parse and the
                // StringTable member never receive it, so the provider cannot change the parsed
                // text or how it is read.
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXL());
            }
            public static object GetStreamGeometry094(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXl());
            }
            public static object GetStreamGeometry095(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXM());
            }
            public static object GetStreamGeometry096(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXm());
            }
            public static object GetStreamGeometry097(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXN());
            }
            public static object GetStreamGeometry098(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXn());
            }
            /// <summary>
            /// For 099, k = (99 - 71) / 2 = 14, which is O, so 099 reads eXO and 100 reads eXo.
            /// </summary>
            public static object GetStreamGeometry099(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXO());
            }
            public static object GetStreamGeometry100(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXo());
            }
            public static object GetStreamGeometry101(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXP());
            }
            public static object GetStreamGeometry102(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXp());
            }
            public static object GetStreamGeometry103(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXQ());
            }
            public static object GetStreamGeometry104(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXq());
            }
            public static object GetStreamGeometry105(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXR());
            }
            public static object GetStreamGeometry106(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXr());
            }
            public static object GetStreamGeometry107(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXS());
            }
            public static object GetStreamGeometry108(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXs());
            }
            public static object GetStreamGeometry109(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXT());
            }
            /// <summary>
            /// For 110, k = (110 - 72) / 2 = 19, which is T in lowercase, so 110 reads eXt.
            /// </summary>
            public static object GetStreamGeometry110(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXt());
            }
            public static object GetStreamGeometry111(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXU());
            }
            public static object GetStreamGeometry112(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXu());
            }
            public static object GetStreamGeometry113(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXV());
            }
            public static object GetStreamGeometry114(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXv());
            }
            public static object GetStreamGeometry115(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXW());
            }
            public static object GetStreamGeometry116(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXw());
            }
            public static object GetStreamGeometry117(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXX());
            }
            public static object GetStreamGeometry118(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXx());
            }
            public static object GetStreamGeometry119(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXY());
            }
            public static object GetStreamGeometry120(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXy());
            }
            /// <summary>
            /// For 121, k = (121 - 71) / 2 = 25, which is Z, the last uppercase member of the eX
            /// run.
            /// </summary>
            public static object GetStreamGeometry121(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXZ());
            }
            /// <summary>
            /// eXz closes the eX run at 122, since 071 + 52 - 1 = 122. The last run then uses a
            /// lowercase x.
            /// </summary>
            public static object GetStreamGeometry122(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.eXz());
            }
            /// <summary>
            /// GetStreamGeometry123 opens the ex run, which is shorter than the two before it. It
            /// covers 123 to 134 with letters A to F, so 6 letters in two cases give 12 methods.
            /// Uppercase members follow 123 + 2k.
            /// </summary>
            public static object GetStreamGeometry123(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.exA());
            }
            public static object GetStreamGeometry124(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.exa());
            }
            public static object GetStreamGeometry125(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.exB());
            }
            public static object GetStreamGeometry126(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.exb());
            }
            public static object GetStreamGeometry127(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.exC());
            }
            /// <summary>
            /// For 128, an even number, lowercase members follow 124 + 2k. Here k = (128 - 124) / 2
            /// = 2, which is C, so 128 reads exc.
            /// </summary>
            public static object GetStreamGeometry128(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.exc());
            }
            public static object GetStreamGeometry129(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.exD());
            }
            public static object GetStreamGeometry130(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.exd());
            }
            public static object GetStreamGeometry131(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.exE());
            }
            public static object GetStreamGeometry132(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.exe());
            }
            /// <summary>
            /// For 133, k = (133 - 123) / 2 = 5, which is F, so 133 reads exF.
            /// </summary>
            public static object GetStreamGeometry133(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.exF());
            }
            /// <summary>
            /// GetStreamGeometry134 reads exf and ends the list. The four runs add up to 18 + 52 +
            /// 52 + 12 = 134 factories.
            /// </summary>
            public static object GetStreamGeometry134(global::System.IServiceProvider serviceProvider) {
                global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = LoadIconResources(serviceProvider);
                // Each factory parses only its own string, so malformed text here makes only
                // geometry 134 fail. The other 133 factories are unaffected by it.
                return global::Avalonia.Media.StreamGeometry.Parse(global::Localization.StringTable.exf());
            }
        }
    }
}
