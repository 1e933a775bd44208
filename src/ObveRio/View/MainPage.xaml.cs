using System.Security.Permissions;
using System.Windows.Controls;

namespace ObveRio.View
{
    /// <summary>
    /// Interaction logic for MainPage.xaml
    /// </summary>
    public partial class MainPage : UserControl
    {
        /// <summary>
        /// All content is declared in the XAML, and this only loads it.
        /// </summary>
        public MainPage()
        {
            this.InitializeComponent();
        }
    }
}
