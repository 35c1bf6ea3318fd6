/*
 * Pairs one named boundary segment of a block with its start and end points and the corrected
 * distance and bearing worked out for it. The constructor and Deconstruct take the same five
 * values in the same order, so a value can be built and unpacked in one statement, and record
 * equality compares all five.
 */
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Survey;

namespace Boundary;

public sealed record CorrectedSegment
{
    public CorrectedSegment(
        string BlockNumber,
        string SegmentName,
        ScPoint Start,
        ScPoint End,
        LdcCorrectedSegmentData Correction)
    {
        this.BlockNumber = BlockNumber;
        this.SegmentName = SegmentName;
        this.Start = Start;
        this.End = End;
        this.Correction = Correction;
    }

    public string BlockNumber { get; init; }

    public string SegmentName { get; init; }

    public ScPoint Start { get; init; }

    public ScPoint End { get; init; }

    public LdcCorrectedSegmentData Correction { get; init; }

    /// <summary>
    /// Outputs follow the constructor's parameter order, so positional patterns line up with how
    /// the value was built.
    /// </summary>
    public void Deconstruct(
        out string BlockNumber,
        out string SegmentName,
        out ScPoint Start,
        out ScPoint End,
        out LdcCorrectedSegmentData Correction)
    {
        BlockNumber = this.BlockNumber;
        SegmentName = this.SegmentName;
        Start = this.Start;
        End = this.End;
        Correction = this.Correction;
    }
}
