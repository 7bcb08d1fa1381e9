// Stand-in for the Windows SDK's app service connection (Windows.ApplicationModel.AppService) and package
// identity (Windows.ApplicationModel.Package). The main app that hosts the connection is this process's
// standard streams: each line on standard input is one request, a JSON object whose members are the
// request's ValueSet; messages and responses are written to standard output as "message: {json}" and
// "response: {json}" lines. When standard input ends, the service is closed.
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus { Success, AppNotInstalled, AppUnavailable, AppServiceUnavailable, Unknown }

    public enum AppServiceResponseStatus { Success, Failure }

    public class AppServiceClosedEventArgs : EventArgs
    {
    }

    public class AppServiceRequestReceivedEventArgs : EventArgs
    {
        public AppServiceRequestReceivedEventArgs(AppServiceRequest request) { Request = request; }

        public AppServiceRequest Request { get; }
    }

    public class AppServiceRequest
    {
        public AppServiceRequest(ValueSet message) { Message = message; }

        public ValueSet Message { get; }

        public IAsyncOperation<AppServiceResponseStatus> SendResponseAsync(ValueSet message) => AppServiceConnection.Send("response", message);
    }

    public class AppServiceConnection
    {
        private static readonly object outputLock = new object();

        public string AppServiceName { get; set; }

        public string PackageFamilyName { get; set; }

        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;

        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        public IAsyncOperation<AppServiceConnectionStatus> OpenAsync()
        {
            new Thread(ReadRequests) { IsBackground = true }.Start();
            // Always reports Success without looking at AppServiceName or PackageFamilyName,
            // unlike Windows, which returns another status when the named app service cannot be
            // reached.
            return new AsyncOperation<AppServiceConnectionStatus>(Task.FromResult(AppServiceConnectionStatus.Success));
        }

        public IAsyncOperation<AppServiceResponseStatus> SendMessageAsync(ValueSet message) => Send("message", message);

        internal static IAsyncOperation<AppServiceResponseStatus> Send(string kind, ValueSet message)
        {
            string json = JsonConvert.SerializeObject(message);
            lock (outputLock)
            {
                Console.Out.WriteLine(kind + ": " + json);
                Console.Out.Flush();
            }
            return new AsyncOperation<AppServiceResponseStatus>(Task.FromResult(AppServiceResponseStatus.Success));
        }

        private void ReadRequests()
        {
            var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                var message = new ValueSet();
                foreach (var member in JsonConvert.DeserializeObject<JObject>(line, settings).Properties())
                {
                    message.Add(member.Name, ((JValue)member.Value).Value);
                }
                RequestReceived?.Invoke(this, new AppServiceRequestReceivedEventArgs(new AppServiceRequest(message)));
            }
            ServiceClosed?.Invoke(this, new AppServiceClosedEventArgs());
        }
    }
}

namespace Windows.ApplicationModel
{
    public class Package
    {
        public static Package Current { get; } = new Package();

        public PackageId Id { get; } = new PackageId();
    }

    public class PackageId
    {
        /// <summary>
        /// The entry assembly's name.
        /// </summary>
        public string FamilyName => Assembly.GetEntryAssembly().GetName().Name;
    }
}
