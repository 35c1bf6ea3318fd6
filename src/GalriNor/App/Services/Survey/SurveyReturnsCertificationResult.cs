namespace GalriNor.App.Services.Survey;

/// <summary>証明書DXF挿入の結果。</summary>
public sealed record SurveyReturnsCertificationResult(
    /// <summary>証明書ファイルを挿入したか（AI連携採用なら false）。</summary>
    bool Inserted,
    /// <summary>保存成功文言に追記する証明書側の説明。</summary>
    string Message,
    /// <summary>採用された証明書モード。</summary>
    Models.PlanCertificationMode Mode,
    /// <summary>挿入点。AI連携採用の場合は null。</summary>
    CAD.Entities.ScPoint? InsertionPoint,
    /// <summary>挿入したエンティティ数。</summary>
    int EntityCount,
    /// <summary>警告（通常空）。</summary>
    IReadOnlyList<string> Warnings);
