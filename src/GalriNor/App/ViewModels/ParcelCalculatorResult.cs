/*
 * Carries the parcel calculator's outcome: ArithmeticAnswer alone for an evaluated expression, or
 * the other three values for a split, with the unused members left null.
 */
namespace GalriNor.App.ViewModels
{
    public sealed record ParcelCalculatorResult
    {
        public ParcelCalculatorResult(double? ArithmeticAnswer, double? AreaPerParcel, int? NumberOfParcels, double? RemainingArea)
        {
            this.ArithmeticAnswer = ArithmeticAnswer;
            this.AreaPerParcel = AreaPerParcel;
            this.NumberOfParcels = NumberOfParcels;
            this.RemainingArea = RemainingArea;
        }

        public double? ArithmeticAnswer { get; init; }

        public double? AreaPerParcel { get; init; }

        public int? NumberOfParcels { get; init; }

        public double? RemainingArea { get; init; }

        /// <summary>
        /// Yields the four values in constructor order, for positional deconstruction.
        /// </summary>
        public void Deconstruct(out double? ArithmeticAnswer, out double? AreaPerParcel, out int? NumberOfParcels, out double? RemainingArea)
        {
            ArithmeticAnswer = this.ArithmeticAnswer;
            AreaPerParcel = this.AreaPerParcel;
            NumberOfParcels = this.NumberOfParcels;
            RemainingArea = this.RemainingArea;
        }
    }
}
