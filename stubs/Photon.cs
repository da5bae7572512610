// Stand-in for Photon, the game's network library, which cannot be had here: the way to play is
// a few settable statics, and a room's custom properties are kept in memory.
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool InRoom;
        public static bool OfflineMode;
        public static bool IsMasterClient;
        public static Room CurrentRoom;
    }

    public class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();

        // Merges the given keys into the room's properties.
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (KeyValuePair<object, object> property in propertiesToSet)
            {
                CustomProperties[property.Key] = property.Value;
            }
            return true;
        }
    }
}
