/*
 * Turns a WPF element into a drop target. It shows an overlay adorner while a drag is over the
 * element and can show a mouse-following adorner that displays the dragged data. Drag events are
 * wired either to the target element or to the overlay adorner, depending on ManualShow. Each drag
 * is checked against IsAllowedDataCheck and an IDragDroppable found through the data context. When
 * the drag enters, a delayed task starts that activates the parent window if the drag is still
 * over the target when it fires. On drop, the IDragDroppable handles the data first, and the
 * public Drop event is raised only if nothing handled it.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using MeldaRix.Client.Core;
using MeldaRix.Client.Windows.Ui.Controls;
using MeldaRix.Client.Windows.Ui.Controls.DragDrop;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public class DragDropTarget : DependencyObject, IDisposable
    {
        #region instance fields
        /// <summary>
        /// Pending show request: set when Show could not find an adorner layer, or when the target
        /// unloads while showing. Target_Loaded then calls Show again.
        /// </summary>
        private Boolean shouldShow;
        private Boolean isShowing;
        private readonly IDragDropFeedback dragDropFeedback;
        private DragDropMouseAdorner mouseAdorner;
        /// <summary>
        /// When it fires, it activates the parent window only if that window is inactive and the
        /// last drag position still hits the target.
        /// </summary>
        private readonly DelayedTask activateWindowTask;
        private BaseWindow parentWindow;
        /// <summary>
        /// The most recent DragEnter args, read by IsOverTarget. Cleared on DragLeave, or when a
        /// hit test misses.
        /// </summary>
        private DragEventArgs lastDragEvent;
        #endregion

        #region public properties
        public FrameworkElement Target { get; private set; }
        public Adorner DragAdorner { get; set; }
        public DragDropEffects DragEffect { get; set; }
        public DroppableResolutionMode DroppableResolutionMode { get; set; }
        #endregion

        #region events
        public event DragEventHandler Drop;
        public event DragEventHandler DragEnter;
        public event DragEventHandler DragLeave;
        public event EventHandler Opened;
        public event EventHandler Closed;
        #endregion

        #region Creation
        /// <summary>
        /// Creates a MeldaRix DragDropTarget using an external drang drop state ui
        /// </summary>
        /// <param name="target">The target or ui element that the dragdrop effects will be registered to</param>
        /// <param name="dragOverlay">The outside ui overlay element used to display the drag over layer ui</param>
        /// <param name="manualShow">if true the developer is responsible for manual show and hiding of the drag ui state element</param>
        public DragDropTarget(FrameworkElement target, FrameworkElement dragOverlay, Boolean manualShow)
            : this(target, new AdornerContentPresenter(target, dragOverlay), manualShow)
        {
        }

        /// <summary>
        /// Creates a MeldaRix DragDropTarget using an external drang drop state ui
        /// </summary>
        /// <param name="target">The target or ui element that the dragdrop effects will be registered to</param>
        /// <param name="dragAdorner">The outside adorner element used to display the drag over layer ui</param>
        /// <param name="manualShow">if true the developer is responsible for manual show and hiding of the drag ui state element</param>
        public DragDropTarget(FrameworkElement target, Adorner dragAdorner = null, Boolean manualShow = false)
        {
            // ManualShow is set before Target, so its change callback sees a null Target and
            // returns; the constructor itself does the first event registration below.
            ManualShow = manualShow;
            Target = target;
            DragAdorner = dragAdorner;
            DragEffect = DragDropEffects.Copy;

            activateWindowTask = new DelayedTask(() =>
            {
                if (parentWindow != null && !parentWindow.IsActive && IsOverTarget())
                {
                    parentWindow.Activate();
                }
            }, 700, false, Ioc.DispatcherService);

            Target.Loaded += Target_Loaded;
            Target.Unloaded += Target_Unloaded;

            // Events go on the adorner only when an adorner exists and ManualShow is true; for
            // example, with no adorner and manualShow true, the target still receives the events.
            if (dragAdorner == null || !manualShow)
            {
                RegisterControl(Target);
            }
            else
            {
                RegisterControl(DragAdorner);
            }

            // Feedback callbacks exist only when the adorner is an AdornerContentPresenter whose
            // content implements IDragDropFeedback. The first constructor always creates such a
            // presenter.
            AdornerContentPresenter presenter = dragAdorner as AdornerContentPresenter;
            if (presenter != null)
            {
                dragDropFeedback = presenter.Content as IDragDropFeedback;
            }

            // Assigning content creates the mouse adorner, so by default every target has one.
            MouseAdornerContent = new DragDropMouseVisual();
        }
        #endregion

        #region Helpers
        private void RegisterControl(FrameworkElement ele)
        {
            ele.AllowDrop = true;
            ele.DragOver += Target_DragOver;
            ele.DragEnter += Target_DragEnter;
            ele.DragLeave += Target_DragLeave;
            ele.PreviewDrop += Target_Drop;
        }

        private void UnregisterControl(FrameworkElement ele)
        {
            ele.AllowDrop = false;
            ele.DragOver -= Target_DragOver;
            ele.DragEnter -= Target_DragEnter;
            ele.DragLeave -= Target_DragLeave;
            ele.PreviewDrop -= Target_Drop;
        }

        /// <summary>
        /// Also sets the default effect and hands the args to the droppable before validating.
        /// Returns true only if both checks pass; a missing check or a missing droppable counts as
        /// allowed.
        /// </summary>
        private Boolean AllowDrop(DragEventArgs e)
        {
            e.Effects = DragEffect;

            IDragDroppable droppable = FindCorrectDataContext(e);
            if (droppable != null)
            {
                droppable.DragDropArgs = e;
            }

            return (IsAllowedDataCheck == null || IsAllowedDataCheck(e)) && (droppable == null || droppable.IsValidDrop(e));
        }

        /// <summary>
        /// Removing before adding keeps the adorner in the layer only once. With no layer (target
        /// not yet in a visual tree), it sets shouldShow and the show happens on Loaded.
        /// </summary>
        public void Show()
        {
            if (DragAdorner != null)
            {
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(Target);
                if (layer != null)
                {
                    shouldShow = false;
                    layer.Remove(DragAdorner);
                    layer.Add(DragAdorner);
                    isShowing = true;

                    if (Opened != null)
                    {
                        Opened(this, EventArgs.Empty);
                    }
                }
                else
                {
                    shouldShow = true;
                }
            }
        }

        /// <summary>
        /// Always cancels a pending show. Closed is raised only when an adorner layer was found.
        /// </summary>
        public void Hide()
        {
            shouldShow = false;
            if (DragAdorner != null)
            {
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(Target);
                if (layer != null)
                {
                    layer.Remove(DragAdorner);
                    isShowing = false;
                    if (Closed != null)
                    {
                        Closed(this, EventArgs.Empty);
                    }
                }
            }
        }

        public Func<DragEventArgs, Boolean> IsAllowedDataCheck { get; set; }
        #endregion

        #region IDisposable
        /// <summary>
        /// Undoes the drop registration on both the target and the adorner, in whichever place the
        /// events were wired.
        /// </summary>
        public void Dispose()
        {
            Target.Loaded -= Target_Loaded;
            UnregisterControl(Target);

            if (DragAdorner != null)
            {
                UnregisterControl(DragAdorner);
            }
        }
        #endregion

        #region event handlers
        private void Target_Loaded(object sender, RoutedEventArgs e)
        {
            if (parentWindow == null)
            {
                // The parent window is looked up only on the first load and kept afterwards.
                parentWindow = Target.GetVisualParent<BaseWindow>();
            }

            if (shouldShow)
            {
                Show();
            }
        }

        /// <summary>
        /// Stores whether the overlay was visible, so the next Loaded restores it.
        /// </summary>
        private void Target_Unloaded(object sender, RoutedEventArgs e)
        {
            //If showing when unloaded show again on reload.
            shouldShow = isShowing;
        }

        /// <summary>
        /// Does nothing when MouseAdornerContent was set to null. Otherwise it re-adds the adorner,
        /// passes it the drag data and places it at the cursor.
        /// </summary>
        private void ShowMouseAdorner(DragEventArgs e)
        {
            if (mouseAdorner == null)
            {
                return;
            }

            AdornerLayer layer = AdornerLayer.GetAdornerLayer(Target);
            if (layer != null)
            {
                layer.Remove(mouseAdorner);
                layer.Add(mouseAdorner);

                DragDropMouseVisual visual = mouseAdorner.Content as DragDropMouseVisual;
                if (visual != null)
                {
                    visual.DragData = e.Data;
                }

                UpdateMouseAdornerPosition(e);
            }
        }

        private void HideMouseAdorner()
        {
            if (mouseAdorner == null)
            {
                return;
            }

            AdornerLayer layer = AdornerLayer.GetAdornerLayer(Target);
            if (layer != null)
            {
                layer.Remove(mouseAdorner);
            }
        }

        private void UpdateMouseAdornerPosition(DragEventArgs e)
        {
            if (mouseAdorner == null)
            {
                return;
            }

            // Takes the position from MouseUtilities relative to Target, not from the drag args.
            Point mousePosition = MouseUtilities.GetMousePosition(Target);

            mouseAdorner.LeftOffset = mousePosition.X;
            mouseAdorner.TopOffset = mousePosition.Y;
            // Lets the mouse visual bind to the droppable that is currently resolved.
            mouseAdorner.DataContext = FindCorrectDataContext(e);
        }

        /// <summary>
        /// On every move, a rejected drag hides the mouse adorner and marks the event handled with
        /// no effect.
        /// </summary>
        private void Target_DragOver(object sender, DragEventArgs e)
        {
            if (AllowDrop(e))
            {
                UpdateMouseAdornerPosition(e);
            }
            else
            {
                HideMouseAdorner();
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// The window-activation timer starts for every drag enter, even one rejected below.
        /// </summary>
        private void Target_DragEnter(object sender, DragEventArgs e)
        {
            lastDragEvent = e;
            activateWindowTask.Run();

            if (AllowDrop(e))
            {
                if (DragEnter != null)
                {
                    DragEnter(this, e);
                }

                // A DragEnter subscriber that sets Handled stops the overlay, the feedback and the
                // mouse adorner for this drag.
                if (e.Handled)
                {
                    HideMouseAdorner();
                    return;
                }

                if (!ManualShow)
                {
                    Show();
                }

                if (dragDropFeedback != null)
                {
                    dragDropFeedback.OnDragEnter();
                }

                ShowMouseAdorner(e);
            }
            else
            {
                HideMouseAdorner();
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Subscribers see the leave before the overlay hides; setting Handled keeps the overlay
        /// and skips the feedback.
        /// </summary>
        private void Target_DragLeave(object sender, DragEventArgs e)
        {
            lastDragEvent = null;
            HideMouseAdorner();

            if (DragLeave != null)
            {
                DragLeave(this, e);
            }

            if (e.Handled)
            {
                return;
            }

            if (!ManualShow)
            {
                Hide();
            }

            if (dragDropFeedback != null)
            {
                dragDropFeedback.OnDragLeave();
            }
        }

        /// <summary>
        /// Hit-tests the position of the last DragEnter against Target. On a miss it also forgets
        /// that event, so later calls return false.
        /// </summary>
        private Boolean IsOverTarget()
        {
            if (lastDragEvent == null)
            {
                return false;
            }

            Point position = lastDragEvent.GetPosition(Target);
            if (VisualTreeHelper.HitTest(Target, position) == null)
            {
                lastDragEvent = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// The overlay hides before the drop is processed. The droppable's asynchronous Drop is
        /// awaited, and the Drop event is raised only if there is no droppable or it returned
        /// false.
        /// </summary>
        private async void Target_Drop(object sender, DragEventArgs e)
        {
            HideMouseAdorner();

            if (!ManualShow)
            {
                Hide();
            }

            Boolean handled = false;
            IDragDroppable droppable = FindCorrectDataContext(e);
            if (droppable != null)
            {
                handled = await droppable.Drop(e.Data);
            }

            if (!handled && Drop != null)
            {
                Drop(this, e);
            }

            if (dragDropFeedback != null)
            {
                dragDropFeedback.OnDrop();
            }
        }

        /// <summary>
        /// Simple uses only the target's DataContext. Full first tries the data context of the
        /// drag's source element and falls back to the target's. Any other mode yields null, so
        /// drops are validated only by IsAllowedDataCheck.
        /// </summary>
        private IDragDroppable FindCorrectDataContext(DragEventArgs e)
        {
            switch (DroppableResolutionMode)
            {
                case DroppableResolutionMode.Simple:
                    return Target.DataContext as IDragDroppable;

                case DroppableResolutionMode.Full:
                    return e.GetSourceDataContext() as IDragDroppable
                            ?? Target.DataContext as IDragDroppable;
            }

            return null;
        }
        #endregion

        #region mouse adorner properties
        /// <summary>
        /// The setter creates the mouse adorner on the first non-null value, replaces its content
        /// on later ones, and drops the adorner when set to null.
        /// </summary>
        public object MouseAdornerContent
        {
            get { return (mouseAdorner != null) ? mouseAdorner.Content : null; }
            set
            {
                if (mouseAdorner == null && value != null)
                {
                    mouseAdorner = new DragDropMouseAdorner(Target);
                    mouseAdorner.FullSize = false;
                    mouseAdorner.IsHitTestVisible = false;
                    mouseAdorner.Content = value;
                }
                else if (value == null)
                {
                    mouseAdorner = null;
                }
                else
                {
                    mouseAdorner.Content = value;
                }
            }
        }
        #endregion

        #region properties
        public Boolean IsShowing
        {
            get { return isShowing; }
        }
        #endregion

        #region dependency properties
        #region ManualShow
        public static readonly DependencyProperty ManualShowProperty = DependencyProperty.Register("ManualShow",
            typeof (Boolean),
            typeof (DragDropTarget),
            new PropertyMetadata(false, ManualShow_Changed));

        public Boolean ManualShow
        {
            get { return (Boolean) GetValue(ManualShowProperty); }
            set { SetValue(ManualShowProperty, value); }
        }

        /// <summary>
        /// Moves the drag-event wiring when ManualShow changes. With an adorner and ManualShow
        /// true, the adorner becomes hit-testable and receives the events; otherwise the target
        /// does.
        /// </summary>
        private static void ManualShow_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DragDropTarget target = (DragDropTarget) d;
            if (target.Target == null)
            {
                return;
            }

            if (target.DragAdorner == null || !target.ManualShow)
            {
                if (target.DragAdorner != null)
                {
                    target.DragAdorner.IsHitTestVisible = false;
                    target.UnregisterControl(target.DragAdorner);
                }
                // Unregistering before registering keeps exactly one set of handlers on the
                // target.
                target.UnregisterControl(target.Target);
                target.RegisterControl(target.Target);
            }
            else
            {
                target.UnregisterControl(target.Target);
                target.DragAdorner.IsHitTestVisible = true;
                target.RegisterControl(target.DragAdorner);
            }
        }
        #endregion
        #endregion
    }
}
