/*
 * Draws a half-transparent watermark over a Control through the adorner layer. The content sits in
 * a ContentPresenter that is the adorner's only visual child, offset by the control's margin and
 * padding. It is centred for ItemsControls other than ComboBox and shown only while the control is
 * visible. Hit testing is off, so input reaches the control underneath.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace DalbeTra.Ui.Helper
{
    internal class WatermarkAdorner : Adorner
    {
        private readonly ContentPresenter contentPresenter;

        public WatermarkAdorner(UIElement adornedElement, object watermark) : base(adornedElement)
        {
            IsHitTestVisible = false;

            contentPresenter = new ContentPresenter();
            contentPresenter.Content = watermark;
            contentPresenter.Opacity = 0.5;
            // Offsets the watermark so it starts where the control's content does; the Control
            // cast throws if the adorned element is not a Control.
            contentPresenter.Margin = new Thickness(Control.Margin.Left + Control.Padding.Left, Control.Margin.Top + Control.Padding.Top, 0, 0);

            if (Control is ItemsControl and not ComboBox)
            {
                contentPresenter.VerticalAlignment = VerticalAlignment.Center;
                contentPresenter.HorizontalAlignment = HorizontalAlignment.Center;
            }

            // A false IsVisible maps to Collapsed, so the watermark disappears along with the
            // control.
            var adornedControlVisibilityBinding = new Binding(nameof(IsVisible)) { Source = adornedElement, Converter = new BooleanToVisibilityConverter() };
            this.SetBinding(VisibilityProperty, adornedControlVisibilityBinding);
        }

        protected override int VisualChildrenCount => 1;

        private Control Control => (Control)AdornedElement;

        /// <summary>
        /// The index is ignored because the presenter is the only child.
        /// </summary>
        protected override Visual GetVisualChild(int index) => contentPresenter;

        protected override Size MeasureOverride(Size constraint)
        {
            // Measures to the control's current rendered size instead of the constraint, so the
            // adorner covers the control exactly.
            contentPresenter.Measure(Control.RenderSize);
            return Control.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            contentPresenter.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }
}
