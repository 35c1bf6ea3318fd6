/*
 * Holds one mapping line's six fields as an immutable record, with a test for an all-empty row and
 * a copy whose text fields are trimmed.
 */
namespace Boundary;

public sealed record MappingEntry(global::System.String Code, global::System.String Layer, global::System.String Type, global::System.String Object, global::System.Boolean Tinable, global::System.String Color)
{
	public static MappingEntry Empty => new MappingEntry(string.Empty, string.Empty, string.Empty, string.Empty, false, string.Empty);

	/// <summary>
	/// Blank only when every text field is null or whitespace and Tinable is false.
	/// </summary>
	public global::System.Boolean IsBlank()
	{
		return global::System.String.IsNullOrWhiteSpace(Code) && global::System.String.IsNullOrWhiteSpace(Layer) && global::System.String.IsNullOrWhiteSpace(Type) && global::System.String.IsNullOrWhiteSpace(Object) && global::System.String.IsNullOrWhiteSpace(Color) && !Tinable;
	}

	public MappingEntry Trimmed()
	{
		return this with
		{
			Code = Code.Trim(),
			Layer = Layer.Trim(),
			Type = Type.Trim(),
			Object = Object.Trim(),
			Color = Color.Trim()
		};
	}
}
