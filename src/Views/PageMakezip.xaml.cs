using System.Windows.Controls;
using R4180LkUpdateWzd.Models;

namespace R4180LkUpdateWzd.Views
{
    /// <summary>
    /// Page 0 with the CreateZIP option.
    /// </summary>
    public partial class PageMakezip : Page
    {
        public PageMakezip()
        {
            InitializeComponent();
            DataContext = Gloval.GetInstance().ZipMakeViewModel;
        }
    }
}
