/*
 * Immutable row holding parameter name, value and description text, each set once in the
 * constructor.
 */
namespace GalriNor.App.ViewModels;

public sealed class ExportToKmlParameterRow
{
	public string Parameter { get; }

	public string Value { get; }

	public string Description { get; }

	public ExportToKmlParameterRow(string parameter, string value, string description)
	{
		this.Parameter = parameter;
		this.Value = value;
		this.Description = description;
	}
}
