using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using R4180LkUpdateWzd.Models;

namespace R4180LkUpdateWzd.Views
{
    /// <summary>
    /// Page 2: the controllers found, the one checked, and its units with what will be updated.
    /// </summary>
    public partial class PageLocate : Page
    {
        public PageLocate()
        {
            InitializeComponent();
            DataContext = Gloval.GetInstance().LocateWindowViewModel;
            UnitGrid.ItemsSource = PeripheralList.GetInstance().ruaListBeforeBind;
        }
    }

    /// <summary>
    /// ChkNum (int) to a check box: nonzero is checked; checked gives 1, unchecked 0.
    /// </summary>
    public class ChkNumConverter : IValueConverter
    {
        public object Convert(object aValue, Type aTargetType, object aParameter, CultureInfo aCulture)
        {
            return (aValue is int) && ((int)aValue != 0);
        }

        public object ConvertBack(object aValue, Type aTargetType, object aParameter, CultureInfo aCulture)
        {
            return (aValue is bool) && (bool)aValue ? 1 : 0;
        }
    }
}
