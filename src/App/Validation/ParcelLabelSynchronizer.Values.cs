using GalriNor.App.CAD.Entities;

namespace App.Validation;

public sealed partial class ParcelLabelSynchronizer
{
    /// <summary>
    /// The first string item of the label's XData that names a value of the enum (ignoring case),
    /// or the fallback when none does.
    /// </summary>
    private static TEnum ReadEnumValue<TEnum>(ScText label, TEnum fallback)
        where TEnum : struct, Enum
    {
        foreach (var item in label.XData.Items)
        {
            if (!string.IsNullOrWhiteSpace(item.StringValue)
                && Enum.TryParse(item.StringValue.Trim(), true, out TEnum value)
                && Enum.IsDefined(value))
            {
                return value;
            }
        }

        return fallback;
    }
}
