/*
 * Declares a resource dictionary that fills itself from the DarkTheme XAML resource: the
 * constructor calls InitializeComponent, which hands off to __InitComponentRuntime to load the
 * markup into this instance.
 */
[assembly: global::Xamarin.Forms.Xaml.XamlResourceIdAttribute("NorleNia.Styles.DarkTheme.xaml", "Styles/DarkTheme.xaml", typeof(global::NorleNia.Styles.DarkTheme))]

namespace NorleNia.Styles {
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    [global::Xamarin.Forms.Xaml.XamlFilePathAttribute("/Users/builder/Projects/NorleNia/NorleNia/Styles/DarkTheme.xaml")]
    public partial class DarkTheme : global::Xamarin.Forms.ResourceDictionary {

        public DarkTheme() {
            this.InitializeComponent();
        }

        private void InitializeComponent() {
            this.__InitComponentRuntime();
        }

        private void __InitComponentRuntime() {
            // The type argument finds the XAML resource tied to DarkTheme by the assembly
            // attribute above.
            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(DarkTheme));
        }
    }
}
