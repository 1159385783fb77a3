// Stand-in for the host's usage tracker. It is operational and keeps each waypoint it reaches,
// with its attributes, in Waypoints.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Internal
{
    public class CipUtils
    {
        private static readonly CipUtils _instance = new CipUtils();

        public static CipUtils Instance() => _instance;

        public List<(string Waypoint, string State, Dictionary<string, string> Attributes)> Waypoints { get; } = new();

        public bool IsOperational() => true;

        public void WaypointReachedWithAttributes(string waypointName, string stateName, Dictionary<string, string> attributes)
        {
            lock (Waypoints)
                Waypoints.Add((waypointName, stateName, new Dictionary<string, string>(attributes)));
        }
    }
}
