/*
 * Draws a see-through image of a dragged element in the adorner layer over another element and
 * moves it by an offset the caller supplies. The constructor paints a rectangle, sized to the
 * dragged element, with a 0.7-opacity VisualBrush of that element. The adorner holds the rectangle
 * as its single visual child. UpdatePosition stores the offset and asks the parent layer to
 * refresh. The layer then calls GetDesiredTransform, which adds that offset to the base transform.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace RaceCoordinator
{
    /// <summary>
    /// A see-through copy of the dragged list entry that follows the mouse over the grid.
    /// </summary>
    public class AdornerDragDrop : Adorner
    {
        private Rectangle child_;
        private Point position_;

        public AdornerDragDrop(UIElement adornedElement, UIElement dragElement) : base(adornedElement)
        {
            child_ = new Rectangle();
            // The size is read once, from RenderSize, so an element not yet laid out gives a
            // zero-sized image.
            child_.Width = dragElement.RenderSize.Width;
            child_.Height = dragElement.RenderSize.Height;
            VisualBrush brush = new VisualBrush(dragElement);
            brush.Opacity = 0.7;
            child_.Fill = brush;
            // With hit testing off, drop targets under the cursor still receive the mouse.
            IsHitTestVisible = false;
            AddVisualChild(child_);
        }

        public void UpdatePosition(Point position)
        {
            position_ = position;
            AdornerLayer layer = Parent as AdornerLayer;
            // Parent is null until the adorner is added to a layer; the stored offset still
            // applies at the next layout.
            if (layer != null)
            {
                layer.Update(AdornedElement);
            }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            child_.Measure(constraint);
            return child_.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            child_.Arrange(new Rect(child_.DesiredSize));
            return finalSize;
        }

        protected override Visual GetVisualChild(int index)
        {
            return child_;
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            GeneralTransformGroup group = new GeneralTransformGroup();
            group.Children.Add(base.GetDesiredTransform(transform));
            // Applied after the base transform, so a position of (10, 20) shifts the image 10
            // right and 20 down.
            group.Children.Add(new TranslateTransform(position_.X, position_.Y));
            return group;
        }
    }
}
