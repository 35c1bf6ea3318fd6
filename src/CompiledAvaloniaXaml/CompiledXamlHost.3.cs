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
            var rootProvider = serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider;
            context.RootObject = rootProvider?.RootObject as ResourceDictionary;
            context.IntermediateRoot = context.RootObject;
            return context;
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
                    if (xmlNamespaceCache == null)
                    {
                        xmlNamespaceCache = CoreXmlNamespaceProvider2.Instance.XmlNamespaces;
                    }

                    return xmlNamespaceCache;
                }
            }
        }
    }
}
