/*
 * Code-behind for one link item that passes its click to the view model of the list that owns it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AudioConnect.Views.Links
{
    /// <summary>
    /// Interaction logic for LinkView.xaml
    /// </summary>
    public partial class LinkView : UserControl
    {
        public LinkView()
        {
            InitializeComponent();
        }

        private void OnClick(object sender, RoutedEventArgs e)
        {
            // Requires this view's visual parent to be an item container of an ItemsControl whose
            // DataContext is a LinksVM, and its own DataContext to be a LinkVM; otherwise the
            // lookup or the casts fail.
            var owner = ItemsControl.ItemsControlFromItemContainer(VisualTreeHelper.GetParent(this));
            ((LinksVM)owner.DataContext).OnLinkClick((LinkVM)DataContext);
        }
    }
}
