using Microsoft.Win32;
using System.Windows;

namespace RallaVia.Client
{
    /// <summary>
    /// Interaction logic for app.xaml
    /// </summary>
    public partial class V3 : Application
    {
        protected override void OnStartup( StartupEventArgs e )
        {
            // On failed setup, shut down before base.OnStartup so Startup event handlers never
            // run.
            if( !App.Setup( this ) ) { Shutdown(); return; }

            // Start up the application
            base.OnStartup( e );
        }
    }
}
