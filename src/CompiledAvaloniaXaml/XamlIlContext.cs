using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

/// <summary>
/// The context that a compiled resource factory builds its value in: the root object of the
/// dictionary being loaded, the parent service provider that asked for the value, and the static
/// providers (such as the markup namespace table) that answer before the parent does.
/// </summary>
public static class XamlIlContext
{
    public class Context<TTarget> : IServiceProvider, IRootObjectProvider, IUriContext, IAvaloniaXamlIlParentStackProvider
    {
        private readonly IServiceProvider? _parentServiceProvider;
        private readonly object[] _staticProviders;

        public Context(IServiceProvider? parentServiceProvider, object[]? staticProviders, string? baseUri)
        {
            _parentServiceProvider = parentServiceProvider;
            _staticProviders = staticProviders ?? Array.Empty<object>();
            if (!string.IsNullOrEmpty(baseUri))
            {
                BaseUri = new Uri(baseUri);
            }
        }

        public TTarget? RootObject { get; set; }

        public object? IntermediateRoot { get; set; }

        object IRootObjectProvider.RootObject => RootObject!;

        object IRootObjectProvider.IntermediateRootObject => IntermediateRoot ?? RootObject!;

        public Uri BaseUri { get; set; } = null!;

        public IEnumerable<object> Parents
        {
            get
            {
                var parentStack = _parentServiceProvider?.GetService(typeof(IAvaloniaXamlIlParentStackProvider)) as IAvaloniaXamlIlParentStackProvider;
                return parentStack?.Parents ?? Enumerable.Empty<object>();
            }
        }

        public object? GetService(Type serviceType)
        {
            if (serviceType == typeof(IRootObjectProvider) || serviceType == typeof(IUriContext) || serviceType == typeof(IAvaloniaXamlIlParentStackProvider))
            {
                return this;
            }

            foreach (var provider in _staticProviders)
            {
                if (serviceType.IsInstanceOfType(provider))
                {
                    return provider;
                }
            }

            return _parentServiceProvider?.GetService(serviceType);
        }
    }
}
