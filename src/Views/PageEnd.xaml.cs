using System.Windows.Controls;
using R4180LkUpdateWzd.Models;

namespace R4180LkUpdateWzd.Views
{
    /// <summary>
    /// Page 4: the result and the versions the units report after the transfer.
    /// </summary>
    public partial class PageEnd : Page
    {
        public PageEnd()
        {
            InitializeComponent();
            DataContext = Gloval.VmInstance;
            AfterGrid.ItemsSource = PeripheralList.GetInstance().afterListSorted;
        }
    }
}
