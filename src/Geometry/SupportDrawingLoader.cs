/*
 * Loads a support drawing from a resolve result or a plain path. The path must first map to a
 * supported format. The importer then reads the file twice, once for entities, blocks and layers
 * and once for block attribute definitions. Both outputs are packed into one result.
 */
using CadImport;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Services;

namespace Geometry
{
    public sealed class SupportDrawingLoader
    {
        private readonly CadEntityImporter _importer;

        public SupportDrawingLoader(CadEntityImporter importer = null)
        {
            // A null argument falls back to a new default importer.
            _importer = importer ?? new CadEntityImporter();
        }

        public async Task<SupportDrawingLoadResult> LoadAsync(SupportDrawingResolveResult resolveResult, CancellationToken cancellationToken = default(CancellationToken))
        {
            // A missing file raises FileNotFoundException with the resolver's message and base
            // name, before any import runs.
            if (!resolveResult.Exists)
            {
                throw new FileNotFoundException(resolveResult.BuildMissingMessage(), resolveResult.BaseName);
            }

            return await LoadAsync(resolveResult.Path, cancellationToken);
        }

        public async Task<SupportDrawingLoadResult> LoadAsync(string path, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The format is checked before any file is read, so an unsupported path fails early
            // with NotSupportedException.
            if (!CadEntityImporter.TryGetFormatFromPath(path, out var format))
            {
                throw new NotSupportedException(StringTable.eIW());
            }

            // The two reads run one after the other on the same path and token, so cancelling
            // during either one ends the whole load.
            CadDwgDxfImportResult importResult = await _importer.ImportDwgDxfAsync(path, cancellationToken, null);
            IReadOnlyList<ScBlockAttributeDefinition> attributeDefinitions = await _importer.ReadBlockAttributeDefinitionsAsync(path, cancellationToken);
            return new SupportDrawingLoadResult(path, format, importResult.Entities, importResult.BlockDefinitions, importResult.Layers, attributeDefinitions, importResult.Diagnostics, importResult.Summary);
        }
    }
}
