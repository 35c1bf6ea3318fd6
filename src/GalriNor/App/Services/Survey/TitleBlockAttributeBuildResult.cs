using System.Collections.Generic;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Survey;

/// <summary>Title Block 속성 추출 결과.</summary>
public sealed record TitleBlockAttributeBuildResult(
    IReadOnlyList<ScBlockAttributeReference> Attributes,
    IReadOnlyList<string> MissingTags);
