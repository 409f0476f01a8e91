using System.Windows.Controls;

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
    }
}
