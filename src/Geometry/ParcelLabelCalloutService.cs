/*
 * Keeps text labels tied to a boundary polyline in step with a leader and an optional rectangle.
 * Labels are tied to the polyline through XData that stores its handle. When a parcel label's
 * insertion point lies outside its polyline, the label is stacked with the related callout labels,
 * and a leader is drawn from a point inside the polyline to the stacked box. When the label lies
 * inside, any linked leader and box are deleted. Grip drags run through TryCreateGripState, which
 * snapshots start positions, and then MoveLabelGrip, which moves every snapshotted label by one
 * offset and calls UpdateCalloutPosition. Leaders and boxes store the label handle, the polyline
 * handle and the leader start in their own XData, so all lookups depend on stable handles.
 */
using System;
using System.Collections.Generic; // 配列や動的リスト / Arrays and dynamic lists
using System.Linq; // データ抽出と集計 / Data extraction and aggregation
using CadImport; // 図面データ / Drawing data
using Localization; // 文字列表 / String table
using SkiaSharp; // グラフィック描画ライブラリ / Graphics rendering library
using GalriNor.App.CAD.Annotation; // ラベル設定と状態 / Label settings and state
using GalriNor.App.CAD.Entities; // 図形データ定義 / Shape data definition
using GalriNor.App.CAD.Models; // CAD共通データ構造定義 / CAD common data structure definition

namespace Geometry;

/// <summary>
/// 地番・申請者ラベルと引出線を同期する
/// </summary>
public sealed class ParcelLabelCalloutService // 圃場枠ラベルと引出線を同期するサービス / Service synchronizing field boundary labels and callouts
{
    public const string CalloutXDataAppName = "SeltaNoCustomData"; // Callout用XData識別名 / Callout XData application identifier
    public const string ApplicationName = "SeltaNoParcelCalloutData"; // 引出線XDataの識別子名 / Identifier name of callout XData.
    public const string ParcelNoTag = "ParcelNo"; // 地番を保存する識別項目 / Key storing parcel number.
    public const string AreaTag = "Area"; // 面積値の保存キー / Key for storing area value.
    public const string ClaimantTag = "Claimant"; // 申請者の保存キー / Claimant's storage key
    public const string CalloutKey = "Callout"; // 引出線情報の識別項目 / Identifier for callout line info.
    public const string ParcelNoLayer = "PARCELNO"; // 地番文字レイヤ名 / Parcel number text layer name
    public const string ClaimantLayer = "CLAIMANT"; // 申請者文字レイヤ名 / Claimant text layer name
    public const string CalloutAutomaticValue = "AUTO"; // 引出線の自動配置値 / Callout automatic placement value
    public const string CalloutManualValue = "MANUAL_CALLOUT"; // 引出線の手動配置値 / Callout manual placement value
    private const string LeaderLayer = "LEADER"; // 引出線のレイヤ名 / Layer name of leaders
    private const string BoxLayer = "BOX"; // ラベル背景枠のレイヤ名 / Layer name of label background box
    /// <summary>
    /// Used as the coincidence distance and also to treat a point this close to the origin as
    /// unset, as in FindLeaderStart and GetFallbackLeaderStart.
    /// </summary>
    private const double NearPrecision = 0.000001; // 同一点とみなす距離閾値 / Distance threshold considered coincident
    /// <summary>
    /// Instance state, so the guard only covers calls on this service object; TryUpdateParcelLabels
    /// sets and clears it.
    /// </summary>
    private bool _isSynchronizing; // 同期処理中の再入防止フラグ / Reentrancy guard flag during synchronization

    /// <summary>
    /// 地番ラベルGripに対応するデータを見つける
    /// </summary>
    public bool TryCreateGripState(CadDrawing data, CadGripPoint grip, Func<ScEntity, bool> isEditable, out ParcelLabelGripState? state)
    {
        state = null;
        // Only texts whose XData holds a polyline handle can start a label drag; that handle
        // groups every label moved together.
        if (grip.Entity is not ScText selectedText || !TryReadLabelXData(selectedText, out var polylineHandle, out _))
        {
            return false;
        }

        var isParcelLabel = IsEditableParcelLabel(selectedText);
        var isCalloutLabel = IsCalloutText(selectedText);
        if (!isParcelLabel && !isCalloutLabel)
        {
            return false;
        }

        // A selected parcel label is its own anchor even if isEditable would reject it; from a
        // callout label the first editable parcel label on the same polyline is used, and without
        // one no drag state is created.
        var parcelLabel = isParcelLabel ? selectedText : FindParcelLabels(data, polylineHandle, isEditable).FirstOrDefault();
        if (parcelLabel == null)
        {
            return false;
        }

        // Start positions are snapshotted so that MoveLabelGrip places each label at its start
        // plus the total pointer offset, rather than adding up incremental moves.
        var labelStartPositions = new Dictionary<Guid, ScPoint>();
        foreach (var label in FindLabels(data, polylineHandle, parcelLabel, isEditable))
        {
            labelStartPositions[label.Id] = label.InsertionPoint;
        }
        // The selected text is recorded even when isEditable filtered it out of FindLabels;
        // MoveLabelGrip checks isEditable again before moving anything.
        if (!labelStartPositions.ContainsKey(selectedText.Id))
        {
            labelStartPositions[selectedText.Id] = selectedText.InsertionPoint;
        }

        // ParcelLabelStartPoint is the reference UpdateCalloutPosition uses to decide whether the
        // leader must be rebuilt.
        state = new ParcelLabelGripState
        {
            SelectedTextId = selectedText.Id,
            ParcelLabelId = parcelLabel.Id,
            PolylineHandle = polylineHandle,
            SelectedGripStartPoint = grip.WorldPoint,
            ParcelLabelStartPoint = parcelLabel.InsertionPoint,
            LabelStartPositions = labelStartPositions
        };
        return true;
    }

    /// <summary>
    /// 選択された地番・申請者ラベルそのものと、同じ圃場枠に属する地番・申請者ラベルを返す。
    /// UIはこの結果だけを編集許可集合に加えればよく、CAD本体へ地番・申請者の編集可能判定を入れない。
    /// </summary>
    public IReadOnlyList<ScEntity> CollectLabelEntities(
        CadDrawing data,
        IEnumerable<ScEntity> selectedEntities,
        Func<ScEntity, bool>? isEditable = null)
    {
        var connected = new List<ScEntity>();
        var added = new HashSet<Guid>();
        // A null predicate accepts every entity.
        bool AcceptEditable(ScEntity entity) => isEditable?.Invoke(entity) ?? true;
        // The Guid set keeps each entity once, in first-seen order, even when several selected
        // labels share one polyline.
        void AddConnected(ScEntity entity)
        {
            if (added.Add(entity.Id))
            {
                connected.Add(entity);
            }
        }

        foreach (var entity in selectedEntities)
        {
            AddConnected(entity); // 選択された図形そのもの / The selected entity itself
            if (entity is not ScText selectedText || !TryReadLabelXData(selectedText, out var polylineHandle, out _))
            {
                continue;
            }

            // 選択境界に関係する地番・申請者ラベルだけを返す。
            // 案内文などStringTypeを持たない通常文字は、独立して選択・移動させる。
            if (!IsEditableParcelLabel(selectedText) && !IsCalloutText(selectedText))
            {
                continue;
            }

            // Only one parcel label is added per selected callout label: the first editable one
            // found for its polyline.
            var parcelLabel = IsEditableParcelLabel(selectedText)
                ? selectedText
                : FindParcelLabels(data, polylineHandle, AcceptEditable).FirstOrDefault();
            if (parcelLabel != null)
            {
                AddConnected(parcelLabel);
            }

            foreach (var label in FindCalloutLabels(data, polylineHandle, AcceptEditable)) // 分離した地番・申請者ラベルも移動対象に含める / Include the separated parcel and applicant labels in move targets
            {
                AddConnected(label);
            }
        }

        return connected;
    }

    /// <summary>
    /// 地番・申請者ラベルの位置移動と引出線の同期を、アプリケーション層から再利用する単一窓口。
    /// 選択Gripを追随させ、関連する全ラベルを移動し、関連引出線を再配置する一連処理を隠蔽する。
    /// </summary>
    public void MoveLabelGrip(
        CadDrawing data,
        CadGripPoint parcelLabelGrip,
        ParcelLabelGripState state,
        ScPoint worldPoint,
        Func<ScEntity, bool> isEditable,
        ParcelLabelCalloutSettings calloutSettings,
        out CadGripPoint updatedGrip)
    {
        // Example: the grip started at (10,10) and the pointer is now at (13,8), so the offset is
        // (3,-2) and a label snapshotted at (20,5) goes to (23,3), however many move events came
        // before.
        var deltaX = worldPoint.PreciseX - state.SelectedGripStartPoint.PreciseX;
        var deltaY = worldPoint.PreciseY - state.SelectedGripStartPoint.PreciseY;
        foreach (var startPosition in state.LabelStartPositions)
        {
            // Labels deleted since the snapshot are skipped.
            if (data.Entities.FirstOrDefault(entity => entity.Id == startPosition.Key) is not ScText label)
            {
                continue;
            }

            if (!isEditable(label))
            {
                continue;
            }

            label.SetInsertionPoint(startPosition.Value.Translate(deltaX, deltaY));
        }

        // The leader is rebuilt only when both the parcel label and its polyline still exist;
        // UpdateCalloutPosition then does nothing if the parcel label is within NearPrecision of
        // its start.
        if (data.Entities.FirstOrDefault(entity => entity.Id == state.ParcelLabelId) is ScText parcelLabel
            && TryFindPolylineByHandle(data, state.PolylineHandle, out var polyline))
        {
            UpdateCalloutPosition(
                data,
                parcelLabel,
                polyline,
                state.ParcelLabelStartPoint,
                isEditable,
                calloutSettings);
        }

        // The returned grip is refreshed from the entity's current grips, so the caller keeps
        // dragging a grip that matches the moved text; if the entity is gone, only the point is
        // updated.
        var updatedParcelLabelEntity = data.Entities.FirstOrDefault(entity => entity.Id == parcelLabelGrip.EntityId);
        updatedGrip = updatedParcelLabelEntity == null
            ? parcelLabelGrip with { WorldPoint = worldPoint }
            : CreateParcelLabelGrip(updatedParcelLabelEntity, parcelLabelGrip, worldPoint);
    }

    /// <summary>
    /// 指定図形と引出線を再調整
    /// </summary>
    public bool UpdateCalloutPosition(CadDrawing data, ScText parcelLabel, ScPolyline polyline, ScPoint previousLabelPosition, Func<ScEntity, bool> isEditable, ParcelLabelCalloutSettings calloutSettings)
    {
        // Returns false without touching XData for texts that are not parcel labels and for moves
        // no longer than NearPrecision, such as a grip released where it was picked.
        if (!IsEditableParcelLabel(parcelLabel) || ScPoint.PreciseDistance(parcelLabel.InsertionPoint, previousLabelPosition) <= NearPrecision)
        {
            return false;
        }

        // For an open polyline, or one with fewer than three vertices, IsPointInsidePolyline is
        // always false, so the label is treated as outside and gets a callout.
        var isOutside = !IsPointInsidePolyline(polyline, parcelLabel.InsertionPoint);
        // XData is rewritten before either branch, so the stored callout marker follows the new
        // position even when no leader entities change.
        ApplyParcelLabelMetadata(parcelLabel, polyline, isOutside);
        if (!isOutside)
        {
            // Inside the polyline no leader is needed, so any leader and box linked to the label
            // handle are deleted; the result says whether any were found.
            return RemoveParcelEntities(data, parcelLabel.EnsureHandle());
        }

        var relatedLabels = FindCalloutLabels(data, polyline.EnsureHandle(), isEditable).ToList();
        return SynchronizeCallout(data, parcelLabel, polyline, relatedLabels, calloutSettings);
    }

    /// <summary>
    /// 圃場枠に属する地番ラベルの引出線を同期する
    /// </summary>
    public bool TryUpdateParcelLabels(CadDrawing data, ScPolyline polyline, Func<ScEntity, bool> isEditable, ParcelLabelCalloutSettings calloutSettings)
    {
        if (_isSynchronizing)
        {
            return false; // ガイド生成中の図形追加では再同期しない / Do not resynchronize while guides are being generated by an entity add.
        }

        // Cleared in finally so that an exception during rebuilding does not leave this service
        // refusing every later synchronization.
        _isSynchronizing = true;
        try
        {
            return SynchronizeCalloutCore(data, polyline, isEditable, calloutSettings);
        }
        finally
        {
            _isSynchronizing = false;
        }
    }

    private bool SynchronizeCalloutCore(CadDrawing data, ScPolyline polyline, Func<ScEntity, bool> isEditable, ParcelLabelCalloutSettings calloutSettings)
    {
        var changed = false;
        var polylineId = polyline.EnsureHandle();
        var parcelLabels = FindParcelLabels(data, polylineId, isEditable).ToList();
        // Collected once before the loop, so every parcel label on the polyline is stacked with
        // the same label objects, including positions already moved by earlier iterations.
        var allLabels = FindCalloutLabels(data, polylineId, isEditable).ToList();
        foreach (var parcelLabel in parcelLabels)
        {
            if (IsEditableParcelLabel(parcelLabel) && !IsPointInsidePolyline(polyline, parcelLabel.InsertionPoint))
            {
                ApplyParcelLabelMetadata(parcelLabel, polyline, true);
                changed |= SynchronizeCallout(data, parcelLabel, polyline, allLabels, calloutSettings);
                continue;
            }

            if (IsEditableParcelLabel(parcelLabel))
            {
                ApplyParcelLabelMetadata(parcelLabel, polyline, false);
                // Inside labels always count as changed because their XData was rewritten, even
                // when there was no leader or box to remove.
                changed = true;
            }
            changed |= RemoveParcelEntities(data, parcelLabel.EnsureHandle());
        }

        return changed;
    }

    /// <summary>
    /// Matches on the label handle only, case-insensitively, so the leader and box are removed
    /// together whatever polyline they name; returns false when nothing was linked.
    /// </summary>
    public bool RemoveParcelEntities(CadDrawing data, string labelHandle) // ラベルに紐づく引出線と枠を削除する / Delete callouts and boxes linked to the label
    {
        var calloutsToRemove = data.Entities
            .Where(entity => TryGetCalloutData(entity, out var linkedLabelHandle, out _, out _, out _) && linkedLabelHandle.Equals(labelHandle, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (calloutsToRemove.Count == 0)
        {
            return false;
        }

        foreach (var callout in calloutsToRemove)
        {
            data.RemoveEntity(callout);
        }
        return true;
    }

    /// <summary>
    /// 地番ラベルかどうかを判定する。
    /// </summary>
    public bool IsEditableParcelLabel(ScEntity entity)
    {
        // Requires a text on layer StringTable.Wz() with XData application StringTable.bLc(), a
        // readable polyline handle, and a type that is blank or StringTable.bvI().
        // ApplyParcelLabelMetadata writes bvI after the handle, so texts it has stamped keep
        // passing while they stay on that layer.
        return entity is ScText &&
            entity.LayerName.Equals(StringTable.Wz(), StringComparison.OrdinalIgnoreCase) &&
            entity.XData.ApplicationName.Equals(StringTable.bLc(), StringComparison.OrdinalIgnoreCase) &&
            TryReadLabelXData(entity, out _, out var type) &&
            (string.IsNullOrWhiteSpace(type) || type.Equals(StringTable.bvI(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 地番・申請者ラベルかどうかを判定する。
    /// </summary>
    public bool IsCalloutText(ScEntity entity)
    {
        // Because && binds tighter than ||, a text on layer StringTable.hT() qualifies whatever
        // its type. A text on StringTable.jC() also needs a blank type or StringTable.bvj(), which
        // is the value WriteLabelXData appends when hasCallout is true.
        return entity is ScText &&
            entity.XData.ApplicationName.Equals(StringTable.bLc(), StringComparison.OrdinalIgnoreCase) &&
            TryReadLabelXData(entity, out _, out var type) &&
            (entity.LayerName.Equals(StringTable.hT(), StringComparison.OrdinalIgnoreCase)
                || entity.LayerName.Equals(StringTable.jC(), StringComparison.OrdinalIgnoreCase) &&
                    (string.IsNullOrWhiteSpace(type) || type.Equals(StringTable.bvj(), StringComparison.OrdinalIgnoreCase)));
    }

    public bool HasManualCalloutItem(ScText text)
    {
        // True when any XData string equals StringTable.bvJ(), the last item
        // ApplyParcelLabelMetadata writes when hasCallout is true; its position in the list is not
        // checked.
        return text.XData.Items.Any(item => item.StringValue?.Equals(StringTable.bvJ(), StringComparison.OrdinalIgnoreCase) == true);
    }

    /// <summary>
    /// ハンドルに一致する圃場枠を探す
    /// Find the boundary polyline with the given handle
    /// </summary>
    public bool TryFindPolylineByHandle(CadDrawing data, string polylineId, out ScPolyline polyline)
    {
        // Handles are compared case-insensitively and the first match wins; when false is
        // returned, polyline is null.
        polyline = data.Entities.OfType<ScPolyline>().FirstOrDefault(item => item.EnsureHandle().Equals(polylineId, StringComparison.OrdinalIgnoreCase))!;
        return polyline != null;
    }

    /// <summary>
    /// ラベルXDataから圃場枠ハンドルと種別を読む
    /// Read the boundary handle and type from label XData
    /// </summary>
    public bool TryReadLabelXData(ScEntity entity, out string value, out string type)
    {
        value = string.Empty;
        type = string.Empty;
        if (!entity.XData.ApplicationName.Equals(StringTable.bLc(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The polyline handle is the first non-blank item with DXF group code 1005, the code used
        // for handles in extended data.
        var first = entity.XData.Items.FirstOrDefault(item => item.Code == 1005 && !string.IsNullOrWhiteSpace(item.StringValue));
        if (first?.StringValue == null)
        {
            return false;
        }

        // Trimmed so that surrounding spaces do not break the case-insensitive comparison with
        // EnsureHandle.
        value = first.StringValue.Trim();
        // The type is the first later item equal to StringTable.bvI() or StringTable.bvj(); other
        // strings are skipped, and type stays empty when none match, which both label predicates
        // accept.
        for (var index = entity.XData.Items.IndexOf(first) + 1; index < entity.XData.Items.Count; index++)
        {
            var itemType = entity.XData.Items[index].StringValue;
            if (!string.IsNullOrWhiteSpace(itemType) && (itemType.Equals(StringTable.bvI(), StringComparison.OrdinalIgnoreCase) || itemType.Equals(StringTable.bvj(), StringComparison.OrdinalIgnoreCase)))
            {
                type = itemType;
                break;
            }
        }
        return true;
    }

    /// <summary>
    /// 引出線とラベル枠を作り直す
    /// </summary>
    private bool SynchronizeCallout(CadDrawing data, ScText parcelLabel, ScPolyline polyline, IEnumerable<ScText> labels, ParcelLabelCalloutSettings calloutSettings)
    {
        var leaderLabels = new List<ScText> { parcelLabel };
        // The parcel label stays first as the stacking reference; the rest sort by GetLabelRole
        // and then top to bottom, so two role-0 labels at Y 40 and 55 follow it as 55, then 40.
        foreach (var label in labels.OrderBy(GetLabelRole).ThenByDescending(label => label.InsertionPoint.PreciseY))
        {
            if (label.Id != parcelLabel.Id)
            {
                leaderLabels.Add(label);
            }
        }

        // Labels are moved before their bounds are measured, so the box and the leader end fit the
        // stacked layout.
        ApplyLeaderSpacing(leaderLabels, calloutSettings.LabelSpacingFactor);
        if (!TryGetLabelBounds(leaderLabels, out var bounds, out var lineHeight))
        {
            return false;
        }

        LabelFactory.EnsureLayer(data, StringTable.dBz(), StringTable.bHV(), false);
        // Must run before RemoveParcelEntities: FindLeaderStart reuses the start of the existing
        // leader, and once that leader is deleted the start falls back to the polygon centroid, so
        // the arrow would jump on every drag.
        var leaderStart = FindLeaderStart(data, polyline, parcelLabel);
        var leaderEnd = GetLeaderEndPoint(leaderStart, bounds);
        // Deletes the old leader and box so that each rebuild leaves at most one of each per
        // label.
        RemoveParcelEntities(data, parcelLabel.EnsureHandle());
        var leader = new ScLeader(leaderStart, leaderEnd, (float)calloutSettings.ArrowSize, StringTable.dBz(), StringTable.bHx(), StringTable.bHv(), -1f);
        // Stores the label handle, the polyline handle, type StringTable.dDh() and the start
        // point; RemoveParcelEntities and FindLeaderStart find the leader again through these
        // values.
        leader.SetXData(CreateCalloutXData(parcelLabel, polyline, StringTable.dDh(), leaderStart));

        data.AddEntityInternal(leader); // 形状追加状態を反映する / Apply shape addition state

        if (calloutSettings.DrawRectangle)
        {
            // The corner radius is three quarters of the tallest line height but at least 0.5, for
            // example 0.75 for height 1 and 0.5 for height 0.4; the box stores the same leader
            // start as the leader.
            var rectangle = CreateLabelBoxPolyline(bounds, calloutSettings.FilletRectangle, Math.Max(lineHeight * 0.75, 0.5));
            rectangle.SetXData(CreateCalloutXData(parcelLabel, polyline, StringTable.dhJ(), leaderStart));
            data.AddEntityInternal(rectangle); // 形状追加状態を反映する / Apply shape addition state
        }

        return true;
    }

    private static void ApplyLeaderSpacing(IReadOnlyList<ScText> labels, double spacingFactor)
    {
        // With fewer than two labels there is nothing to stack.
        if (labels.Count < 2)
        {
            return;
        }

        var referenceLabel = labels[0];
        // Example: a reference at Y 100 with height 2.5 and factor 1.2 gives spacing 3, so later
        // labels go to Y 97, 94 and so on; a factor below 1 is raised to 1, which gives spacing
        // 2.5.
        var spacing = referenceLabel.Height * Math.Max(spacingFactor, 1d);
        var nextY = referenceLabel.InsertionPoint.PreciseY - spacing;
        foreach (var label in labels.Skip(1))
        {
            var point = label.InsertionPoint;
            // Only Y changes; X and Z are kept, and labels already within NearPrecision of their
            // slot are not rewritten.
            if (Math.Abs(point.PreciseY - nextY) > NearPrecision)
            {
                label.SetInsertionPoint(new ScPoint(point.PreciseX, nextY, point.PreciseZ));
            }

            nextY -= spacing;
        }
    }

    /// <summary>
    /// Ranks StringTable.hT() texts 0, StringTable.jC() texts 1 and all others 2, which sets their
    /// stacking order under the parcel label.
    /// </summary>
    private static int GetLabelRole(ScText text)
    {
        if (text.LayerName.Equals(StringTable.hT(), StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        return text.LayerName.Equals(StringTable.jC(), StringComparison.OrdinalIgnoreCase) ? 1 : 2;
    }

    /// <summary>
    /// Evaluated lazily and yields the parcel label first; a repeated label is absorbed by the
    /// Id-keyed dictionary in TryCreateGripState.
    /// </summary>
    private IEnumerable<ScText> FindLabels(CadDrawing data, string polylineId, ScText parcelLabel, Func<ScEntity, bool> isEditable)
    {
        yield return parcelLabel;
        foreach (var label in FindCalloutLabels(data, polylineId, isEditable))
        {
            yield return label;
        }
    }

    private IEnumerable<ScText> FindParcelLabels(CadDrawing data, string polylineId, Func<ScEntity, bool> isEditable)
    {
        // Re-scans every entity on each enumeration; the handle match is case-insensitive, like
        // every handle comparison in this class.
        return data.Entities.OfType<ScText>().Where(label => isEditable(label) && IsEditableParcelLabel(label) && TryReadLabelXData(label, out var attached, out _) && attached.Equals(polylineId, StringComparison.OrdinalIgnoreCase));
    }

    private IEnumerable<ScText> FindCalloutLabels(CadDrawing data, string polylineId, Func<ScEntity, bool> isEditable)
    {
        return data.Entities.OfType<ScText>().Where(label => isEditable(label) && IsCalloutText(label) && TryReadLabelXData(label, out var attached, out _) && attached.Equals(polylineId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Writes the five-item parcel-label form from ApplyParcelLabelMetadata, not the form that
    /// WriteLabelXData produces.
    /// </summary>
    public void ApplyCalloutXData(ScText text, ScPolyline polyline, bool hasCallout)
    {
        ApplyParcelLabelMetadata(text, polyline, hasCallout);
    }

    public void WriteLabelXData(ScText text, ScPolyline polyline, bool hasCallout)
    {
        // Writes the label value read from the polyline, the polyline's layer and its handle; with
        // hasCallout, StringTable.bvj() is appended, and TryReadLabelXData then returns it as the
        // type.
        var items = new List<CadXDataItem>(3)
        {
            CadXDataItem.FromString(GetLabelValue(polyline)),
            CadXDataItem.FromString(polyline.LayerName),
            CadXDataItem.FromHandle(polyline.EnsureHandle())
        };

        if (hasCallout)
        {
            items.Add(CadXDataItem.FromString(StringTable.bvj()));
        }

        text.SetXData(new CadXData
        {
            ApplicationName = StringTable.bLc(),
            Items = items
        });
    }

    private void ApplyParcelLabelMetadata(ScText text, ScPolyline polyline, bool hasCallout)
    {
        var xData = new CadXData
        {
            ApplicationName = StringTable.bLc()
        };
        // Always writes five items: the label value, the polyline layer, the handle, the type
        // StringTable.bvI(), and then StringTable.bvJ() or StringTable.bvi() depending on
        // hasCallout. A new CadXData is built each time instead of editing the existing items.
        List<CadXDataItem> items = new(5)
        {
            CadXDataItem.FromString(GetLabelValue(polyline)),
            CadXDataItem.FromString(polyline.LayerName),
            CadXDataItem.FromHandle(polyline.EnsureHandle()),
            CadXDataItem.FromString(StringTable.bvI()),
            CadXDataItem.FromString(hasCallout ? StringTable.bvJ() : StringTable.bvi())
        };
        xData.Items = items;
        text.SetXData(xData);
    }

    private static CadXData CreateCalloutXData(ScText label, ScPolyline polyline, string type, ScPoint leaderStart)
    {
        // Item order matters: TryGetCalloutData reads the first two handle items as label and then
        // polyline, the first string as type and the first point as the leader start.
        return new CadXData
        {
            ApplicationName = StringTable.dGg(),
            Items = new List<CadXDataItem>(4)
            {
                CadXDataItem.FromHandle(label.EnsureHandle()),
                CadXDataItem.FromHandle(polyline.EnsureHandle()),
                CadXDataItem.FromString(type),
                CadXDataItem.FromPoint(leaderStart)
            }
        };
    }

    private static bool TryGetCalloutData(ScEntity entity, out string labelId, out string polylineId, out string type, out ScPoint leaderStart)
    {
        labelId = string.Empty;
        polylineId = string.Empty;
        type = string.Empty;
        leaderStart = new ScPoint(0, 0, 0);
        // A different application name, or fewer than three items, means the entity is not a
        // leader or box built by SynchronizeCallout.
        if (!entity.XData.ApplicationName.Equals(StringTable.dGg(), StringComparison.OrdinalIgnoreCase) || entity.XData.Items.Count < 3)
        {
            return false;
        }

        // Group code 1005 marks handles; the first is read as the label handle and the second as
        // the polyline handle.
        var values = entity.XData.Items.Where(item => item.Code == 1005 && !string.IsNullOrWhiteSpace(item.StringValue)).ToList();
        if (values.Count < 2)
        {
            return false;
        }

        labelId = values[0].StringValue.Trim();
        polylineId = values[1].StringValue.Trim();
        // In DXF extended data, code 1000 is a string and 1010 is a point; a missing point leaves
        // the origin, which FindLeaderStart treats as unset.
        type = entity.XData.Items.FirstOrDefault(item => item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue))?.StringValue?.Trim() ?? string.Empty;
        leaderStart = entity.XData.Items.FirstOrDefault(item => item.Code == 1010)?.PointValue ?? leaderStart;
        return true;
    }

    private static bool TryGetLabelBounds(IEnumerable<ScText> labels, out SKRect bounds, out double lineHeight)
    {
        var initialized = false;
        bounds = SKRect.Empty;
        lineHeight = 0;
        foreach (var label in labels)
        {
            lineHeight = Math.Max(lineHeight, label.Height);
            var textBounds = label.GetBounds();
            if (!initialized)
            {
                // The first label replaces the empty starting rectangle, so the union never
                // includes it.
                bounds = textBounds;
                initialized = true;
                continue;
            }

            bounds.Union(textBounds);
        }

        // False only when no labels were passed.
        if (!initialized)
        {
            return false;
        }

        // Example: a tallest height of 2 gives padding of 1.6 left and right and 0.5 top and
        // bottom; for height 0.5 the minimums of 0.5 and 0.18 apply.
        var horizontalPadding = (float)Math.Max(lineHeight * 0.8, 0.5);
        var verticalPadding = (float)Math.Max(lineHeight * 0.25, 0.18);
        bounds.Inflate(horizontalPadding, verticalPadding);
        return true;
    }

    private static ScPoint FindLeaderStart(CadDrawing data, ScPolyline polyline, ScText parcelLabel)
    {
        // Used when no earlier callout for this label and polyline gives a start point.
        var fallback = GetPolygonCentroid(polyline);
        foreach (var callout in data.Entities)
        {
            if (TryGetCalloutData(callout, out var labelId, out var polylineId, out var type, out var storedLeaderStart) &&
                labelId.Equals(parcelLabel.EnsureHandle(), StringComparison.OrdinalIgnoreCase) &&
                polylineId.Equals(polyline.EnsureHandle(), StringComparison.OrdinalIgnoreCase) &&
                type.Equals(StringTable.dDh(), StringComparison.OrdinalIgnoreCase))
            {
                // A live leader's own Start is preferred over the stored point; a start outside
                // the polyline is walked back inside by GetFallbackLeaderStart.
                if (callout is ScLeader leader)
                {
                    return IsPointInsidePolyline(polyline, leader.Start) ? leader.Start : GetFallbackLeaderStart(polyline, leader.Start, fallback);
                }

                // For a box or other match, the stored point counts only when it is not the
                // origin; otherwise the scan goes on to later entities.
                if (ScPoint.PreciseDistance(storedLeaderStart, new ScPoint(0, 0, 0)) > NearPrecision)
                {
                    return IsPointInsidePolyline(polyline, storedLeaderStart) ? storedLeaderStart : GetFallbackLeaderStart(polyline, storedLeaderStart, fallback);
                }
            }
        }

        return fallback;
    }

    private static ScPoint GetLeaderEndPoint(ScPoint leaderStart, SKRect bounds)
    {
        // The leader ends on the side of the box that faces its start. Example with a box of Left
        // 10, Right 20, Top 5, Bottom 8: a start at (5,6) ends at (10,6.5), a start at (15,2) ends
        // at (15,5), and a start at (15,7) inside the box ends at (15,8).
        var centerY = (bounds.Top + bounds.Bottom) / 2d;
        if (leaderStart.PreciseX < bounds.Left)
        {
            return new ScPoint(bounds.Left, centerY, 0);
        }

        if (leaderStart.PreciseX > bounds.Right)
        {
            return new ScPoint(bounds.Right, centerY, 0);
        }

        // Top is the box's lowest Y, because world Y points up.
        if (leaderStart.PreciseY < bounds.Top)
        {
            return new ScPoint((bounds.Left + bounds.Right) / 2d, bounds.Top, 0);
        }

        return new ScPoint((bounds.Left + bounds.Right) / 2d, bounds.Bottom, 0);
    }

    private static ScPolyline CreateLabelBoxPolyline(SKRect bounds, bool fillet, double radius)
    {
        // Uses the same layer and trailing arguments as the leader built in SynchronizeCallout.
        return RectanglePolylines.CreateRectanglePolyline(
            bounds,
            fillet,
            radius,
            StringTable.dBz(),
            StringTable.bHx(),
            StringTable.bHv(),
            -1f);
    }

    private static bool IsPointInsidePolyline(ScPolyline polyline, ScPoint point)
    {
        // Open or degenerate outlines never contain a point, which makes every label on them count
        // as outside.
        if (!polyline.IsClosed || polyline.Vertices.Count < 3)
        {
            return false;
        }

        var inside = false;
        var vertices = polyline.Vertices;
        for (int index = 0, prevIndex = vertices.Count - 1; index < vertices.Count; prevIndex = index++)
        {
            var current = vertices[index];
            var previous = vertices[prevIndex];
            // Even-odd ray cast toward +X: an edge counts only if one end is above the point's Y
            // and the other is not, so horizontal edges and shared vertices are not counted twice.
            if ((current.PreciseY > point.PreciseY) == (previous.PreciseY > point.PreciseY))
            {
                continue;
            }

            var denominator = previous.PreciseY - current.PreciseY;
            // An edge that passes this test already has ends with different Y; a near-zero
            // difference is clamped to ±1e-12 to keep the division finite.
            if (Math.Abs(denominator) <= 1e-12)
            {
                denominator = denominator < 0 ? -1e-12 : 1e-12;
            }

            var intersectionX = (previous.PreciseX - current.PreciseX) * (point.PreciseY - current.PreciseY) / denominator + current.PreciseX;
            // Example: for the square 0..10 and point (5,5), the edge at x 0 lies to the left and
            // is ignored, while the edge at x 10 lies to the right and flips inside once, so the
            // point is inside.
            if (point.PreciseX < intersectionX)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    private static ScPoint GetFallbackLeaderStart(ScPolyline polyline, ScPoint labelPosition, ScPoint preferredStart)
    {
        // The target is preferredStart unless it is within NearPrecision of the origin, in which
        // case the centroid is used.
        var target = ScPoint.PreciseDistance(preferredStart, new ScPoint(0, 0, 0)) > NearPrecision ? preferredStart : GetPolygonCentroid(polyline);
        var deltaX = target.PreciseX - labelPosition.PreciseX;
        var deltaY = target.PreciseY - labelPosition.PreciseY;
        var distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        if (distance <= NearPrecision)
        {
            return target;
        }

        // Walks from labelPosition toward the target in steps of 0.2, at most 100 steps (20
        // units); a start 3 units outside along that line is inside after about 15 steps. If no
        // step lands inside, the target is returned even when it lies outside.
        var stepX = deltaX / distance * 0.2d;
        var stepY = deltaY / distance * 0.2d;
        var current = labelPosition;
        for (var step = 0; step < 100; step++)
        {
            current = current.Translate(stepX, stepY);
            if (IsPointInsidePolyline(polyline, current))
            {
                return current;
            }
        }

        return target;
    }

    private static ScPoint GetPolygonCentroid(ScPolyline polyline)
    {
        // No vertices gives the origin, which GetFallbackLeaderStart treats as unset.
        if (polyline.Vertices.Count == 0)
        {
            return new ScPoint(0, 0, 0);
        }

        double areaSum = 0;
        double centroidXSum = 0;
        double centroidYSum = 0;
        // Shoelace formula including the closing edge. Example: the square (0,0),(2,0),(2,2),(0,2)
        // gives cross products 0, 4, 4, 0, area 4 and an X sum of 24, so centroid X is 24/(6*4)=1,
        // and Y works out the same.
        for (var index = 0; index < polyline.Vertices.Count; index++)
        {
            var current = polyline.Vertices[index];
            var next = polyline.Vertices[(index + 1) % polyline.Vertices.Count];
            var crossProduct = current.PreciseX * next.PreciseY - next.PreciseX * current.PreciseY;
            areaSum += crossProduct;
            centroidXSum += (current.PreciseX + next.PreciseX) * crossProduct;
            centroidYSum += (current.PreciseY + next.PreciseY) * crossProduct;
        }

        var area = areaSum * 0.5;
        // The area is signed, so clockwise outlines give the same centroid; near-zero areas, such
        // as collinear vertices, fall back to the centre of the bounding box.
        if (Math.Abs(area) > 1e-10)
        {
            var centroidX = centroidXSum / (6d * area);
            var centroidY = centroidYSum / (6d * area);
            if (double.IsFinite(centroidX) && double.IsFinite(centroidY))
            {
                return new ScPoint(centroidX, centroidY, 0);
            }
        }

        return new ScPoint(
            (polyline.Vertices.Min(point => point.PreciseX) + polyline.Vertices.Max(point => point.PreciseX)) / 2d,
            (polyline.Vertices.Min(point => point.PreciseY) + polyline.Vertices.Max(point => point.PreciseY)) / 2d,
            0);
    }

    private static string GetLabelValue(ScEntity entity)
    {
        // Reads the polyline's own string items: the first one that starts with one of the five
        // StringTable prefixes wins, and the text after the prefix is trimmed and returned.
        foreach (var item in entity.XData.Items.Where(item => item.Code == 1000))
        {
            var value = item.StringValue?.Trim() ?? string.Empty;
            foreach (var prefix in new[] { StringTable.bvF(), StringTable.bvf(), StringTable.bvG(), StringTable.bvg(), StringTable.bvH() })
            {
                if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return value[prefix.Length..].Trim();
                }
            }
        }

        // Otherwise returns the first non-blank string that is neither one of the marker values
        // written into label XData nor the polyline's layer name, or empty when none is left.
        return entity.XData.Items.Where(item => item.Code == 1000)
            .Select(item => item.StringValue?.Trim() ?? string.Empty)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)
                && !value.Equals(StringTable.bvI(), StringComparison.OrdinalIgnoreCase)
                && !value.Equals(StringTable.bvi(), StringComparison.OrdinalIgnoreCase)
                && !value.Equals(StringTable.bvJ(), StringComparison.OrdinalIgnoreCase)
                && !value.Equals(entity.LayerName, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
    }

    private static CadGripPoint CreateParcelLabelGrip(ScEntity entity, CadGripPoint previous, ScPoint worldPoint)
    {
        // Matches on the grip type and index of the dragged grip; when nothing matches (Entity
        // null), the previous grip is reused with the entity and the pointer point replaced.
        var match = entity.GetGripPoints().FirstOrDefault(grip => grip.GripType == previous.GripType && grip.Index == previous.Index);
        if (match.Entity == null)
        {
            return previous with
            {
                Entity = entity,
                WorldPoint = worldPoint
            };
        }

        return match;
    }
}
