using NorleNia.Styles;
using Xamarin.Forms;

namespace NorleNia
{
    /// <summary>
    /// The start: the shared theme, then the light or dark one the phone asks for, and the sign-in
    /// page inside a NavigationPage.
    /// </summary>
    public class App : Application
    {
        public App()
        {
            Resources.MergedDictionaries.Add(new DefaultTheme());
            if (RequestedTheme == OSAppTheme.Dark)
            {
                Resources.MergedDictionaries.Add(new DarkTheme());
            }
            else
            {
                Resources.MergedDictionaries.Add(new LightTheme());
            }

            MainPage = new NavigationPage(new MainPage());
        }
    }
}
