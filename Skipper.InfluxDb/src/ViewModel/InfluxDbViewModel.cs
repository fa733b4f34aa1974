/*
 * Holds the InfluxDB connection settings that a settings view edits, and raises a change
 * notification on each assignment so bindings refresh. Load copies an InfluxConfiguration into the
 * bindable properties and keeps that object. Save writes the properties back into the same object,
 * so Load must run first. LoadInfluxFromSignalKAsync fills the same properties from a Signal K
 * server's plugin list, and the plugin it finds decides which version tab is shown.
 * ValidateSettings hands the check to an IInfluxDbService resolved from Splat.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Skipper.Core.Models;
using Skipper.InfluxDb.Configuration;
using Skipper.InfluxDb.Interfaces;
using Skipper.Interfaces;
using Skipper.ViewModels;
using Splat;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Skipper.InfluxDb.ViewModel
{
    /// <summary>
    /// View model for InfluxDB configuration
    /// </summary>
    public class InfluxDbViewModel : ViewModelBase
    {
        /// <summary>
        /// The two tab flags also serve as the version selector. Save stores V1 only when ShowV1Tab
        /// is true, so if both flags are false the result is V2.
        /// </summary>
        private bool _ShowV1Tab;
        private bool _ShowV2Tab;

        /// <summary>
        /// V1 values (Login, Password, IsAuthorizationRequired) and V2 values (Token, Organization)
        /// are kept side by side. Filling from Signal K sets only one version's values and leaves
        /// the other's as they were.
        /// </summary>
        private string _Address;
        private string _Login;
        private string _Password;
        private string _Token;
        private bool _IsAuthorizationRequired;
        private string _ObjectName;
        private string _Organization;

        /// <summary>
        /// Configuration
        /// </summary>
        public InfluxConfiguration Configuration { get; private set; }

        /// <summary>
        /// Should show V1 tab?
        /// </summary>
        public bool ShowV1Tab
        {
            get => _ShowV1Tab;
            set
            {
                _ShowV1Tab = value;
                // Each setter notifies even when the value is unchanged, so every assignment in
                // Load refreshes its binding.
                OnPropertyChanged(nameof(ShowV1Tab));
            }
        }

        /// <summary>
        /// Should show V2 tab?
        /// </summary>
        public bool ShowV2Tab
        {
            get => _ShowV2Tab;
            set
            {
                _ShowV2Tab = value;
                OnPropertyChanged(nameof(ShowV2Tab));
            }
        }

        /// <summary>
        /// InfluxDB instance address
        /// </summary>
        public string Address
        {
            get => _Address;
            set
            {
                _Address = value;
                OnPropertyChanged(nameof(Address));
            }
        }

        /// <summary>
        /// InfluxDB V1 login
        /// </summary>
        public string Login
        {
            get => _Login;
            set
            {
                _Login = value;
                OnPropertyChanged(nameof(Login));
            }
        }

        /// <summary>
        /// InfluxDB V1 password
        /// </summary>
        public string Password
        {
            get => _Password;
            set
            {
                _Password = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        /// <summary>
        /// InfluxDB V2 token
        /// </summary>
        public string Token
        {
            get => _Token;
            set
            {
                _Token = value;
                OnPropertyChanged(nameof(Token));
            }
        }

        /// <summary>
        /// Is authorization for InfluxDB V1 required?
        /// </summary>
        public bool IsAuthorizationRequired
        {
            get => _IsAuthorizationRequired;
            set
            {
                _IsAuthorizationRequired = value;
                OnPropertyChanged(nameof(IsAuthorizationRequired));
            }
        }

        /// <summary>
        /// InfluxDB V1 database or InfluxDB V2 bucket name
        /// </summary>
        public string ObjectName
        {
            get => _ObjectName;
            set
            {
                _ObjectName = value;
                OnPropertyChanged(nameof(ObjectName));
            }
        }

        /// <summary>
        /// InfluxDB V2 organization name
        /// </summary>
        public string Organization
        {
            get => _Organization;
            set
            {
                _Organization = value;
                OnPropertyChanged(nameof(Organization));
            }
        }

        /// <summary>
        /// Load settings from installed Signal K instance
        /// </summary>
        public ICommand LoadFromSKCommand { get; init; }

        /// <summary>
        /// Save command
        /// </summary>
        public ICommand SaveCommand { get; internal set; }

        /// <summary>
        /// View close command
        /// </summary>
        public ICommand CloseCommand { get; internal set; }

        /// <summary>
        /// Validate settings
        /// </summary>
        public Task<Result> ValidateSettings()
        {
            // The service is resolved on every call, so whichever IInfluxDbService is registered
            // at that moment performs the check.
            IInfluxDbService client = Locator.Current.GetService<IInfluxDbService>();
            return client.ValidateConnection();
        }

        internal async Task<Result> LoadInfluxFromSignalKAsync()
        {
            // Null means no matching plugin has been found yet. A match replaces it with Ok, and
            // if it is still null after the loop it becomes an error.
            Result result = null;
            var log = Locator.Current.GetService<ILog>();
            var signalKService = Locator.Current.GetService<ISignalKService>();

            try
            {
                var serverData = await signalKService.GetServerData("/skServer/plugins");
                string serverHost = new System.Uri(signalKService.GetServerUri()).Host;

                log.LogInformation("Loaded plugin configuration JSON from Signal K, parsing...");
                // A response that is not a JSON array skips the loop and ends in the "not found"
                // error.
                if (serverData is JArray configs)
                {
                    foreach (var configToken in configs)
                    {
                        if (configToken is not JObject plugin)
                        {
                            continue;
                        }

                        var pluginId = plugin["id"]?.Value<string>();
                        // The null-conditional chain turns a missing data or enabled key into
                        // false, so such plugins count as disabled.
                        bool enabled = plugin["data"]?["enabled"]?.Value<bool>() ?? false;
                        var config = plugin["data"]?["configuration"] as JObject;

                        // Plugins are checked in array order, and the first enabled plugin with a
                        // configuration object wins because each branch breaks out of the loop.
                        if (pluginId == "signalk-to-influxdb" && enabled && config is not null)
                        {
                            string protocol = config["protocol"]?.Value<string>();
                            string host = config["host"]?.Value<string>();
                            int? port = config["port"]?.Value<int?>();
                            if (host == "localhost" || host == "127.0.0.1")
                            {
                                host = serverHost;
                            }

                            ShowV1Tab = true;
                            ShowV2Tab = false;

                            Address = protocol != null && host != null ? $"{protocol}://{host}:{port ?? 8086}" : null;
                            ObjectName = config["database"]?.Value<string>();
                            Login = config["username"]?.Value<string>();
                            Password = config["password"]?.Value<string>();
                            // Authorization is inferred from the username: a missing or empty
                            // login sets it to false.
                            IsAuthorizationRequired = !string.IsNullOrEmpty(Login);

                            result = Result.Ok();
                            log.LogInformation("Loaded InfluxDB v1 configuration from Signal K!");
                            break;
                        }
                        else if (pluginId == "signalk-to-influxdb2" && enabled && config is not null)
                        {
                            // Only the first entry in influxes is used. A missing or empty array
                            // skips this plugin without setting a result, and the loop goes on to
                            // later entries.
                            if (config["influxes"] is JArray influxes && influxes.Count > 0)
                            {
                                var influx = influxes.First;
                                string url = influx["url"]?.Value<string>();
                                // A missing or unparsable URL is assigned unchanged, possibly as
                                // null.
                                if (System.Uri.TryCreate(url, System.UriKind.Absolute, out var parsedUri))
                                {
                                    if (parsedUri.Host == "localhost" || parsedUri.Host == "127.0.0.1")
                                    {
                                        url = $"{parsedUri.Scheme}://{serverHost}:{parsedUri.Port}{parsedUri.PathAndQuery}";
                                    }
                                }
                                ShowV1Tab = false;
                                ShowV2Tab = true;
                                Address = url;
                                ObjectName = influx["bucket"]?.Value<string>();
                                Organization = influx["org"]?.Value<string>();
                                Token = influx["token"]?.Value<string>();

                                log.LogInformation("Loaded InfluxDB v2 configuration from Signal K!");
                                result = Result.Ok();
                                break;
                            }
                        }
                    }
                }

                // Reached with null when no plugin matched or the response was not an array.
                if (result == null)
                {
                    result = Result.Error("No InfluxDB configuration found in Signal K!");
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from fetching the data, building the server URI or converting JSON
                // values becomes an error Result instead of propagating. Properties assigned
                // before the exception keep their new values.
                log.LogError("Unable to read InfluxDB configuration from SignalK", ex);
                result = Result.Error(ex);
            }

            return result;
        }

        /// <summary>
        /// Load configuration into view model
        /// </summary>
        /// <param name="configuration">
        /// InfluxDB configuration
        /// </param>
        public void Load(InfluxConfiguration configuration)
        {
            // The reference is kept, not copied, so Save later changes the caller's object in
            // place.
            Configuration = configuration;

            // A V1 configuration shows only the V1 tab and a V2 configuration only the V2 tab.
            ShowV1Tab = configuration.Version == InfluxDbVersion.V1;
            ShowV2Tab = configuration.Version == InfluxDbVersion.V2;

            ObjectName = configuration.ObjectName;
            Address = configuration.Address;
            Login = configuration.Login;
            Password = configuration.Password;
            Token = configuration.Token;
            IsAuthorizationRequired = configuration.IsAuthorizationRequired;
            Organization = configuration.Organization;
        }

        /// <summary>
        /// Save settings from UI to configuration
        /// </summary>
        public void Save()
        {
            // All fields are written whichever version is selected, so the stored configuration
            // also keeps the inactive version's values. Configuration is null until Load has run.
            Configuration.Version = ShowV1Tab ? InfluxDbVersion.V1 : InfluxDbVersion.V2;
            Configuration.Address = Address;
            Configuration.ObjectName = ObjectName;
            Configuration.Login = Login;
            Configuration.Password = Password;
            Configuration.Token = Token;
            Configuration.IsAuthorizationRequired = IsAuthorizationRequired;
            Configuration.Organization = Organization;
        }
    }
}
