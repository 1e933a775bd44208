using System.Windows.Controls;

namespace ObveRio.View
{
    /// <summary>
    /// Interaction logic for NotifyUserCommunityPage.xaml
    /// </summary>
    public partial class NotifyUserCommunityPage : UserControl
    {
        /// <summary>
        /// All content is declared in the XAML, and this only loads it.
        /// </summary>
        public NotifyUserCommunityPage()
        {
            this.InitializeComponent();
        }
    }
}
