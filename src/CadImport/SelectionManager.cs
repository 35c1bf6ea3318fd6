/*
 * Tracks which entities are selected and keeps each entity's IsSelected flag in line with that
 * list. Apart from RemoveEntity, every selection change rewrites the flags over the entity list
 * the caller passes in, and then raises SelectionChanged. Alongside the entities it keeps their
 * Ids, so GetSelectedEntities can find the same selection in a rebuilt entity list. Separately,
 * PickEntityAt keeps the hit candidates from the last click and cycles through them when the user
 * clicks the same spot again.
 */
using GalriNor.App.CAD.Entities;

namespace CadImport;

public sealed class SelectionManager
{
    private readonly List<ScEntity> _selectedEntities = [];
    /// <summary>
    /// Holds the Ids of the last non-empty selection; it is updated only when a change leaves at
    /// least one entity selected.
    /// </summary>
    private readonly List<Guid> _selectedEntityIds = [];
    /// <summary>
    /// Holds the hits from the previous pick. _hitCandidateIndex points at the one last returned
    /// (-1 when there is none), and _lastHitWorld holds where it was picked.
    /// </summary>
    private readonly List<ScEntity> _hitCandidates = [];

    private ScPoint? _lastHitWorld;

    private int _hitCandidateIndex = -1;

    public ScEntity? SelectedEntity { get; private set; }

    public IReadOnlyList<ScEntity> SelectedEntities => _selectedEntities;

    public event Action? SelectionChanged;

    public void SetSelection(
        IReadOnlyList<ScEntity> entities,
        ScEntity? entity)
    {
        _selectedEntities.Clear();
        if (entity is not null)
        {
            _selectedEntities.Add(entity);
            CaptureSelectionIds(_selectedEntities);
        }

        SelectedEntity = entity;

        foreach (var item in entities)
        {
            // Uses reference equality, so only that exact instance is flagged; a null entity
            // clears every flag.
            item.IsSelected = ReferenceEquals(item, entity);
        }

        NotifySelectionChanged();
    }

    public void SetSelectionRange(
        IReadOnlyList<ScEntity> entities,
        IEnumerable<ScEntity> selectedEntities)
    {
        _selectedEntities.Clear();
        // Entries are kept as given, in order and without removing duplicates, unlike
        // AddToSelection.
        _selectedEntities.AddRange(selectedEntities);

        if (_selectedEntities.Count > 0)
        {
            CaptureSelectionIds(_selectedEntities);
        }

        SelectedEntity = _selectedEntities.FirstOrDefault();

        // With more than 8 selected, a hash set makes the membership test fast. With 8 or fewer,
        // an empty set is built and the list is scanned instead; for example, 3 selected over 1000
        // entities costs up to 3 comparisons per entity.
        var selectedSet = _selectedEntities.Count > 8
            ? new HashSet<ScEntity>(_selectedEntities)
            : new HashSet<ScEntity>();

        foreach (var item in entities)
        {
            item.IsSelected = selectedSet.Count > 0
                ? selectedSet.Contains(item)
                : _selectedEntities.Contains(item);
        }

        NotifySelectionChanged();
    }

    public void AddToSelection(
        IReadOnlyList<ScEntity> entities,
        IEnumerable<ScEntity> additionalEntities)
    {
        foreach (var additionalEntity in additionalEntities)
        {
            // Already selected entities are skipped, so each entity appears once and the original
            // order is kept.
            if (!_selectedEntities.Contains(additionalEntity))
            {
                _selectedEntities.Add(additionalEntity);
            }
        }

        RefreshSelectionFlags(entities);
    }

    public void RemoveFromSelection(
        IReadOnlyList<ScEntity> entities,
        IEnumerable<ScEntity> removedEntities)
    {
        var removedSet = new HashSet<ScEntity>(removedEntities);
        _selectedEntities.RemoveAll(removedSet.Contains);

        RefreshSelectionFlags(entities);
    }

    public IReadOnlyList<ScEntity> GetSelectedEntities(IReadOnlyList<ScEntity> entities)
    {
        if (_selectedEntityIds.Count == 0)
        {
            return [];
        }

        // ToDictionary throws if two entities share an Id. Ids with no match in the new list are
        // skipped, and the rest come back in their captured order.
        var entitiesById = entities.ToDictionary(entity => entity.Id);
        return _selectedEntityIds
            .Select(id => entitiesById.TryGetValue(id, out var entity) ? entity : null)
            .OfType<ScEntity>()
            .ToList();
    }

    public ScEntity? FindLastEntity(
        IEnumerable<ScEntity> hits,
        Func<ScEntity, bool> canSelect)
    {
        // Returns null when no hit passes canSelect.
        return hits.LastOrDefault(canSelect);
    }

    public void ClearPickState()
    {
        _hitCandidates.Clear();
        _lastHitWorld = null;
        _hitCandidateIndex = -1;
    }

    public ScEntity? PickEntityAt(
        ScPoint world,
        IReadOnlyList<ScEntity> hits,
        float cycleTolerance)
    {
        if (hits.Count == 0)
        {
            ClearPickState();
            return null;
        }

        // The candidate list is rebuilt when there was no previous pick, when the click moved more
        // than cycleTolerance from the last one, or when the hit Ids differ in count or order.
        // Otherwise the click counts as a repeat.
        var shouldRebuild = _lastHitWorld is not { } lastHitWorld
            || ScPoint.Distance(lastHitWorld, world) > cycleTolerance
            || _hitCandidates.Count != hits.Count
            || !_hitCandidates.Select(entity => entity.Id).SequenceEqual(hits.Select(entity => entity.Id));

        if (shouldRebuild)
        {
            _hitCandidates.Clear();
            _hitCandidates.AddRange(hits);
            _hitCandidateIndex = 0;
            _lastHitWorld = world;
            return _hitCandidates[_hitCandidateIndex];
        }

        // A repeat advances the index and wraps around: hits A, B and C at one spot return A, then
        // B, then C, then A again.
        _hitCandidateIndex = (_hitCandidateIndex + 1) % _hitCandidates.Count;
        // Because each click's point is stored, the tolerance is measured from the latest click,
        // not the first.
        _lastHitWorld = world;
        return _hitCandidates[_hitCandidateIndex];
    }

    public void ResetSelection(IReadOnlyList<ScEntity> entities)
    {
        // SetSelection raises SelectionChanged before the pick state is cleared.
        SetSelection(entities, null);
        ClearPickState();
    }

    public void DeselectAll(IReadOnlyList<ScEntity> entities)
    {
        _selectedEntities.Clear();
        SelectedEntity = null;

        foreach (var entity in entities)
        {
            entity.IsSelected = false;
        }

        ClearPickState();
        NotifySelectionChanged();
    }

    /// <summary>
    /// Called after the drawing's entity list was replaced or extended: selected entities no
    /// longer in the list are dropped and the selection flags are set again for the new list.
    /// </summary>
    public void NotifyEntitySetChanged(IReadOnlyList<ScEntity> entities)
    {
        var present = new HashSet<ScEntity>(entities);
        _selectedEntities.RemoveAll(entity => !present.Contains(entity));
        RefreshSelectionFlags(entities);
    }

    public void RemoveEntity(ScEntity entity)
    {
        // Only the selection list and SelectedEntity change. The entity's IsSelected flag and the
        // captured Ids stay as they were, and the event fires only if the entity was selected.
        if (_selectedEntities.Remove(entity))
        {
            SelectedEntity = _selectedEntities.FirstOrDefault();
            NotifySelectionChanged();
        }
    }

    private void RefreshSelectionFlags(IReadOnlyList<ScEntity> entities)
    {
        // Shared by the add, remove and entity-set paths; the flag pass works like the one in
        // SetSelectionRange.
        SelectedEntity = _selectedEntities.FirstOrDefault();
        if (_selectedEntities.Count > 0)
        {
            CaptureSelectionIds(_selectedEntities);
        }

        var selectedSet = _selectedEntities.Count > 8
            ? new HashSet<ScEntity>(_selectedEntities)
            : new HashSet<ScEntity>();

        foreach (var item in entities)
        {
            item.IsSelected = selectedSet.Count > 0
                ? selectedSet.Contains(item)
                : _selectedEntities.Contains(item);
        }

        NotifySelectionChanged();
    }

    private void CaptureSelectionIds(IEnumerable<ScEntity> entities)
    {
        // The Ids are replaced wholesale, so they follow the selection's order.
        _selectedEntityIds.Clear();
        _selectedEntityIds.AddRange(entities.Select(entity => entity.Id));
    }

    private void NotifySelectionChanged()
    {
        SelectionChanged?.Invoke();
    }
}
