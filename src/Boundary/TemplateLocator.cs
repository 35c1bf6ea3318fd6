/*
 * Builds the page template for a form kind, choosing the first template drawing that resolves. It
 * also resolves support-file paths through one shared locator. The drawing resolver is built over
 * the same locator, so lookups by both routes search in the same way.
 */
using System.IO;

using global::GalriNor.App.Services;
using global::Alignment;
using global::Platform;
using global::Localization;
using global::App.Validation;

namespace Boundary
{
    /// <summary>
    /// LDC の帳票ごとのページテンプレートを作り、テンプレ・サポートファイルのパスを解決する。
    /// </summary>
    public sealed class TemplateLocator
    {
        private readonly SupportFileLocator _locator;
        private readonly SupportDrawingResolver _drawingResolver;

        /// <summary>
        /// Falls back to the shared locator when none is passed.
        /// </summary>
        public TemplateLocator(SupportFileLocator? locator = null)
        {
            _locator = locator ?? SupportFileLocator.Shared;
            _drawingResolver = new SupportDrawingResolver(_locator);
        }

        /// <summary>
        /// Only FirstAlt gets the alternate layout; any other kind gets the main layout, tagged as
        /// First whatever kind was requested.
        /// </summary>
        public PageTemplate CreateTemplate(LotDescriptionFormKind kind)
        {
            PageTemplate template;
            if (kind == LotDescriptionFormKind.FirstAlt)
            {
                // The numbers are positional and map in order to the constructor parameters, from
                // gridLeftX through areaWidth; the two nulls remove the land-use and coordinate
                // columns.
                template = new PageTemplate(
                    kind,
                    FirstExistingFileName(StringTable.AltFormTemplateName(), StringTable.AltFormTemplateFallbackName()),
                    9.855, 61.41, 20, 9.38, 215.0, 12.19, 39.38,
                    null, null,
                    20.62, 4, 20.62, 19.69);
            }
            else
            {
                template = new PageTemplate(
                    LotDescriptionFormKind.First,
                    FirstExistingFileName(StringTable.MainFormTemplateName()),
                    9.855, 98.5, 17, 8.5, 215.0, 11.79, 27.58,
                    11.44, 26.18,
                    17.75, 4, 19.0, 24.25);
            }
            return template;
        }

        public string ResolveFile(string fileName) => ResolveSupportFile(fileName);

        /// <summary>
        /// Passes true as the resolver's second argument.
        /// </summary>
        public string ResolveSupportFile(string fileName) => _drawingResolver.GetSupportDrawingPath(fileName, true);

        public string LocateFile(string fileName, bool fallback = true) => _locator.ResolveWithFallback(fileName, fallback);

        /// <summary>
        /// Tries the candidates in the order given and returns only the file name of the first that
        /// resolves. If none resolves, it returns the first candidate unchanged, so at least one
        /// candidate is required.
        /// </summary>
        private string FirstExistingFileName(params string[] candidates)
        {
            foreach (var candidate in candidates)
            {
                SupportDrawingResolveResult result = _drawingResolver.ResolveSupportDrawing(candidate);
                if (result.Exists)
                {
                    return Path.GetFileName(result.Path);
                }
            }
            return candidates[0];
        }
    }
}
