// Stand-in for OxyPlot.Wpf.PlotView (OxyPlot's WPF renderer, not served): shows the PlotModel as a PNG drawn by OxyPlot.SkiaSharp.
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OxyPlot.Wpf
{
    /// <summary>
    /// Shows a PlotModel as an image and redraws it when the model is invalidated or the control
    /// is resized. Mouse input is handed to the Controller (or a default PlotController).
    /// </summary>
    public class PlotView : Border, IPlotView
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register("Model", typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, OnModelChanged));

        public static readonly DependencyProperty ControllerProperty =
            DependencyProperty.Register("Controller", typeof(IPlotController), typeof(PlotView), new PropertyMetadata(null));

        private readonly Image image = new Image { Stretch = Stretch.None };
        private IPlotController defaultController;
        private bool renderPending;
        private bool updateDataPending;

        public PlotView()
        {
            Background = Brushes.Transparent;
            ClipToBounds = true;
            Child = image;
            SizeChanged += (s, e) => InvalidatePlot(false);
            Loaded += (s, e) => Attach(Model);
            Unloaded += (s, e) => Detach(Model);
        }

        public PlotModel Model
        {
            get { return (PlotModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        public IPlotController Controller
        {
            get { return (IPlotController)GetValue(ControllerProperty); }
            set { SetValue(ControllerProperty, value); }
        }

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (PlotView)d;
            view.Detach((PlotModel)e.OldValue);
            view.Attach((PlotModel)e.NewValue);
            view.InvalidatePlot(true);
        }

        /// <summary>
        /// A model is shown by one view at a time. A view made anew for the same model (for
        /// example when a list re-creates its items) takes the model over from the old one.
        /// </summary>
        private void Attach(PlotModel model)
        {
            // Unlike OxyPlot's WPF PlotView, where attaching a model already held by another view
            // throws, this stub first detaches the model from that view.
            if (model != null && model.PlotView != this)
            {
                ((IPlotModel)model).AttachPlotView(null);
                ((IPlotModel)model).AttachPlotView(this);
            }
        }

        private void Detach(PlotModel model)
        {
            if (model != null && model.PlotView == this)
            {
                ((IPlotModel)model).AttachPlotView(null);
            }
        }

        #region IPlotView

        public PlotModel ActualModel => Model;

        Model IView.ActualModel => Model;

        public IController ActualController => Controller ?? (defaultController ??= new PlotController());

        public OxyRect ClientArea => new OxyRect(0, 0, ActualWidth, ActualHeight);

        /// <summary>
        /// May be called from any thread; the drawing is done once on the UI thread.
        /// </summary>
        public void InvalidatePlot(bool updateData = true)
        {
            updateDataPending |= updateData;
            if (renderPending)
            {
                return;
            }
            renderPending = true;
            Dispatcher.BeginInvoke(new Action(Render));
        }

        private void Render()
        {
            renderPending = false;
            var model = Model;
            int width = (int)ActualWidth;
            int height = (int)ActualHeight;
            if (model == null || width <= 0 || height <= 0)
            {
                image.Source = null;
                return;
            }
            ((IPlotModel)model).Update(updateDataPending);
            updateDataPending = false;
            using (var stream = new MemoryStream())
            {
                new OxyPlot.SkiaSharp.PngExporter { Width = width, Height = height }.Export(model, stream);
                stream.Position = 0;
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                image.Source = bitmap;
            }
        }

        /// <summary>
        /// The tracker calls do nothing in this stub, so no tracker ever appears, unlike OxyPlot's
        /// WPF PlotView, which shows one over the plot.
        /// </summary>
        public void HideTracker() { }

        public void ShowTracker(TrackerHitResult trackerHitResult) { }

        public void HideZoomRectangle() { }

        /// <summary>
        /// No zoom rectangle is drawn here, unlike OxyPlot's WPF PlotView, which draws one during a
        /// zoom drag.
        /// </summary>
        public void ShowZoomRectangle(OxyRect rectangle) { }

        /// <summary>
        /// The cursor type is ignored in this stub, whereas OxyPlot's WPF PlotView changes the
        /// mouse cursor to match it.
        /// </summary>
        public void SetCursorType(CursorType cursorType) { }

        public void SetClipboardText(string text)
        {
            Clipboard.SetText(text);
        }

        #endregion

        #region Mouse input handed to the controller

        private static OxyModifierKeys Modifiers()
        {
            var keys = OxyModifierKeys.None;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) keys |= OxyModifierKeys.Shift;
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) keys |= OxyModifierKeys.Control;
            if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0) keys |= OxyModifierKeys.Alt;
            return keys;
        }

        private ScreenPoint Position(MouseEventArgs e)
        {
            var p = e.GetPosition(this);
            return new ScreenPoint(p.X, p.Y);
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            e.Handled = ActualController.HandleMouseWheel(this, new OxyMouseWheelEventArgs { Delta = e.Delta, Position = Position(e), ModifierKeys = Modifiers() });
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            CaptureMouse();
            var button = e.ChangedButton == MouseButton.Left ? OxyMouseButton.Left
                : e.ChangedButton == MouseButton.Right ? OxyMouseButton.Right
                : e.ChangedButton == MouseButton.Middle ? OxyMouseButton.Middle : OxyMouseButton.None;
            e.Handled = ActualController.HandleMouseDown(this, new OxyMouseDownEventArgs { ChangedButton = button, ClickCount = e.ClickCount, Position = Position(e), ModifierKeys = Modifiers() });
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            e.Handled = ActualController.HandleMouseMove(this, new OxyMouseEventArgs { Position = Position(e), ModifierKeys = Modifiers() });
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            e.Handled = ActualController.HandleMouseUp(this, new OxyMouseEventArgs { Position = Position(e), ModifierKeys = Modifiers() });
            ReleaseMouseCapture();
        }

        #endregion
    }
}
