using System;
using System.Collections.Generic;
using System.Linq;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Scalc;

namespace GalriNor.App.Services.Project;

public sealed partial class ScalcProjectService
{
	/// <summary>
	/// Imports the entities of one block definition, carrying over the handle, XData and custom
	/// data of the entities that the block's previous definition (matched by name) held under the
	/// same id.
	/// </summary>
	private sealed class BlockEntityBuilder
	{
		public ScalcBlockDefinition? existing;

		private Dictionary<string, ScalcEntity>? existingEntitiesById;

		public ScalcEntity BuildEntityInBlock(CadEntityDocument entity, int index)
		{
			// The lookup follows the drawing's own: blank ids are skipped, ids are compared
			// ignoring case, and the first of any duplicates wins.
			existingEntitiesById ??= existing?.Entities
				.Where(item => !string.IsNullOrWhiteSpace(item.Id))
				.GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, ScalcEntity>();
			return ImportEntity(entity, index, existingEntitiesById);
		}
	}
}
