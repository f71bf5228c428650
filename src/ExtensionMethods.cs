/// <summary>
/// Maps a float linearly from one range onto another; for example, 52.5 in the range 5 to 100 maps
/// to 5.5 in the range 1 to 10.
/// </summary>
public static class ExtensionMethods
{
    public static float Remap(this float value, float from1, float to1, float from2, float to2)
    {
        return (value - from1) / (to1 - from1) * (to2 - from2) + from2;
    }
}
