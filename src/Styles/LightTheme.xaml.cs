/*
 * Declares a resource dictionary that fills itself from the LightTheme XAML resource; construction
 * runs InitializeComponent, which calls __InitComponentRuntime to load the markup into this
 * instance.
 */
[assembly: global::Xamarin.Forms.Xaml.XamlResourceIdAttribute("NorleNia.Styles.LightTheme.xaml", "Styles/LightTheme.xaml", typeof(global::NorleNia.Styles.LightTheme))]

namespace NorleNia.Styles {
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    [global::Xamarin.Forms.Xaml.XamlFilePathAttribute("/Users/builder/Projects/NorleNia/NorleNia/Styles/LightTheme.xaml")]
    public partial class LightTheme : global::Xamarin.Forms.ResourceDictionary {

        public LightTheme() {
            this.InitializeComponent();
        }

        private void InitializeComponent() {
            this.__InitComponentRuntime();
        }

        private void __InitComponentRuntime() {
            // The type argument finds the XAML resource tied to LightTheme by the assembly
            // attribute above.
            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(LightTheme));
        }
    }
}
