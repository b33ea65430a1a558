using Xamarin.Forms;

namespace NorleNia
{
    /// <summary>
    /// The service order page of the dashboard's account list.
    /// </summary>
    public partial class SOPage : ContentPage
    {
        public SOPage()
        {
            InitializeComponent();
        }
    }
}
