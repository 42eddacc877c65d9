using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows;

namespace RallaVia.UI3
{
    /// <summary>
    /// Designed for all observable properties and command hooks that the UI can access & use
    /// </summary>
    public partial class ViewModel : ObservableObject
    {
        #region Network

        [ObservableProperty]
        string _Location = string.Empty;
        /// <summary>
        /// Starts at local port 80 until a server is configured.
        /// </summary>
        [ObservableProperty]
        UriBuilder _Server = new UriBuilder("http://localhost:80");
        [ObservableProperty]
        string _Conninfo = string.Empty;
        #endregion

        #region Cloud Registration

        [ObservableProperty]
        string _License = string.Empty;
        [ObservableProperty]
        string _Register = string.Empty;
        [ObservableProperty]
        string _Connection = string.Empty;
        #endregion

        #region ExitHandling

        /// <summary>
        /// Actual exit action to actually fully exit the app when called.
        /// </summary>
        public Action Exit { get; set; } = () => { };

        /// <summary>
        /// Next action pushed by the view for when the current page is done and should move onto the next
        /// </summary>
        public Action Done { get; set; } = () => { };

        /// <summary>
        /// Next action to progress to the next page
        /// </summary>
        public Action Next { get; set; } = () => { };

        /// <summary>
        /// Back action to progress to previous page
        /// </summary>
        public Action Back { get; set; } = () => { };

        /// <summary>
        /// Used by ui to check if the current page view model has any validation issues.
        /// </summary>
        public Func<bool> ValidationFailed { get; set; } = () => false;
        #endregion

        #region Network Diagnostics

        /// <summary>
        /// Used by pages below idle to report back data when complete.
        /// </summary>
        public Action<object?> WaitCompleted { get; set; } = (_) => { };

        /// <summary>
        /// Used by idle to tell cancellable pages to clean up and return to main screen.
        /// </summary>
        public Action CancelWait { get; set; } = () => { };

        [ObservableProperty]
        Visibility _FaceMatchShow = Visibility.Collapsed;
        [ObservableProperty]
        string _FaceMatchHost = string.Empty;
        [ObservableProperty]
        string _FaceMatchConn = string.Empty;

        /// <summary>
        /// Set when the view model is built.
        /// </summary>
        [ObservableProperty]
        DateTimeOffset _ExecutionTime = DateTimeOffset.Now;

        [ObservableProperty]
        string _ProductTitle = "RallaVia Client";
        [ObservableProperty]
        string _DeviceName = string.Empty;
        [ObservableProperty]
        string _ClientId = string.Empty;
        [ObservableProperty]
        string _Version = string.Empty;


        /// <summary>
        /// Used by ui to check if this is the first run ie not activated at all
        /// </summary>
        [ObservableProperty]
        bool? _Initialized;

        /// <summary>
        /// Used by idle page to trigger generating a license request key
        /// </summary>
        public System.Windows.Input.ICommand GenerateLicenseRequest { get; set; } = null!;

        /// <summary>
        /// Used by idle page to trigger importing a license key
        /// </summary>
        public System.Windows.Input.ICommand ImportLicense { get; set; } = null!;

        /// <summary>
        /// Used by idle page to check if device is already activated and just recovering data
        /// </summary>
        public Func<Task<bool>> LicenseActivated = () => Task.FromResult<bool>(false);
        
        /// <summary>
        /// Used by idle page to trigger attempting to activate device
        /// </summary>
        public Func<string, Task> LicenseActivate = (string key) => Task.CompletedTask;

        /// <summary>
        /// Used by idle page to re-check license registration with license server
        /// </summary>
        public Func<Task> LicenseValidate = () => Task.CompletedTask;

        /// <summary>
        /// Defaults to a completed no-op until a view assigns it.
        /// </summary>
        public Func<Task> LicenseTrial = () => Task.CompletedTask;

        #endregion

        #region About info

        [ObservableProperty]
        bool _LicenseExpired = false;
        [ObservableProperty]
        string _Key = string.Empty;
        [ObservableProperty]
        string _LicenseExpiration = string.Empty;
        #endregion

        #region Cloud Migration
        /// <summary>
        /// Left null until a caller assigns it. It must be set before any use.
        /// </summary>
        public IContext Lookuping = null!;
        [ObservableProperty]
        bool _Lookuped = false;
        public Func<Task> LookupCancel = () => Task.CompletedTask;
        /// <summary>
        /// Defaults to a completed no-op. Lookup and LookupCancel are replaced by the page that
        /// runs the lookup.
        /// </summary>
        public Func<Task> Lookup = () => Task.CompletedTask;
        [ObservableProperty]
        string _LookupCode = string.Empty;
        #endregion

        #region Face Match
        [ObservableProperty]
        Visibility _ObjectVAShow = Visibility.Collapsed;
        [ObservableProperty]
        string _ObjectVAHost = string.Empty;
        [ObservableProperty]
        string _ObjectVAConn = string.Empty;
        [ObservableProperty]
        Visibility _PeopleCountShow = Visibility.Collapsed;
        [ObservableProperty]
        string _PeopleCountHost = string.Empty;
        [ObservableProperty]
        string _PeopleCountConn = string.Empty;
        #endregion

        #region Network Interactions

        [ObservableProperty]
        bool _AllowWebInput;
        [ObservableProperty]
        bool _AllowScreenTouch;
        [ObservableProperty]
        bool _Topmost;
        [ObservableProperty]
        bool _HideTaskbar;
        [ObservableProperty]
        bool _HideCursor;

        /// <summary>
        /// Nullable, unlike the other strings here, so no URL and an empty URL can be told apart.
        /// </summary>
        [ObservableProperty]
        string? _CloudUrl;
        #endregion

        #region Process Info
        [ObservableProperty]
        string _Dispatch = string.Empty;
        [ObservableProperty]
        string _Play = string.Empty;
        [ObservableProperty]
        string _Schedule = string.Empty;
        [ObservableProperty]
        string _Period = string.Empty;
        [ObservableProperty]
        string _Program = string.Empty;
        [ObservableProperty]
        string _Klite = string.Empty;
        [ObservableProperty]
        string _VLC = string.Empty;

        #endregion

        /// <summary>
        /// Starts as Release, so PublicCloud reads true and the other two cloud flags read false
        /// until a page picks another mode.
        /// </summary>
        public IExpress.Mode Solution = IExpress.Release;

        /// <summary>
        /// True for any mode other than Private or Premise, not only Release. Setting false changes
        /// nothing, so clearing a radio button never leaves the mode unset.
        /// </summary>
        public bool PublicCloud
        {
            get => Solution != IExpress.Private && Solution != IExpress.Premise;
            set
            {
                if (value) Solution = IExpress.Release;
                // Raised even when value is false, so the bound control re-reads the flag.
                // PrivateCloud and PremiseCloud are not notified here.
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Only true for Private. Setting false keeps the current mode.
        /// </summary>
        public bool PrivateCloud
        {
            get => Solution == IExpress.Private;
            set
            {
                if (value) Solution = IExpress.Private;
                OnPropertyChanged();

            }
        }
        /// <summary>
        /// Only true for Premise. Setting false keeps the current mode.
        /// </summary>
        public bool PremiseCloud
        {
            get => Solution == IExpress.Premise;
            set
            {
                if (value) Solution = IExpress.Premise;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Collapsed while Register is empty, so no deployment panel shows before registration. At
        /// most one of the three panels is visible at a time.
        /// </summary>
        public Visibility PublicSolution
        {
            get => (string.IsNullOrEmpty(Register) ||
                    Solution == IExpress.Private || Solution == IExpress.Premise)
                ? Visibility.Collapsed
                : Visibility.Visible;
            // Empty setter, so the binding never changes the value. The value only updates when a
            // notification is raised for this name.
            set { }
        }
        public Visibility PrivateSolution
        {
            get => !string.IsNullOrEmpty(Register) && Solution == IExpress.Private ? Visibility.Visible : Visibility.Collapsed;
            set { }
        }
        public Visibility PremiseSolution
        {
            get => !string.IsNullOrEmpty(Register) && Solution == IExpress.Premise ? Visibility.Visible : Visibility.Collapsed;
            set { }
        }
        /// <summary>
        /// Empty while Register is empty, otherwise the Type of the current mode.
        /// </summary>
        public string SolutionType
        {
            get => string.IsNullOrEmpty(Register) ? string.Empty : Solution.Type; 
            set { }
        }

        /// <summary>
        /// spHttps defaults to true. Null host and port mean no value was given.
        /// </summary>
        public record PrivateServerInfo
        {
            public bool spHttps { get; init; } = true;
            public string? spHost { get; init; } = null;
            public ushort? spPort { get; init; } = null;
        }

        /// <summary>
        /// Lets code outside the class raise change notification for derived properties, such as
        /// the solution visibilities after Register or Solution changes.
        /// </summary>
        public void PropertyUpdated(string name)
        {
            OnPropertyChanged(name);
        }
    }
}
