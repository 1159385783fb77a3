// Stand-in for Windows' network list manager: it answers what the machine's network interfaces
// say, unless a test sets the answer.
using System.Net.NetworkInformation;

public class NetworkListManager
{
    public static bool? ConnectedOverride { get; set; }

    public bool IsConnectedToInternet => ConnectedOverride ?? NetworkInterface.GetIsNetworkAvailable();
}
