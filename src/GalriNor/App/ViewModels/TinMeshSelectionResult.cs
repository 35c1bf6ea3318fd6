using GalriNor.App.CAD.Entities;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Modal dialoqdan qayıdan seçim nəticəsidir.
/// </summary>
/// <param name="Surface">Seçilmiş TIN səth entity-si.</param>
/// <param name="UseLayer">True olsa layer bazlı resolve istifadə olunmalıdır.</param>
/// <param name="SelectedLayer">TIN layer adı (layer seçimində istifadəçinin seçdiyi layer, mesh seçimində mesh-in öz layeri).</param>
public sealed record TinMeshSelectionResult(ScTinSurface Surface, bool UseLayer, string SelectedLayer);
