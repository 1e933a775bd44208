/*
 * Gives two scroll areas their own mouse wheel handling by scrolling the sender directly and
 * consuming the event.
 */
using System.Security.Permissions;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObveRio.View
{
    /// <summary>
    /// Interaction logic for SubIssuePage.xaml
    /// </summary>
    public partial class SubIssuePage : UserControl
    {
        public SubIssuePage()
        {
            this.InitializeComponent();
        }

        private void ListViewScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            // Delta is positive when the wheel rolls away from the user, so subtracting it scrolls
            // up: an offset of 300 with a Delta of 120 gives 180. Handling the preview event keeps
            // nested controls from scrolling as well.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }
    }
}
