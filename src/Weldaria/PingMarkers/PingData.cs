/*
 * Network message for one ping, serialized with protobuf. The server overwrites PlayerUID with the
 * real sender's UID.
 */
using ProtoBuf;
using Vintagestory.API.MathTools;

namespace Weldaria.PingMarkers
{
    [ProtoContract]
    public class PingData
    {
        [ProtoMember(1)]
        public Vec3d Position { get; set; }

        [ProtoMember(2)]
        public string PlayerUID { get; set; } = null!;
    }
}
