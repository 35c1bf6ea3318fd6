namespace GalriNor.App.Services.Parcel;

/// <summary>自動繪製地籍圖時的分割後地號與標註處理結果。</summary>
internal sealed record AutoSketchResultantProcessingResult(
    int ResultantLotCount,
    int DeletedLabelCount,
    int ParcelLabelCount,
    int CornerLabelCount);
