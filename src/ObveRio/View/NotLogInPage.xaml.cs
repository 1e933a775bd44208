using System.Security.Permissions;
using System.Windows.Controls;

namespace ObveRio.View
{
    /// <summary>
    /// Interaction logic for NotLogInPage.xaml
    /// </summary>
    public partial class NotLogInPage : UserControl
    {
        /// <summary>
        /// All content is declared in the XAML, and this only loads it.
        /// </summary>
        public NotLogInPage()
        {
            this.InitializeComponent();
        }
    }
}
