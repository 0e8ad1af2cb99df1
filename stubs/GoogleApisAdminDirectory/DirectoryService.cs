// Stands in for Google.Apis.Admin.Directory.directory_v1 (Google's Admin SDK Directory API client, which is not served):
// the Chrome OS devices' members that GSuiteAPI calls, sent over HTTP to the directory at the initializer's BaseUri.
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Services;
using Newtonsoft.Json;

namespace Google.Apis.Admin.Directory.directory_v1
{
    public class DirectoryService : BaseClientService
    {
        public DirectoryService(Initializer initializer) : base(initializer)
        {
            Chromeosdevices = new ChromeosdevicesResource(this);
        }

        public override string Name
        {
            get => "admin";
        }
        public override string BaseUri
        {
            get => BaseUriOverride ?? "https://admin.googleapis.com/";
        }
        public override string BasePath
        {
            get => "";
        }
        public override IList<string> Features
        {
            get => new string[0];
        }
        public virtual ChromeosdevicesResource Chromeosdevices { get; }
    }

    public class ChromeosdevicesResource
    {
        private readonly DirectoryService _service;

        public ChromeosdevicesResource(DirectoryService service)
        {
            _service = service;
        }

        private string Path(string customerId)
        {
            return "admin/directory/v1/customer/" + customerId + "/devices/chromeos";
        }

        public ListRequest List(string customerId)
        {
            return new ListRequest(_service, Path(customerId));
        }

        public DirectoryRequest<string> MoveDevicesToOu(ChromeOsMoveDevicesToOu body, string customerId, string orgUnitPath)
        {
            return new DirectoryRequest<string>(_service, HttpMethod.Post, Path(customerId) + "/moveDevicesToOu?orgUnitPath=" + System.Uri.EscapeDataString(orgUnitPath), body);
        }

        public DirectoryRequest<string> Action(ChromeOsDeviceAction body, string customerId, string resourceId)
        {
            return new DirectoryRequest<string>(_service, HttpMethod.Post, Path(customerId) + "/" + resourceId + "/action", body);
        }

        /// <summary>One page of the customer's Chrome OS devices: the first, or the one that PageToken names.</summary>
        public class ListRequest : DirectoryRequest<ChromeOsDevices>
        {
            public ListRequest(DirectoryService service, string path) : base(service, HttpMethod.Get, path)
            {
            }

            /// <summary>The NextPageToken of the page before.</summary>
            public string PageToken { get; set; }

            /// <summary>
            /// Only pageToken ever goes into the query, since this stub's ListRequest has no other
            /// parameters; the real list request can also send set values such as maxResults,
            /// orderBy, projection and query.
            /// </summary>
            protected override string Query
            {
                get => PageToken == null ? "" : "?pageToken=" + System.Uri.EscapeDataString(PageToken);
            }
        }
    }

    /// <summary>A request to the directory; Execute sends it with the service's authorized client and reads the answer.</summary>
    public class DirectoryRequest<TResponse>
    {
        private readonly DirectoryService _service;
        private readonly HttpMethod _method;
        private readonly string _path;
        private readonly object _body;

        public DirectoryRequest(DirectoryService service, HttpMethod method, string path, object body = null)
        {
            _service = service;
            _method = method;
            _path = path;
            _body = body;
        }

        /// <summary>The query string that follows the path.</summary>
        protected virtual string Query
        {
            get => "";
        }

        public TResponse Execute()
        {
            var request = new HttpRequestMessage(_method, _service.BaseUri + _path + Query);
            if (_body != null)
            {
                request.Content = new StringContent(_service.SerializeObject(_body), Encoding.UTF8, "application/json");
            }
            HttpResponseMessage response = _service.HttpClient.SendAsync(request).Result;
            if (!response.IsSuccessStatusCode)
            {
                // On a failed status the stub neither reads the error body nor sets the status
                // code on the exception, and puts only the status number and path in the message;
                // the real request parses the error reply into the GoogleApiException it throws.
                throw new GoogleApiException(_service.Name, (int)response.StatusCode + " " + _path);
            }
            return _service.DeserializeResponse<TResponse>(response).Result;
        }
    }
}

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    public class ChromeOsDevices
    {
        [JsonProperty("chromeosdevices")]
        public IList<ChromeOsDevice> Chromeosdevices { get; set; }
        [JsonProperty("nextPageToken")]
        public string NextPageToken { get; set; }
    }

    public class ChromeOsDevice
    {
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }
        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }
        [JsonProperty("model")]
        public string Model { get; set; }
        [JsonProperty("orgUnitPath")]
        public string OrgUnitPath { get; set; }
        [JsonProperty("status")]
        public string Status { get; set; }
    }

    public class ChromeOsMoveDevicesToOu
    {
        [JsonProperty("deviceIds")]
        public IList<string> DeviceIds { get; set; }
    }

    public class ChromeOsDeviceAction
    {
        [JsonProperty("action")]
        public string Action { get; set; }
    }

    /// <summary>A user's mobile device.</summary>
    public class MobileDevice
    {
    }
}
