/// <summary>
/// Server setting that decides whether a player outside every group may send pings to everyone.
/// </summary>
public class PingMarkersConfigServer
{
    public bool EnableGlobalPings = false;

    public PingMarkersConfigServer() { }
}
