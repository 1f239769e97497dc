/*
 * Prints the Viewbox passed as the command parameter, scaled uniformly so it fits the printer's
 * imageable area. Execute asks the user for a printer, scales and lays out the element for the
 * page, prints it, and then restores the element's earlier transform and on-screen size.
 */
using System;
using System.Windows.Controls;

namespace RaceCoordinator.Commands {
  public class Print : System.Windows.Input.ICommand {
    public Print() {
    }

    public bool CanExecute(object parameter) {
      return true;
    }

    public event EventHandler CanExecuteChanged;

    public void Execute(object parameter) {
      System.Windows.FrameworkElement visual = parameter as Viewbox;
      PrintDialog dialog = new PrintDialog();
      if (dialog.ShowDialog() == true) {
        //we need to print as close to the visual size on the screen as we can so everything fits on the page
        //so we calculate a scaling factor based on the available page size on the printer
        System.Printing.PrintCapabilities capabilities = dialog.PrintQueue.GetPrintCapabilities(dialog.PrintTicket);
        // Taking the smaller of the two ratios keeps the aspect ratio and makes both sides fit; an
        // 800x600 element on a 640x720 area gives min(0.8, 1.2) = 0.8.
        double scale = Math.Min(capabilities.PageImageableArea.ExtentWidth / visual.ActualWidth, capabilities.PageImageableArea.ExtentHeight / visual.ActualHeight);

        //then we apply the scaling transformation to the visual, keeping its original transform
        System.Windows.Media.Transform transform = visual.LayoutTransform;
        // While printing, the saved transform is replaced rather than combined with the scale; it
        // is put back after PrintVisual.
        visual.LayoutTransform = new System.Windows.Media.ScaleTransform(scale, scale);

        //we measure and arrange the visual to fit the printable area of the page
        System.Windows.Size size = new System.Windows.Size(visual.ActualWidth, visual.ActualHeight);
        // Measure and Arrange run after the transform is set, so the print pass lays out the
        // scaled element against the page area.
        visual.Measure(new System.Windows.Size(capabilities.PageImageableArea.ExtentWidth, capabilities.PageImageableArea.ExtentHeight));
        visual.Arrange(new System.Windows.Rect(new System.Windows.Point(capabilities.PageImageableArea.OriginWidth, capabilities.PageImageableArea.OriginHeight), new System.Windows.Size(capabilities.PageImageableArea.ExtentWidth, capabilities.PageImageableArea.ExtentHeight)));

        //now print the visual using PrintVisual
        dialog.PrintVisual(visual, "Print Results");

        //restore the original transform and layout of the visual
        visual.LayoutTransform = transform;
        // size was captured before the page layout, so this returns the element to its on-screen
        // dimensions.
        visual.Measure(size);
        visual.Arrange(new System.Windows.Rect(new System.Windows.Point(0, 0), size));
      }
    }

    private void PrintAspectRatio(System.Windows.FrameworkElement visual) {
      PrintDialog dlg = new PrintDialog();
      double userdefineDpi = 1.0;
      System.Printing.PrintCapabilities pc = dlg.PrintQueue.GetPrintCapabilities(dlg.PrintTicket);
      double dpiScale = Math.Min(pc.PageImageableArea.OriginWidth, pc.PageImageableArea.OriginHeight); //For WPF in this case Orign[Width|Height] is actually DPI
      double boundDpiScale = Math.Max(0, userdefineDpi - dpiScale); //Scales to the boundry based in user defined dpi.
		  // With userdefineDpi at 1.0, boundDpiScale is 0 whenever both origins are at least 1, so
		  // maxArea is the full extent; origins of 0.25 and 0.5 give 0.75, taking 1.5 off each
		  // dimension.
		  System.Windows.Size maxArea = new System.Windows.Size(pc.PageImageableArea.ExtentWidth - (boundDpiScale * 2), pc.PageImageableArea.ExtentHeight - (boundDpiScale * 2));
      double scale = Math.Min(maxArea.Width / visual.ActualWidth, maxArea.Height / visual.ActualHeight); //Get overall scale based on image size and  aria area
		  System.Windows.Size newSize = new System.Windows.Size(visual.ActualWidth * scale, visual.ActualHeight * scale); //Size after Scaling
		  // The element is placed at the imageable origin, pushed in by the same margin that was
		  // removed from each side of maxArea.
		  System.Windows.Point showAt = new System.Windows.Point(pc.PageImageableArea.OriginWidth + boundDpiScale, pc.PageImageableArea.OriginHeight + boundDpiScale); //ShowAt calcualting using BoundDPIScale
        // Apply basic scalling.
      System.Windows.Media.Transform oldTransform = visual.LayoutTransform;
      System.Windows.Size oldSize = new System.Windows.Size(visual.ActualWidth, visual.ActualHeight);
      visual.LayoutTransform = new System.Windows.Media.ScaleTransform(scale, scale);

      // Mesure and Arrange the Element.
      visual.Measure(newSize);
      // The earlier transform and layout are restored after printing.
      visual.Arrange(new System.Windows.Rect(showAt, newSize));

      // Print Elemnt
      dlg.PrintVisual(visual, "DRC Print Results");

      visual.LayoutTransform = oldTransform;
      visual.Measure(oldSize);
      visual.Arrange(new System.Windows.Rect(new System.Windows.Point(0, 0), oldSize));
    }

  }
}
