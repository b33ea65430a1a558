/*
 * Defines a resource dictionary whose entries come from the DefaultTheme XAML resource, loaded
 * when the constructor runs InitializeComponent and then __InitComponentRuntime on the new
 * instance.
 */
[assembly: global::Xamarin.Forms.Xaml.XamlResourceIdAttribute("NorleNia.Styles.DefaultTheme.xaml", "Styles/DefaultTheme.xaml", typeof(global::NorleNia.Styles.DefaultTheme))]

namespace NorleNia.Styles {
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    [global::Xamarin.Forms.Xaml.XamlFilePathAttribute("/Users/builder/Projects/NorleNia/NorleNia/Styles/DefaultTheme.xaml")]
    public partial class DefaultTheme : global::Xamarin.Forms.ResourceDictionary {

        /// <summary>
        /// The dictionary holds none of its XAML entries until this call has finished.
        /// </summary>
        public DefaultTheme() {
            this.InitializeComponent();
        }

        private void InitializeComponent() {
            this.__InitComponentRuntime();
        }

        private void __InitComponentRuntime() {
            // LoadFromXaml finds the markup by the type that the assembly attribute registers.
            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(DefaultTheme));
        }
    }
}
