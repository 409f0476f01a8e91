/*
 * Code-behind for the links list view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace AudioConnect.Views.Links
{
    public partial class LinksView : UserControl
    {
        public LinksView()
        {
            InitializeComponent();
        }
    }
}
