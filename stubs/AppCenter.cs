// Stand-in for App Center (Microsoft.AppCenter, .Analytics, .Crashes), a crash and analytics service that is
// not rebuilt here: each call writes one line to standard error.
using System;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services)
        {
            Console.Error.WriteLine($"AppCenter: started with {services.Length} services");
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name)
        {
            Console.Error.WriteLine("AppCenter event: " + name);
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception)
        {
            Console.Error.WriteLine("AppCenter error: " + exception.Message);
        }
    }
}
