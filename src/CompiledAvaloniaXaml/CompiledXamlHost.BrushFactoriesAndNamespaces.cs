/*
 * Provides static brush factories and XAML namespace providers. Each factory takes an
 * IServiceProvider and calls LoadIconResources with it. It then returns a new SolidColorBrush
 * whose Color comes from one fixed uint literal passed through Color.FromUInt32. The factories
 * share no state, and several repeat the same literal, so equal colors can come from separate
 * methods. The two namespace providers that build maps key lists of CLR namespace and assembly
 * pairs by strings from Localization.StringTable. They build that dictionary on the first read of
 * XmlNamespaces and cache it in an instance field for later reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Xml.Serialization;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;

using Avalonia.Media.Imaging;

namespace CompiledAvaloniaXaml
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public partial class CompiledXamlHost
    {
        partial class SecondaryBrushFactories
        {
            /// <summary>
            /// Every factory in this class has this shape. It first hands the provider to
            /// LoadIconResources, then builds a SolidColorBrush and sets its Color from a single
            /// uint literal through Color.FromUInt32. The result is typed as object, so a caller
            /// must cast it to use it as a brush. If LoadIconResources throws, the brush is never
            /// built and the exception reaches the caller.
            /// </summary>
            public static object CreateBrush4292667113(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                // A new brush object is created on every call. Two callers of the same factory
                // therefore never share one instance, and changing a property on one brush leaves
                // the other unchanged.
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4292667113u)
                };
            }

            /// <summary>
            /// Passes the same literal as CreateBrush4292667113 just above. The two are separate
            /// methods, so changing the literal in one leaves the other returning the old color.
            /// </summary>
            public static object CreateBrush4292667113Second(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4292667113u)
                };
            }

            /// <summary>
            /// The name has eleven digits, but the literal passed is the ten-digit 4293587186u,
            /// which is the name with its trailing 2 dropped. Only the literal reaches FromUInt32,
            /// so go by the literal, not the name, when matching a factory to its color value.
            /// </summary>
            public static object CreateBrush42935871862(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4293587186u)
                };
            }

            /// <summary>
            /// Follows the same naming pattern as the factory above: 42924707622 in the name,
            /// 4292470762u in the call. Search for the literal rather than the name when locating
            /// this color.
            /// </summary>
            public static object CreateBrush42924707622(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4292470762u)
                };
            }

            /// <summary>
            /// Name 42912923922, literal 4291292392u; the name is again the literal with a 2
            /// appended.
            /// </summary>
            public static object CreateBrush42912923922(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4291292392u)
                };
            }

            /// <summary>
            /// The literal 4287537320u is also returned by CreateBrush4287537320Second near the end
            /// of the class, whose name matches its value. The two methods give equal colors under
            /// names that differ by one digit.
            /// </summary>
            public static object CreateBrush42875373202(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4287537320u)
                };
            }

            /// <summary>
            /// From this factory through CreateBrush4283391845, each name carries exactly the ten
            /// digits of its literal. For example, the name here and the FromUInt32 argument both
            /// read 4292145388.
            /// </summary>
            public static object CreateBrush4292145388(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4292145388u)
                };
            }

            public static object CreateBrush4292207077(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4292207077u)
                };
            }

            /// <summary>
            /// The provider argument is used only to call LoadIconResources. Nothing taken from the
            /// provider flows into the brush's color, so the same literal always yields the same
            /// color whatever provider is passed.
            /// </summary>
            public static object CreateBrush4294441722(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4294441722u)
                };
            }

            public static object CreateBrush4293258993(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4293258993u)
                };
            }

            public static object CreateBrush4292667627(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4292667627u)
                };
            }

            /// <summary>
            /// Three factories pass 4290300111u: this one, CreateBrush4290300111Second and
            /// CreateBrush4290300111Third. Changing that color everywhere means editing all three
            /// literals.
            /// </summary>
            public static object CreateBrush4290300111(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4290300111u)
                };
            }

            public static object CreateBrush4292206307(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4292206307u)
                };
            }

            public static object CreateBrush4294113016(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4294113016u)
                };
            }

            public static object CreateBrush4292732650(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4292732650u)
                };
            }

            /// <summary>
            /// This is the second of the three 4290300111u factories. It is not placed beside the
            /// first, so searching for the literal finds the copies more reliably than scanning
            /// neighbours.
            /// </summary>
            public static object CreateBrush4290300111Second(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4290300111u)
                };
            }

            public static object CreateBrush4292930799(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4292930799u)
                };
            }

            public static object CreateBrush4290369751(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4290369751u)
                };
            }

            public static object CreateBrush4293324529(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4293324529u)
                };
            }

            /// <summary>
            /// 4278226051u is returned here and again by CreateBrush4278226051Second near the end
            /// of the class.
            /// </summary>
            public static object CreateBrush4278226051(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4278226051u)
                };
            }

            public static object CreateBrush4278235045(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4278235045u)
                };
            }

            public static object CreateBrush4278219629(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4278219629u)
                };
            }

            public static object CreateBrush4278230163(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4278230163u)
                };
            }

            /// <summary>
            /// Three factories pass 4279482542u: this one, the Second variant directly below, and
            /// the Third variant that closes the class.
            /// </summary>
            public static object CreateBrush4279482542(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4279482542u)
                };
            }

            /// <summary>
            /// This is the second copy of 4279482542u. Its body is identical to the one above,
            /// including the LoadIconResources call that runs before the brush is built.
            /// </summary>
            public static object CreateBrush4279482542Second(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4279482542u)
                };
            }

            /// <summary>
            /// Three factories pass 4279601746u: this one, CreateBrush4279601746Second and
            /// CreateBrush4279601746Third.
            /// </summary>
            public static object CreateBrush4279601746(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4279601746u)
                };
            }

            /// <summary>
            /// 4283590768u is also returned by CreateBrush4283590768Second further down.
            /// </summary>
            public static object CreateBrush4283590768(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4283590768u)
                };
            }

            /// <summary>
            /// 4279246887u is passed here, in the Second variant immediately below, and in a Third
            /// variant near the end of the class.
            /// </summary>
            public static object CreateBrush4279246887(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4279246887u)
                };
            }

            public static object CreateBrush4279246887Second(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4279246887u)
                };
            }

            public static object CreateBrush4281617237(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4281617237u)
                };
            }

            /// <summary>
            /// Shares 4284774014u with CreateBrush4284774014Second, so the two return equal colors
            /// as separate brush objects.
            /// </summary>
            public static object CreateBrush4284774014(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4284774014u)
                };
            }

            /// <summary>
            /// Shares 4289248194u with CreateBrush4289248194Second.
            /// </summary>
            public static object CreateBrush4289248194(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4289248194u)
                };
            }

            public static object CreateBrush4291614941(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4291614941u)
                };
            }

            public static object CreateBrush4286091418(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4286091418u)
                };
            }

            public static object CreateBrush4287339168(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4287339168u)
                };
            }

            /// <summary>
            /// Shares 4290276864u with CreateBrush4290276864Second.
            /// </summary>
            public static object CreateBrush4290276864(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4290276864u)
                };
            }

            /// <summary>
            /// Shares 4290132546u with CreateBrush4290132546Second.
            /// </summary>
            public static object CreateBrush4290132546(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4290132546u)
                };
            }

            /// <summary>
            /// This is the second of the three 4279601746u factories.
            /// </summary>
            public static object CreateBrush4279601746Second(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4279601746u)
                };
            }

            public static object CreateBrush4292670182(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4292670182u)
                };
            }

            public static object CreateBrush4280103482(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4280103482u)
                };
            }

            /// <summary>
            /// This is the second 4283590768u factory. A change to that color has to be made here
            /// and in CreateBrush4283590768.
            /// </summary>
            public static object CreateBrush4283590768Second(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4283590768u)
                };
            }

            public static object CreateBrush4289890052(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4289890052u)
                };
            }

            public static object CreateBrush4278746788(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4278746788u)
                };
            }

            public static object CreateBrush4280388432(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4280388432u)
                };
            }

            public static object CreateBrush4290209051(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4290209051u)
                };
            }

            public static object CreateBrush4286529440(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4286529440u)
                };
            }

            public static object CreateBrush4279725224(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4279725224u)
                };
            }

            public static object CreateBrush4289935930(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4289935930u)
                };
            }

            /// <summary>
            /// uint.MaxValue is written as the named constant rather than a literal. It still
            /// equals the digits in the name, because 2^32 − 1 = 4294967295. Four factories pass
            /// this value: this one and its Second, Third and Fourth variants.
            /// </summary>
            public static object CreateBrush4294967295(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(uint.MaxValue)
                };
            }

            /// <summary>
            /// Passes 0u, the smallest uint. FromUInt32 accepts the whole uint range, so neither
            /// this value nor uint.MaxValue above can fall outside what the call takes.
            /// </summary>
            public static object CreateBrush0(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(0u)
                };
            }

            /// <summary>
            /// 1711276032u is below int.MaxValue (2147483647), unlike most literals here. The u
            /// suffix still types the argument as uint to match FromUInt32.
            /// </summary>
            public static object CreateBrush1711276032(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(1711276032u)
                };
            }

            public static object CreateBrush4292469220(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4292469220u)
                };
            }

            /// <summary>
            /// This is the second uint.MaxValue factory. The same value also comes from
            /// CreateBrush4294967295 above and from the Third and Fourth variants below.
            /// </summary>
            public static object CreateBrush4294967295Second(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(uint.MaxValue)
                };
            }

            public static object CreateBrush4287602853(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4287602853u)
                };
            }

            /// <summary>
            /// 855638016u is the smallest non-zero literal in the class. Like 1711276032u and
            /// 1715115661u, it fits below 2^31 and reaches FromUInt32 unchanged as a uint.
            /// </summary>
            public static object CreateBrush855638016(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(855638016u)
                };
            }

            public static object CreateBrush1715115661(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(1715115661u)
                };
            }

            public static object CreateBrush4283391845(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4283391845u)
                };
            }

            /// <summary>
            /// The eleven-digit naming returns here: 42943756732 in the name, 4294375673u in the
            /// call, which is the literal with a 2 appended.
            /// </summary>
            public static object CreateBrush42943756732(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4294375673u)
                };
            }

            /// <summary>
            /// This is the third uint.MaxValue factory, with a body identical to the other three.
            /// </summary>
            public static object CreateBrush4294967295Third(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(uint.MaxValue)
                };
            }

            /// <summary>
            /// Name 42937843082, literal 4293784308u; the same trailing-2 pattern applies.
            /// </summary>
            public static object CreateBrush42937843082(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4293784308u)
                };
            }

            /// <summary>
            /// Name 42910875682, literal 4291087568u.
            /// </summary>
            public static object CreateBrush42910875682(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4291087568u)
                };
            }

            public static object CreateBrush4292337377(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4292337377u)
                };
            }

            /// <summary>
            /// Name 42931924282, literal 4293192428u. This is the last factory whose name differs
            /// from its literal.
            /// </summary>
            public static object CreateBrush42931924282(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4293192428u)
                };
            }

            public static object CreateBrush4290371033(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4290371033u)
                };
            }

            /// <summary>
            /// Passes the same literal as CreateBrush42875373202 earlier in the class. Here the
            /// name's digits match the value directly.
            /// </summary>
            public static object CreateBrush4287537320Second(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4287537320u)
                };
            }

            public static object CreateBrush4288194735(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4288194735u)
                };
            }

            /// <summary>
            /// This is the fourth and last factory passing uint.MaxValue.
            /// </summary>
            public static object CreateBrush4294967295Fourth(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(uint.MaxValue)
                };
            }

            /// <summary>
            /// This is the second 4289248194u factory, paired with CreateBrush4289248194.
            /// </summary>
            public static object CreateBrush4289248194Second(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4289248194u)
                };
            }

            /// <summary>
            /// This is the third 4290300111u factory; it completes the set begun by
            /// CreateBrush4290300111.
            /// </summary>
            public static object CreateBrush4290300111Third(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4290300111u)
                };
            }

            /// <summary>
            /// This is the third 4279246887u factory.
            /// </summary>
            public static object CreateBrush4279246887Third(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4279246887u)
                };
            }

            /// <summary>
            /// This is the second 4284774014u factory.
            /// </summary>
            public static object CreateBrush4284774014Second(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4284774014u)
                };
            }

            /// <summary>
            /// This is the second 4278226051u factory.
            /// </summary>
            public static object CreateBrush4278226051Second(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4278226051u)
                };
            }

            /// <summary>
            /// This is the second 4290276864u factory.
            /// </summary>
            public static object CreateBrush4290276864Second(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4290276864u)
                };
            }

            /// <summary>
            /// This is the second 4290132546u factory.
            /// </summary>
            public static object CreateBrush4290132546Second(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4290132546u)
                };
            }

            /// <summary>
            /// This is the third 4279601746u factory.
            /// </summary>
            public static object CreateBrush4279601746Third(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4279601746u)
                };
            }

            /// <summary>
            /// This is the third 4279482542u factory, and the last method in the class. The class
            /// holds only these independent static methods and no fields.
            /// </summary>
            public static object CreateBrush4279482542Third(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<ResourceDictionary> context = LoadIconResources(serviceProvider);
                return new SolidColorBrush
                {
                    Color = Color.FromUInt32(4279482542u)
                };
            }
        }
        /// <summary>
        /// Supplies, through IAvaloniaXamlIlXmlNamespaceInfoProvider, a map from string keys to
        /// lists of CLR namespace and assembly pairs. The map is built per instance on first read,
        /// from strings returned by Localization.StringTable.
        /// </summary>
        internal class CoreXmlNamespaceProvider : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            /// <summary>
            /// Stays null until XmlNamespaces is first read, then holds the built dictionary for
            /// the life of the instance. Because it is an instance field, a
            /// CoreXmlNamespaceProvider constructed separately builds and caches its own copy
            /// instead of reusing the one held by Instance.
            /// </summary>
            private IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> xmlNamespaceCache;
            /// <summary>
            /// Created during type initialization, but construction does no work; the dictionary is
            /// built only when XmlNamespaces is first read. The field is typed as the interface, so
            /// callers reach only XmlNamespaces through it.
            /// </summary>
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Instance = new CoreXmlNamespaceProvider();

            /// <summary>
            /// Wraps one namespace string and one assembly string into an info object. The first
            /// argument goes to ClrNamespace and the second to ClrAssemblyName, so swapping the
            /// arguments silently swaps the fields.
            /// </summary>
            private static AvaloniaXamlIlXmlNamespaceInfo CreateNamespaceInfo(string clrNamespace, string assemblyName) => new AvaloniaXamlIlXmlNamespaceInfo
            {
                ClrNamespace = clrNamespace,
                ClrAssemblyName = assemblyName
            };

            /// <summary>
            /// Builds a new dictionary and new arrays on every call with no caching of its own.
            /// XmlNamespaces stores the result so this runs once per instance.
            /// </summary>
            private static IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> BuildXmlNamespaces()
            {
                // Capacity 2 matches the two Add calls below. Dictionary.Add throws
                // ArgumentException on a duplicate key, so if the two key strings were ever equal,
                // the build would fail on the first XmlNamespaces read.
                var namespaces = new Dictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>>(2);
                // The first key maps to 37 pairs in a plain array, which keeps their order and any
                // repeats. For example, the namespace string from evH() appears three times,
                // paired with the assembly strings from evf(), evN() and evH(), each as its own
                // entry.
                namespaces.Add(Localization.StringTable.Bqh(), new AvaloniaXamlIlXmlNamespaceInfo[]
                {
                    CreateNamespaceInfo(Localization.StringTable.evF(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evG(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evg(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evH(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evh(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evI(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evi(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evJ(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evj(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evK(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evk(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evL(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evl(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evM(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evm(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evH(), Localization.StringTable.evN()),
                    CreateNamespaceInfo(Localization.StringTable.evn(), Localization.StringTable.evN()),
                    CreateNamespaceInfo(Localization.StringTable.evO(), Localization.StringTable.evN()),
                    CreateNamespaceInfo(Localization.StringTable.evF(), Localization.StringTable.evH()),
                    CreateNamespaceInfo(Localization.StringTable.evo(), Localization.StringTable.evH()),
                    CreateNamespaceInfo(Localization.StringTable.evH(), Localization.StringTable.evH()),
                    CreateNamespaceInfo(Localization.StringTable.evP(), Localization.StringTable.evH()),
                    CreateNamespaceInfo(Localization.StringTable.evp(), Localization.StringTable.evH()),
                    CreateNamespaceInfo(Localization.StringTable.evO(), Localization.StringTable.evH()),
                    CreateNamespaceInfo(Localization.StringTable.evQ(), Localization.StringTable.evH()),
                    CreateNamespaceInfo(Localization.StringTable.evq(), Localization.StringTable.evH()),
                    CreateNamespaceInfo(Localization.StringTable.evR(), Localization.StringTable.evH()),
                    CreateNamespaceInfo(Localization.StringTable.evr(), Localization.StringTable.evH()),
                    CreateNamespaceInfo(Localization.StringTable.evS(), Localization.StringTable.evH()),
                    CreateNamespaceInfo(Localization.StringTable.evs(), Localization.StringTable.evs()),
                    CreateNamespaceInfo(Localization.StringTable.evh(), Localization.StringTable.evT()),
                    CreateNamespaceInfo(Localization.StringTable.evt(), Localization.StringTable.evT()),
                    CreateNamespaceInfo(Localization.StringTable.evU(), Localization.StringTable.evu()),
                    CreateNamespaceInfo(Localization.StringTable.evV(), Localization.StringTable.evu()),
                    CreateNamespaceInfo(Localization.StringTable.evv(), Localization.StringTable.evu()),
                    CreateNamespaceInfo(Localization.StringTable.evW(), Localization.StringTable.evW()),
                    CreateNamespaceInfo(Localization.StringTable.evw(), Localization.StringTable.dDA())
                });
                // The second key maps to an empty array rather than being omitted. A lookup for it
                // therefore finds the key and gets a list with zero entries instead of a
                // missing-key result.
                namespaces.Add(Localization.StringTable.brr(), new AvaloniaXamlIlXmlNamespaceInfo[0]);
                return namespaces;
            }
            /// <summary>
            /// Lazy getter: the first read calls BuildXmlNamespaces and stores the result, and
            /// every later read returns that same dictionary object. The property is virtual, so an
            /// override replaces this caching unless it calls the base getter.
            /// </summary>
            public virtual IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> XmlNamespaces
            {
                get
                {
                    // BuildXmlNamespaces never returns null, so after one successful build this
                    // branch is skipped for good. If the build throws, the field stays null and
                    // the next read tries again.
                    if (xmlNamespaceCache == null)
                    {
                        xmlNamespaceCache = BuildXmlNamespaces();
                    }

                    return xmlNamespaceCache;
                }
            }
        }
        /// <summary>
        /// This holds the same two keys and lists as CoreXmlNamespaceProvider, plus a third key
        /// with one pair of its own. An edit to the shared lists has to be made in both classes.
        /// </summary>
        internal class ExtendedXmlNamespaceProvider : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            /// <summary>
            /// A per-instance cache, null until this provider's XmlNamespaces is first read.
            /// </summary>
            private IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> xmlNamespaceCache;
            /// <summary>
            /// Created at type initialization. Like the core provider, it defers building the map
            /// until XmlNamespaces is read.
            /// </summary>
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Instance = new ExtendedXmlNamespaceProvider();

            /// <summary>
            /// The same two-argument helper as in the core provider. Each class has its own private
            /// copy, so a change to one does not reach the other.
            /// </summary>
            private static AvaloniaXamlIlXmlNamespaceInfo CreateNamespaceInfo(string clrNamespace, string assemblyName) => new AvaloniaXamlIlXmlNamespaceInfo
            {
                ClrNamespace = clrNamespace,
                ClrAssemblyName = assemblyName
            };

            /// <summary>
            /// Builds a new three-key dictionary on each call. The first two keys are built from
            /// the same StringTable calls as the core builder, but as separate arrays, so the two
            /// providers never share an entry object.
            /// </summary>
            private static IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> BuildXmlNamespaces()
            {
                // Capacity 3 matches the three Add calls below. As in the core builder, a repeated
                // key string would make Add throw during the first XmlNamespaces read.
                var namespaces = new Dictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>>(3);
                // Holds 37 pairs in the same order as the core provider's first list.
                namespaces.Add(Localization.StringTable.Bqh(), new AvaloniaXamlIlXmlNamespaceInfo[]
                {
                    CreateNamespaceInfo(Localization.StringTable.evF(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evG(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evg(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evH(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evh(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evI(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evi(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evJ(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evj(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evK(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evk(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evL(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evl(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evM(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evm(), Localization.StringTable.evf()),
                    CreateNamespaceInfo(Localization.StringTable.evH(), Localization.StringTable.evN()),
                    CreateNamespaceInfo(Localization.StringTable.evn(), Localization.StringTable.evN()),
                    CreateNamespaceInfo(Localization.StringTable.evO(), Localization.StringTable.evN()),
                    CreateNamespaceInfo(Localization.StringTable.evF(), Localization.StringTable.evH()),
                    CreateNamespaceInfo(Localization.StringTable.evo(), Localization.StringTable.evH()),
                    CreateNamespaceInfo(Localization.StringTable.evH(), Localization.StringTable.evH()),
                    CreateNamespaceInfo(Localization.StringTable.evP(), Localization.StringTable.evH()),
                    CreateNamespaceInfo(Localization.StringTable.evp(), Localization.StringTable.evH()),
                    CreateNamespaceInfo(Localization.StringTable.evO(), Localization.StringTable.evH()),
                    CreateNamespaceInfo(Localization.StringTable.evQ(), Localization.StringTable.evH()),
                    CreateNamespaceInfo(Localization.StringTable.evq(), Localization.StringTable.evH()),
                    CreateNamespaceInfo(Localization.StringTable.evR(), Localization.StringTable.evH()),
                    CreateNamespaceInfo(Localization.StringTable.evr(), Localization.StringTable.evH()),
                    CreateNamespaceInfo(Localization.StringTable.evS(), Localization.StringTable.evH()),
                    CreateNamespaceInfo(Localization.StringTable.evs(), Localization.StringTable.evs()),
                    CreateNamespaceInfo(Localization.StringTable.evh(), Localization.StringTable.evT()),
                    CreateNamespaceInfo(Localization.StringTable.evt(), Localization.StringTable.evT()),
                    CreateNamespaceInfo(Localization.StringTable.evU(), Localization.StringTable.evu()),
                    CreateNamespaceInfo(Localization.StringTable.evV(), Localization.StringTable.evu()),
                    CreateNamespaceInfo(Localization.StringTable.evv(), Localization.StringTable.evu()),
                    CreateNamespaceInfo(Localization.StringTable.evW(), Localization.StringTable.evW()),
                    CreateNamespaceInfo(Localization.StringTable.evw(), Localization.StringTable.dDA())
                });
                // An empty array again, so this key is present but yields a list with zero pairs.
                namespaces.Add(Localization.StringTable.brr(), new AvaloniaXamlIlXmlNamespaceInfo[0]);
                // The third key holds a single pair. Its assembly string comes from dDA(), the
                // same call that supplies the assembly of the last entry in the first list.
                namespaces.Add(Localization.StringTable.exI(), new AvaloniaXamlIlXmlNamespaceInfo[]
                {
                    CreateNamespaceInfo(Localization.StringTable.exi(), Localization.StringTable.dDA())
                });
                return namespaces;
            }
            /// <summary>
            /// Caches the three-key map in this instance's field, following the same
            /// null-check-then-store path as the core provider.
            /// </summary>
            public virtual IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> XmlNamespaces
            {
                get
                {
                    // A build that throws leaves the cache null, so the next read rebuilds from
                    // scratch.
                    if (xmlNamespaceCache == null)
                    {
                        xmlNamespaceCache = BuildXmlNamespaces();
                    }

                    return xmlNamespaceCache;
                }
            }
        }
        internal partial class XmlNamespaceInfoFactory : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            /// <summary>
            /// A cache field with the same dictionary type as in the other two providers, held per
            /// instance.
            /// </summary>
            private IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> xmlNamespaceCache;
            /// <summary>
            /// A shared instance created at type initialization and exposed through the interface
            /// type.
            /// </summary>
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Instance = new XmlNamespaceInfoFactory();

            /// <summary>
            /// The same namespace-and-assembly helper as in the other providers. It is private, so
            /// this class keeps its own copy.
            /// </summary>
            private static AvaloniaXamlIlXmlNamespaceInfo CreateNamespaceInfo(string clrNamespace, string assemblyName) => new AvaloniaXamlIlXmlNamespaceInfo
            {
                ClrNamespace = clrNamespace,
                ClrAssemblyName = assemblyName
            };
        }
    }
}
