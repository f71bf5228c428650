/*
 * Builds a GPU shader program from a vertex and fragment asset pair in the mod's shaders folder,
 * registers it under the shader name, then compiles it.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;

public class ShaderLoader
{
    /// <summary>
    /// The new program is assigned through ref even if compilation fails, and the return value
    /// reports whether it succeeded.
    /// </summary>
    public static bool Load(
        ICoreClientAPI capi,
        string shaderName,
        ref IShaderProgram shader)
    {
        var vert = "weldaria.pingmarkers:shaders/" + shaderName + ".vert";
        var frag = "weldaria.pingmarkers:shaders/" + shaderName + ".frag";
        IAsset vertexAsset = capi.Assets.Get(new AssetLocation(vert));
        IAsset fragmentAsset = capi.Assets.Get(new AssetLocation(frag));

        shader = capi.Shader.NewShaderProgram();
        shader.VertexShader = capi.Shader.NewShader(EnumShaderType.VertexShader);
        shader.FragmentShader = capi.Shader.NewShader(EnumShaderType.FragmentShader);
        shader.VertexShader.Code     = vertexAsset.ToText();
        shader.FragmentShader.Code   = fragmentAsset.ToText();
        // Registration happens before Compile, so the program is registered even when compilation
        // fails.
        capi.Shader.RegisterMemoryShaderProgram(shaderName, shader);
 
        return shader.Compile();
    }
}
