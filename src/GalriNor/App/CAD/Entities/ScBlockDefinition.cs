using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using System.Diagnostics.CodeAnalysis;
using Collections;
using Localization;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Entities;

/// <summary>
/// CAD blok kütüphanesinde DXF BLOCK karşılığı olan yeniden kullanılabilir blok tanımını taşır.
/// </summary>
public sealed class ScBlockDefinition
{
    private readonly List<ScEntity> _entities;
    private SKRect _cachedBounds;
    private bool _boundsValid;
    private Guid _id = Guid.Empty;
    private readonly string _name;
    private readonly ScPoint _basePoint;
    private readonly IReadOnlyList<ScBlockAttributeDefinition> _attributeDefinitions;
    private readonly string _description;
    private readonly string _unit;
    private readonly bool _allowExplode;
    private readonly bool _annotative;
    private DateTimeOffset _createdAt;
    private CadXData _xData = new();

    /// <summary>
    /// ScBlockDefinition nesnesinin kimlik ve çalışma zamanı bilgilerini başlatır; verilen varlıkların ve attribute tanımlarının kopyalarını tutar.
    /// </summary>
    public ScBlockDefinition(string name, ScPoint basePoint, IEnumerable<ScEntity> entities, string description = "", string unit = "Unitless", bool allowExplode = true, IEnumerable<ScBlockAttributeDefinition>? attributeDefinitions = null)
    {
        // Each new definition gets a fresh Id; RestoreState can replace it later with a saved one.
        Id = Guid.NewGuid();
        _name = string.IsNullOrWhiteSpace(name)
            ? StringTable.DefaultBlockName()
            : name.Trim();
        _basePoint = basePoint;
        // Entities are cloned on the way in, so later changes to the caller's shapes do not affect
        // this definition or its cached bounds.
        _entities = entities.Select(static entity => entity.Clone()).ToList();
        List<ScBlockAttributeDefinition> attributeCopies = new();
        // A null attribute list is treated as empty, and each definition is cloned before it is
        // wrapped read-only.
        attributeCopies.AddRange((attributeDefinitions ?? Array.Empty<ScBlockAttributeDefinition>()).Select(static definition => definition.Clone()));
        _attributeDefinitions = new ListReadOnlyWrapper<ScBlockAttributeDefinition>(attributeCopies);
        _description = description;
        this._unit = string.IsNullOrWhiteSpace(unit)
            ? StringTable.DefaultBlockUnit()
            : unit;
        _allowExplode = allowExplode;
        // The creation time is the local time now; RestoreState overrides it when loading saved
        // state.
        CreatedAt = DateTimeOffset.Now;
    }

    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockDefinition.Id] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public Guid Id
    {
        get { return _id; }
        private set { _id = value; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockDefinition.Name] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public string Name
    {
        get { return _name; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockDefinition.BasePoint] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public ScPoint BasePoint
    {
        get { return _basePoint; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockDefinition.Entities] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public IReadOnlyList<ScEntity> Entities
    {
        // The inner list is returned as IReadOnlyList; a caller that casts it back to List could
        // change it without clearing the bounds cache.
        get { return _entities; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockDefinition.AttributeDefinitions] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public IReadOnlyList<ScBlockAttributeDefinition> AttributeDefinitions
    {
        get { return _attributeDefinitions; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockDefinition.Description] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public string Description
    {
        get { return _description; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockDefinition.Unit] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public string Unit
    {
        get { return this._unit; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockDefinition.AllowExplode] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public bool AllowExplode
    {
        get { return _allowExplode; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockDefinition.Annotative] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public bool Annotative
    {
        get { return _annotative; }
    }

    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockDefinition.CreatedAt] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public DateTimeOffset CreatedAt
    {
        get { return _createdAt; }
        private set { _createdAt = value; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockDefinition.XData] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public CadXData XData
    {
        get { return _xData; }
        private set { _xData = value; }
    }

    /// <summary>
    /// Tanımın kimliğini, oluşturulma zamanını ve XData bilgisini geri yükler; boş değerler yenileriyle değiştirilir.
    /// </summary>
    public void RestoreState(Guid id, DateTimeOffset createdAt, CadXData? xData)
    {
        // An empty Guid is replaced with a new one, so a definition never keeps Guid.Empty as its
        // Id after restoring.
        Id = id == Guid.Empty ? Guid.NewGuid() : id;
        // A default timestamp means no saved time, so it is replaced with the current local time.
        CreatedAt = createdAt == default ? DateTimeOffset.Now : createdAt;
        // The XData is cloned so the restored definition does not share it with the caller; null
        // becomes an empty XData.
        XData = xData?.Clone() ?? new CadXData();
    }
    /// <summary>
    /// Bu kod bloğunda ‘Clone’ işleminin oluşturulan kopyasını üretir.
    /// </summary>
    public ScBlockDefinition Clone()
    {
        // The constructor clones the entities and attributes again, so the copy shares no shapes
        // with this definition.
        var clone = new ScBlockDefinition(Name, BasePoint, _entities, Description, Unit, AllowExplode, AttributeDefinitions);
        // The Id and creation time are restored so the clone keeps this definition's identity
        // rather than the new Guid from the constructor.
        clone.RestoreState(Id, CreatedAt, XData);
        return clone;
    }

    /// <summary>
    /// Tanımdaki tüm varlıkların birleşik sınır dikdörtgenini döndürür; sonuç önbelleğe alınır.
    /// </summary>
    public SKRect GetBounds()
    {
        // The cache is never cleared in this class; it stays valid only because the entity list is
        // not changed after construction.
        if (_boundsValid)
        {
            return _cachedBounds;
        }
        if (_entities.Count == 0)
        {
            // With no entities, the bounds are a zero-size rectangle at the origin instead of an
            // empty or invalid rectangle.
            _cachedBounds = new SKRect(0f, 0f, 0f, 0f);
            _boundsValid = true;
            return _cachedBounds;
        }
        // Starting from the first entity's bounds avoids joining with the origin, which would
        // stretch the box to include (0,0).
        var bounds = _entities[0].GetCachedBounds();
        for (int i = 1; i < _entities.Count; i++)
        {
            // SKRect is a struct, so Union grows the local copy in place, not the rectangle stored
            // in the entity.
            bounds.Union(_entities[i].GetCachedBounds());
        }
        _cachedBounds = bounds;
        _boundsValid = true;
        return _cachedBounds;
    }
}
