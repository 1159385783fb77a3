// Stand-in for the analytics client library, which no package registry serves. Every send
// completes; nothing leaves this machine.
using System;
using System.Threading.Tasks;

namespace Mixpanel
{
    public class MixpanelConfig
    {
        public static MixpanelConfig Global { get; } = new MixpanelConfig();
        public Action<string, Exception> ErrorLogFn { get; set; }
        public void Reset() => ErrorLogFn = null;
    }

    public class MixpanelClient
    {
        public MixpanelClient(string token, MixpanelConfig config, object superProperties) { }
        public Task<bool> TrackAsync(string @event, object properties) => Task.FromResult(true);
        public Task<bool> PeopleSetOnceAsync(object properties) => Task.FromResult(true);
        public Task<bool> PeopleUnionAsync(object properties) => Task.FromResult(true);
    }
}
