/*
 * Identifies a tie point by survey project number, municipality or city, and monument name, as an
 * immutable value that can be built from a survey selection, compared, hashed, printed and
 * deconstructed. Equality and hashing use exact string comparison on all three fields, while
 * Matches compares against a selection through the store's normalized comparison, so a key can
 * match a selection without equalling a key built from that selection.
 */
namespace TiePoints;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GalriNor.App.Models.Survey;

public readonly struct TiePointKey : IEquatable<TiePointKey>
{
    public TiePointKey(
        string? surveyProjectNo,
        string? munCity,
        string? monumentName)
    {
        SurveyProjectNo = surveyProjectNo;
        MunCity = munCity;
        MonumentName = monumentName;
    }

    public string? SurveyProjectNo { get; init; }

    public string? MunCity { get; init; }

    public string? MonumentName { get; init; }

    /// <summary>
    /// Municipality is not required; a default key, or one built from a null selection, has all
    /// fields null and reports false.
    /// </summary>
    public bool HasValue =>
        !string.IsNullOrWhiteSpace(SurveyProjectNo) &&
        !string.IsNullOrWhiteSpace(MonumentName);

    public bool Matches(SurveyTiePointSelection selection)
    {
        return
            TiePointStore.AreEqualNormalized(
                selection.SurveyProjectNo,
                SurveyProjectNo) &&
            TiePointStore.AreEqualNormalized(
                selection.MunCity,
                MunCity) &&
            TiePointStore.AreEqualNormalized(
                selection.MonumentName,
                MonumentName);
    }

    /// <summary>
    /// A null selection yields default, whose HasValue is false, rather than throwing.
    /// </summary>
    public static TiePointKey FromSelection(
        SurveyTiePointSelection? selection)
    {
        return selection is null
            ? default
            : new TiePointKey(
                selection.SurveyProjectNo,
                selection.MunCity,
                selection.MonumentName);
    }

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(TiePointKey));
        builder.Append(" { ");

        // PrintMembers always returns true, so output ends with a space before the brace, for
        // example "TiePointKey { SurveyProjectNo = P1, MunCity = , MonumentName = M2, HasValue =
        // True }"; null fields print as empty.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append(nameof(SurveyProjectNo));
        builder.Append(" = ");
        builder.Append(SurveyProjectNo);
        builder.Append(", ");
        builder.Append(nameof(MunCity));
        builder.Append(" = ");
        builder.Append(MunCity);
        builder.Append(", ");
        builder.Append(nameof(MonumentName));
        builder.Append(" = ");
        builder.Append(MonumentName);
        builder.Append(", ");
        builder.Append(nameof(HasValue));
        builder.Append(" = ");
        builder.Append(HasValue.ToString());
        return true;
    }

    public static bool operator !=(
        TiePointKey left,
        TiePointKey right)
    {
        return !(left == right);
    }

    public static bool operator ==(
        TiePointKey left,
        TiePointKey right)
    {
        return left.Equals(right);
    }

    /// <summary>
    /// Field order matters: swapping the MunCity and MonumentName values generally gives a
    /// different hash. The same default comparer as Equals is used, so equal keys hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        return
            (((EqualityComparer<string?>.Default.GetHashCode(SurveyProjectNo) * -1521134295) +
              EqualityComparer<string?>.Default.GetHashCode(MunCity)) * -1521134295) +
            EqualityComparer<string?>.Default.GetHashCode(MonumentName);
    }

    public override bool Equals(object? obj)
    {
        return obj is TiePointKey identity && Equals(identity);
    }

    /// <summary>
    /// Ordinal and case-sensitive; two null fields count as equal.
    /// </summary>
    public bool Equals(TiePointKey other)
    {
        return
            EqualityComparer<string?>.Default.Equals(
                SurveyProjectNo,
                other.SurveyProjectNo) &&
            EqualityComparer<string?>.Default.Equals(
                MunCity,
                other.MunCity) &&
            EqualityComparer<string?>.Default.Equals(
                MonumentName,
                other.MonumentName);
    }

    /// <summary>
    /// Lets callers write var (project, city, monument) = key.
    /// </summary>
    public void Deconstruct(
        out string? surveyProjectNo,
        out string? munCity,
        out string? monumentName)
    {
        surveyProjectNo = SurveyProjectNo;
        munCity = MunCity;
        monumentName = MonumentName;
    }
}
