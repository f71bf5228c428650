/// <summary>
/// Client settings for the ping hotkey and the renderer. The renderer clamps DistanceTextDigits to
/// 0 through 3.
/// </summary>
public class PingMarkersConfigClient
{
    public float MaxRenderDistanceMeters = 10000f;

    public float MaxPingDistanceMeters = 100f;

    public bool ShowDistance = true;

    public bool ShowPlayerName = true;

    public int DistanceTextDigits;

    public PingMarkersConfigClient() { }
}
