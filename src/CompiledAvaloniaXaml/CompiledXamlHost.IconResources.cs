using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace CompiledAvaloniaXaml
{
    public partial class CompiledXamlHost
    {
        /// <summary>
        /// Builds the context a geometry or brush factory runs in. The dictionary that asked for
        /// the value is taken from the requesting provider as the root, and the markup namespace
        /// table answers namespace lookups.
        /// </summary>
        public static XamlIlContext.Context<ResourceDictionary> LoadIconResources(IServiceProvider serviceProvider)
        {
            var context = new XamlIlContext.Context<ResourceDictionary>(
                serviceProvider,
                new object[] { XmlNamespaceInfoFactory.Instance },
                "avares://" + typeof(CompiledXamlHost).Assembly.GetName().Name + "/");
            // A null service provider, or a root that is not a ResourceDictionary, leaves the root
            // null.
            var rootProvider = serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider;
            context.RootObject = rootProvider?.RootObject as ResourceDictionary;
            // The intermediate root is always the same dictionary as the root.
            context.IntermediateRoot = context.RootObject;
            return context;
        }

        /// <summary>
        /// A dictionary holding every compiled icon geometry and brush as a deferred entry, keyed
        /// by the name of the factory that builds it. Each value is built when it is first looked
        /// up, through the same factory the compiled resources use; merge the dictionary into the
        /// application resources to make the entries reachable by lookup.
        /// </summary>
        public static ResourceDictionary CreateIconResources()
        {
            // Each key is the factory's name taken through nameof. Renaming a factory changes its
            // key, and any lookup by the old string then finds nothing.
            var resources = new ResourceDictionary();
            // Geometry entries run from 001 to 134 in order. A new geometry factory is reachable
            // by lookup only after a line is added here.
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry001), GeometryClosure.GetStreamGeometry001);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry002), GeometryClosure.GetStreamGeometry002);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry003), GeometryClosure.GetStreamGeometry003);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry004), GeometryClosure.GetStreamGeometry004);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry005), GeometryClosure.GetStreamGeometry005);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry006), GeometryClosure.GetStreamGeometry006);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry007), GeometryClosure.GetStreamGeometry007);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry008), GeometryClosure.GetStreamGeometry008);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry009), GeometryClosure.GetStreamGeometry009);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry010), GeometryClosure.GetStreamGeometry010);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry011), GeometryClosure.GetStreamGeometry011);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry012), GeometryClosure.GetStreamGeometry012);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry013), GeometryClosure.GetStreamGeometry013);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry014), GeometryClosure.GetStreamGeometry014);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry015), GeometryClosure.GetStreamGeometry015);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry016), GeometryClosure.GetStreamGeometry016);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry017), GeometryClosure.GetStreamGeometry017);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry018), GeometryClosure.GetStreamGeometry018);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry019), GeometryClosure.GetStreamGeometry019);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry020), GeometryClosure.GetStreamGeometry020);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry021), GeometryClosure.GetStreamGeometry021);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry022), GeometryClosure.GetStreamGeometry022);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry023), GeometryClosure.GetStreamGeometry023);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry024), GeometryClosure.GetStreamGeometry024);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry025), GeometryClosure.GetStreamGeometry025);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry026), GeometryClosure.GetStreamGeometry026);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry027), GeometryClosure.GetStreamGeometry027);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry028), GeometryClosure.GetStreamGeometry028);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry029), GeometryClosure.GetStreamGeometry029);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry030), GeometryClosure.GetStreamGeometry030);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry031), GeometryClosure.GetStreamGeometry031);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry032), GeometryClosure.GetStreamGeometry032);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry033), GeometryClosure.GetStreamGeometry033);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry034), GeometryClosure.GetStreamGeometry034);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry035), GeometryClosure.GetStreamGeometry035);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry036), GeometryClosure.GetStreamGeometry036);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry037), GeometryClosure.GetStreamGeometry037);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry038), GeometryClosure.GetStreamGeometry038);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry039), GeometryClosure.GetStreamGeometry039);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry040), GeometryClosure.GetStreamGeometry040);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry041), GeometryClosure.GetStreamGeometry041);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry042), GeometryClosure.GetStreamGeometry042);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry043), GeometryClosure.GetStreamGeometry043);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry044), GeometryClosure.GetStreamGeometry044);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry045), GeometryClosure.GetStreamGeometry045);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry046), GeometryClosure.GetStreamGeometry046);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry047), GeometryClosure.GetStreamGeometry047);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry048), GeometryClosure.GetStreamGeometry048);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry049), GeometryClosure.GetStreamGeometry049);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry050), GeometryClosure.GetStreamGeometry050);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry051), GeometryClosure.GetStreamGeometry051);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry052), GeometryClosure.GetStreamGeometry052);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry053), GeometryClosure.GetStreamGeometry053);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry054), GeometryClosure.GetStreamGeometry054);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry055), GeometryClosure.GetStreamGeometry055);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry056), GeometryClosure.GetStreamGeometry056);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry057), GeometryClosure.GetStreamGeometry057);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry058), GeometryClosure.GetStreamGeometry058);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry059), GeometryClosure.GetStreamGeometry059);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry060), GeometryClosure.GetStreamGeometry060);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry061), GeometryClosure.GetStreamGeometry061);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry062), GeometryClosure.GetStreamGeometry062);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry063), GeometryClosure.GetStreamGeometry063);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry064), GeometryClosure.GetStreamGeometry064);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry065), GeometryClosure.GetStreamGeometry065);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry066), GeometryClosure.GetStreamGeometry066);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry067), GeometryClosure.GetStreamGeometry067);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry068), GeometryClosure.GetStreamGeometry068);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry069), GeometryClosure.GetStreamGeometry069);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry070), GeometryClosure.GetStreamGeometry070);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry071), GeometryClosure.GetStreamGeometry071);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry072), GeometryClosure.GetStreamGeometry072);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry073), GeometryClosure.GetStreamGeometry073);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry074), GeometryClosure.GetStreamGeometry074);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry075), GeometryClosure.GetStreamGeometry075);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry076), GeometryClosure.GetStreamGeometry076);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry077), GeometryClosure.GetStreamGeometry077);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry078), GeometryClosure.GetStreamGeometry078);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry079), GeometryClosure.GetStreamGeometry079);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry080), GeometryClosure.GetStreamGeometry080);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry081), GeometryClosure.GetStreamGeometry081);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry082), GeometryClosure.GetStreamGeometry082);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry083), GeometryClosure.GetStreamGeometry083);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry084), GeometryClosure.GetStreamGeometry084);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry085), GeometryClosure.GetStreamGeometry085);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry086), GeometryClosure.GetStreamGeometry086);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry087), GeometryClosure.GetStreamGeometry087);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry088), GeometryClosure.GetStreamGeometry088);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry089), GeometryClosure.GetStreamGeometry089);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry090), GeometryClosure.GetStreamGeometry090);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry091), GeometryClosure.GetStreamGeometry091);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry092), GeometryClosure.GetStreamGeometry092);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry093), GeometryClosure.GetStreamGeometry093);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry094), GeometryClosure.GetStreamGeometry094);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry095), GeometryClosure.GetStreamGeometry095);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry096), GeometryClosure.GetStreamGeometry096);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry097), GeometryClosure.GetStreamGeometry097);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry098), GeometryClosure.GetStreamGeometry098);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry099), GeometryClosure.GetStreamGeometry099);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry100), GeometryClosure.GetStreamGeometry100);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry101), GeometryClosure.GetStreamGeometry101);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry102), GeometryClosure.GetStreamGeometry102);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry103), GeometryClosure.GetStreamGeometry103);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry104), GeometryClosure.GetStreamGeometry104);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry105), GeometryClosure.GetStreamGeometry105);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry106), GeometryClosure.GetStreamGeometry106);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry107), GeometryClosure.GetStreamGeometry107);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry108), GeometryClosure.GetStreamGeometry108);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry109), GeometryClosure.GetStreamGeometry109);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry110), GeometryClosure.GetStreamGeometry110);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry111), GeometryClosure.GetStreamGeometry111);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry112), GeometryClosure.GetStreamGeometry112);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry113), GeometryClosure.GetStreamGeometry113);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry114), GeometryClosure.GetStreamGeometry114);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry115), GeometryClosure.GetStreamGeometry115);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry116), GeometryClosure.GetStreamGeometry116);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry117), GeometryClosure.GetStreamGeometry117);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry118), GeometryClosure.GetStreamGeometry118);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry119), GeometryClosure.GetStreamGeometry119);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry120), GeometryClosure.GetStreamGeometry120);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry121), GeometryClosure.GetStreamGeometry121);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry122), GeometryClosure.GetStreamGeometry122);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry123), GeometryClosure.GetStreamGeometry123);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry124), GeometryClosure.GetStreamGeometry124);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry125), GeometryClosure.GetStreamGeometry125);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry126), GeometryClosure.GetStreamGeometry126);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry127), GeometryClosure.GetStreamGeometry127);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry128), GeometryClosure.GetStreamGeometry128);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry129), GeometryClosure.GetStreamGeometry129);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry130), GeometryClosure.GetStreamGeometry130);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry131), GeometryClosure.GetStreamGeometry131);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry132), GeometryClosure.GetStreamGeometry132);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry133), GeometryClosure.GetStreamGeometry133);
            resources.AddDeferred(nameof(GeometryClosure.GetStreamGeometry134), GeometryClosure.GetStreamGeometry134);
            // Where two brush factories share a number, the Second, Third and Fourth suffixes keep
            // their keys distinct.
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4292667113), SecondaryBrushFactories.CreateBrush4292667113);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4292667113Second), SecondaryBrushFactories.CreateBrush4292667113Second);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush42935871862), SecondaryBrushFactories.CreateBrush42935871862);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush42924707622), SecondaryBrushFactories.CreateBrush42924707622);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush42912923922), SecondaryBrushFactories.CreateBrush42912923922);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush42875373202), SecondaryBrushFactories.CreateBrush42875373202);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4292145388), SecondaryBrushFactories.CreateBrush4292145388);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4292207077), SecondaryBrushFactories.CreateBrush4292207077);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4294441722), SecondaryBrushFactories.CreateBrush4294441722);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4293258993), SecondaryBrushFactories.CreateBrush4293258993);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4292667627), SecondaryBrushFactories.CreateBrush4292667627);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4290300111), SecondaryBrushFactories.CreateBrush4290300111);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4292206307), SecondaryBrushFactories.CreateBrush4292206307);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4294113016), SecondaryBrushFactories.CreateBrush4294113016);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4292732650), SecondaryBrushFactories.CreateBrush4292732650);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4290300111Second), SecondaryBrushFactories.CreateBrush4290300111Second);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4292930799), SecondaryBrushFactories.CreateBrush4292930799);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4290369751), SecondaryBrushFactories.CreateBrush4290369751);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4293324529), SecondaryBrushFactories.CreateBrush4293324529);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4278226051), SecondaryBrushFactories.CreateBrush4278226051);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4278235045), SecondaryBrushFactories.CreateBrush4278235045);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4278219629), SecondaryBrushFactories.CreateBrush4278219629);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4278230163), SecondaryBrushFactories.CreateBrush4278230163);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4279482542), SecondaryBrushFactories.CreateBrush4279482542);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4279482542Second), SecondaryBrushFactories.CreateBrush4279482542Second);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4279601746), SecondaryBrushFactories.CreateBrush4279601746);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4283590768), SecondaryBrushFactories.CreateBrush4283590768);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4279246887), SecondaryBrushFactories.CreateBrush4279246887);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4279246887Second), SecondaryBrushFactories.CreateBrush4279246887Second);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4281617237), SecondaryBrushFactories.CreateBrush4281617237);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4284774014), SecondaryBrushFactories.CreateBrush4284774014);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4289248194), SecondaryBrushFactories.CreateBrush4289248194);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4291614941), SecondaryBrushFactories.CreateBrush4291614941);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4286091418), SecondaryBrushFactories.CreateBrush4286091418);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4287339168), SecondaryBrushFactories.CreateBrush4287339168);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4290276864), SecondaryBrushFactories.CreateBrush4290276864);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4290132546), SecondaryBrushFactories.CreateBrush4290132546);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4279601746Second), SecondaryBrushFactories.CreateBrush4279601746Second);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4292670182), SecondaryBrushFactories.CreateBrush4292670182);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4280103482), SecondaryBrushFactories.CreateBrush4280103482);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4283590768Second), SecondaryBrushFactories.CreateBrush4283590768Second);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4289890052), SecondaryBrushFactories.CreateBrush4289890052);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4278746788), SecondaryBrushFactories.CreateBrush4278746788);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4280388432), SecondaryBrushFactories.CreateBrush4280388432);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4290209051), SecondaryBrushFactories.CreateBrush4290209051);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4286529440), SecondaryBrushFactories.CreateBrush4286529440);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4279725224), SecondaryBrushFactories.CreateBrush4279725224);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4289935930), SecondaryBrushFactories.CreateBrush4289935930);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4294967295), SecondaryBrushFactories.CreateBrush4294967295);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush0), SecondaryBrushFactories.CreateBrush0);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush1711276032), SecondaryBrushFactories.CreateBrush1711276032);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4292469220), SecondaryBrushFactories.CreateBrush4292469220);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4294967295Second), SecondaryBrushFactories.CreateBrush4294967295Second);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4287602853), SecondaryBrushFactories.CreateBrush4287602853);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush855638016), SecondaryBrushFactories.CreateBrush855638016);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush1715115661), SecondaryBrushFactories.CreateBrush1715115661);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4283391845), SecondaryBrushFactories.CreateBrush4283391845);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush42943756732), SecondaryBrushFactories.CreateBrush42943756732);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4294967295Third), SecondaryBrushFactories.CreateBrush4294967295Third);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush42937843082), SecondaryBrushFactories.CreateBrush42937843082);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush42910875682), SecondaryBrushFactories.CreateBrush42910875682);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4292337377), SecondaryBrushFactories.CreateBrush4292337377);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush42931924282), SecondaryBrushFactories.CreateBrush42931924282);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4290371033), SecondaryBrushFactories.CreateBrush4290371033);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4287537320Second), SecondaryBrushFactories.CreateBrush4287537320Second);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4288194735), SecondaryBrushFactories.CreateBrush4288194735);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4294967295Fourth), SecondaryBrushFactories.CreateBrush4294967295Fourth);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4289248194Second), SecondaryBrushFactories.CreateBrush4289248194Second);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4290300111Third), SecondaryBrushFactories.CreateBrush4290300111Third);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4279246887Third), SecondaryBrushFactories.CreateBrush4279246887Third);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4284774014Second), SecondaryBrushFactories.CreateBrush4284774014Second);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4278226051Second), SecondaryBrushFactories.CreateBrush4278226051Second);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4290276864Second), SecondaryBrushFactories.CreateBrush4290276864Second);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4290132546Second), SecondaryBrushFactories.CreateBrush4290132546Second);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4279601746Third), SecondaryBrushFactories.CreateBrush4279601746Third);
            resources.AddDeferred(nameof(SecondaryBrushFactories.CreateBrush4279482542Third), SecondaryBrushFactories.CreateBrush4279482542Third);
            // No geometry or brush is built at this point; each factory runs on the first lookup
            // of its key.
            return resources;
        }

        internal partial class XmlNamespaceInfoFactory
        {
            /// <summary>
            /// The icon resources use the same markup namespaces as the core provider, so the
            /// table is taken from it once and kept.
            /// </summary>
            public virtual IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> XmlNamespaces
            {
                get
                {
                    // The core table is fetched only on the first read. Later reads return the
                    // kept table without asking the provider again.
                    if (xmlNamespaceCache == null)
                    {
                        xmlNamespaceCache = CoreXmlNamespaceProvider.Instance.XmlNamespaces;
                    }

                    return xmlNamespaceCache;
                }
            }
        }
    }
}
