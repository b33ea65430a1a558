using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Essentials;

namespace NorleNia {
    
    
    [Xamarin.Forms.Xaml.XamlFilePathAttribute("/Users/Velbefen/Projects/NorleNia/NorleNia/Pages/LogoPage.xaml")]
    public partial class LogoPage : Xamarin.Forms.ContentPage {
        
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Xamarin.Forms.StackLayout Activity;
        
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Xamarin.Forms.ActivityIndicator activityIndicator;


        public string UserName { get; set; }

        [System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private void InitializeComponent() {
            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(LogoPage));
            Activity = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.StackLayout>(this, "Activity");
            activityIndicator = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.ActivityIndicator>(this, "activityIndicator");
        }

        public LogoPage() {
            this.InitializeComponent();
            UpdateInfo();

            BindingContext = this;
        }

        private async void UpdateInfo()
        {
            UserName = await SecureStorage.GetAsync("UserName");
        }
    }
    public class NewsItem
    {
        public string Header { get; set; }
        public string Text { get; set; }
    }
    public class NewsViewModel
    {
        public string UserName { get; set; }

        public NewsViewModel()
        {
            UpdateInfo();


            News = new ObservableCollection<NewsItem>();
            foreach (var x in LoadingPage1.dict)
            {
                News.Add(new NewsItem { Header = x.Key, Text = x.Value });
            }
            News = new ObservableCollection<NewsItem>(News.Reverse());
        }

        public ObservableCollection<NewsItem> News { get; set; }

        private async void UpdateInfo()
        {
            UserName = await SecureStorage.GetAsync("UserName");
        }
    }
}
