/*
 * Holds one ping on the client. Position and sender UID are copied from the network data, and the
 * receiver fills in the rest.
 */
using Vintagestory.API.MathTools;

namespace Weldaria.PingMarkers
{
    public class Ping
    {
        public Vec3d Position { get; set; }

        public string PlayerUID { get; set; }
        
        /// <summary>
        /// World elapsed milliseconds at the moment the ping was received; the renderer drops the
        /// ping ten seconds later.
        /// </summary>
        public long CreationTime { get; set; }

        public string PlayerName { get; set; } 

        public Ping(PingData pingData)
        {
            Position = pingData.Position;
            PlayerUID = pingData.PlayerUID;
        }
    }
}
