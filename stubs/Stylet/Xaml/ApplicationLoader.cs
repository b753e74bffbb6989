// Stand-in for Stylet's ApplicationLoader, written from this repository's App.xaml: setting its
// Bootstrapper sets the bootstrapper up on the current application.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://github.com/canton7/Stylet", "Stylet.Xaml")]

namespace Stylet.Xaml
{
    public class ApplicationLoader : ResourceDictionary
    {
        private IBootstrapper bootstrapper;

        public IBootstrapper Bootstrapper
        {
            get => bootstrapper;
            set
            {
                bootstrapper = value;
                bootstrapper.Setup(Application.Current);
            }
        }
    }
}
