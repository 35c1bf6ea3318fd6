/*
 * Runs one polyline tray selection session. Begin binds a command, a drawing and an input
 * controller, snapshots the drawing's polylines and relays the controller's state changes; End
 * unbinds all of these. While a session is active, select and remove calls forward one polyline to
 * the command as a pick result, mark the drawing dirty and raise StateChanged. The selected set is
 * read from the command, and the local snapshot only supplies display numbers. Calls made while no
 * session is active do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadImport;
using Collections;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace Alignment
{
    public sealed class PolylineSelectionTrayCoordinator
    {
        /// <summary>
        /// Polylines of the drawing in entity order, captured at Begin and cleared at End.
        /// </summary>
        private readonly List<ScPolyline> polylines = new List<ScPolyline>();
        private IPolylineTraySelectionCommand? command;
        private CadDrawing? drawing;
        private CadInputController? inputController;
        private Action<bool>? activeChanged;
        private Action? stateChanged;

        public bool IsActive => command != null;

        public IReadOnlyList<ScPolyline> SelectedPolylines => command?.SelectedPolylines ?? Array.Empty<ScPolyline>();

        public event Action<bool>? ActiveChanged
        {
            add => activeChanged += value;
            remove => activeChanged -= value;
        }

        public event Action? StateChanged
        {
            add => stateChanged += value;
            remove => stateChanged -= value;
        }

        public void Begin(IPolylineTraySelectionCommand command, CadDrawing drawing, CadInputController inputController)
        {
            this.command = command;
            this.drawing = drawing;
            this.inputController = inputController;
            this.LoadPolylines();
            // Controller state changes are relayed as StateChanged for the whole session, and End
            // removes this handler.
            inputController.StateChanged += this.OnInputStateChanged;
            this.activeChanged?.Invoke(true);
            this.stateChanged?.Invoke();
        }

        public void End()
        {
            if (this.command == null)
            {
                return;
            }
            if (this.inputController != null)
            {
                // The handler is removed while the controller reference is still held, so the
                // ended session no longer reacts to the controller.
                this.inputController.StateChanged -= this.OnInputStateChanged;
            }
            this.command = null;
            this.drawing = null;
            this.inputController = null;
            this.polylines.Clear();
            // Only ActiveChanged(false) is raised here; StateChanged is not.
            this.activeChanged?.Invoke(false);
        }

        private void OnInputStateChanged()
        {
            this.stateChanged?.Invoke();
        }

        /// <summary>
        /// Returns a 1-based number, or 0 when the polyline is not in the snapshot; the third
        /// polyline gives 3.
        /// </summary>
        public int IndexOfPolyline(ScPolyline p)
        {
            int i = this.polylines.IndexOf(p);
            if (i >= 0)
            {
                return i + 1;
            }
            return 0;
        }

        public void SelectPolyline(ScPolyline p)
        {
            if (this.command == null)
            {
                return;
            }
            this.command.OnSelectionResult(new SingleItemList<ScEntity>(p), CadSelectionResultKind.Picked, false);
            this.NotifySelectionChanged();
        }

        /// <summary>
        /// Picks one of several overlapping polylines offered to the user; false while no command
        /// holds the tray, so the offer stays open.
        /// </summary>
        public bool TryAttachByLayerDisambiguation(ScPolyline p)
        {
            if (this.command == null)
            {
                return false;
            }
            this.SelectPolyline(p);
            return true;
        }

        public void RemovePolyline(ScPolyline p)
        {
            if (this.command == null)
            {
                return;
            }
            // This is the same call as SelectPolyline except that the last argument is true.
            this.command.OnSelectionResult(new SingleItemList<ScEntity>(p), CadSelectionResultKind.Picked, true);
            this.NotifySelectionChanged();
        }

        public void SubmitEmptyInput()
        {
            this.inputController?.SubmitInput(string.Empty);
        }

        public void Cancel()
        {
            this.inputController?.ResetCommand(true, true);
        }

        private void NotifySelectionChanged()
        {
            // The drawing is marked dirty before listeners are notified.
            this.drawing?.MarkDirty();
            this.stateChanged?.Invoke();
        }

        private void LoadPolylines()
        {
            this.polylines.Clear();
            if (this.drawing != null)
            {
                // The snapshot is taken once, so polylines added later get no number until the
                // next Begin.
                this.polylines.AddRange(this.drawing.Entities.OfType<ScPolyline>());
            }
        }
    }
}
