using Xamarin.Forms;

namespace NorleNia
{
    /// <summary>
    /// The utility's messages to the signed-in member.
    /// </summary>
    public partial class Messaging : ContentPage
    {
        public Messaging()
        {
            InitializeComponent();
            BindingContext = new NewsViewModel();
        }
    }
}
