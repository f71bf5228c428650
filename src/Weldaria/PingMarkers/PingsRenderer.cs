/*
 * Draws active pings each frame in two passes. The Opaque pass draws a pulsing cube at each ping
 * that shows through terrain and expires pings after ten seconds. The Ortho pass projects each
 * ping onto the screen and draws a label with the player's name and distance. Pings are kept per
 * player UID, so each player has at most one ping shown. Settings are copied from the client
 * config once, in the constructor.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.API.Config;
using ProtoBuf.Meta;

namespace Weldaria.PingMarkers
{
    public class PingsRenderer : IRenderer, IDisposable
    {
        ICoreClientAPI capi;

        protected PingMarkersModSystem modSystem;

        protected float maxRenderDistance;

        IShaderProgram pingShader;

        /// <summary>
        /// Keyed by player UID; a new ping from the same player replaces the older one.
        /// </summary>
        protected Dictionary<string, Ping> activePings = new Dictionary<string, Ping>();

        /// <summary>
        /// Accumulated frame time that drives the sine pulse of the cube size.
        /// </summary>
        float gameTime;
        MeshRef cubeMeshRef;

        protected CairoFont font;
        public float fontSize = 64;

        /// <summary>
        /// Holds only the most recent label; SetTextTexture disposes it and rebuilds it for each
        /// label in each frame.
        /// </summary>
        protected LoadedTexture textLoadedTexture;
        protected MeshRef quadMeshRef;

        protected bool showDistance = true;
        protected bool showName = true;

        protected int distanceDigits;

        protected Matrixf pingModelMatrix = new Matrixf();
        protected Matrixf textModelMatrix = new Matrixf();

        public double RenderOrder => 1;
        public int RenderRange => 99999;

        protected float QuadWidth = 0.8f;
        protected float QuadHeight = 0.2f;

        public PingsRenderer(ICoreClientAPI api, PingMarkersModSystem modSystem)
        {
            capi = api;
            this.modSystem = modSystem;
            
            maxRenderDistance = modSystem.ClientConfig.MaxRenderDistanceMeters;
            // Values outside 0 to 3 are clamped, so a setting of 5 rounds distances to 3 decimals.
            distanceDigits = Math.Clamp(modSystem.ClientConfig.DistanceTextDigits, 0, 3);
            showDistance = modSystem.ClientConfig.ShowDistance;
            showName = modSystem.ClientConfig.ShowPlayerName;

            // Create cube mesh for the ping.
            cubeMeshRef = api.Render.UploadMesh(CubeMeshUtil.GetCube().Scale(new Vec3f(0, 0, 0), 0.05f, 0.05f, 0.05f));

            // Load ping shader.
            LoadShader();

            // Create font for the ping label.
            font = new CairoFont(fontSize, "Arial", ColorUtil.ToRGBADoubles(ColorUtil.WhiteArgb));
            // Setting this to 0.9 tightens the spacing between text lines in the label.
            font.LineHeightMultiplier = 0.9f;

            var quadMesh = QuadMeshUtil.GetQuad();
            quadMesh.Uv = new float[] { 1, 1, 0, 1, 0, 0, 1, 0 };
            quadMesh.Rgba = new byte[4 * 4];
            quadMesh.Rgba.Fill((byte)255);
            quadMeshRef = api.Render.UploadMesh(quadMesh);

            // Both stages call OnRenderFrame; the stage argument selects cubes (Opaque) or labels
            // (Ortho).
            api.Event.RegisterRenderer(this, EnumRenderStage.Opaque);
            api.Event.RegisterRenderer(this, EnumRenderStage.Ortho);
        }

        public void Dispose()
        {
            cubeMeshRef?.Dispose();
            textLoadedTexture?.Dispose();
            quadMeshRef?.Dispose();
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (activePings?.Count == 0)
            {
                return;
            }

            if (stage == EnumRenderStage.Opaque)
            {
                RenderPings(deltaTime);
            }
            else if (stage == EnumRenderStage.Ortho) 
            {
                activePings.Values.Foreach(ping =>
                {
                    // Label distance is measured from the player entity's position, while the
                    // cubes are placed relative to the camera position.
                    var distance = capi.World.Player.Entity.Pos.XYZ.DistanceTo(ping.Position);
                    if (distance > maxRenderDistance) 
                    {
                        return;
                    }

                    // With 1 digit, a distance of 12.3456 becomes "12.3 m".
                    string distanceString = $"{Math.Round(distance, distanceDigits)} m";
                    // With both options on, the label reads "Name (12.3 m)". With both off, the
                    // string is empty, so no texture is made and nothing is drawn.
                    string textString = "";
                    if (showName)
                    {
                        textString += ping.PlayerName;
                    }
                    if (showDistance)
                    {
                        if (showName)
                        {
                            textString += " (";
                        }
                        textString += distanceString;
                        if (showName)
                        {
                            textString += ")";
                        }
                    }

                    RenderPingLabel(ping.Position, textString);
                });
            }
        }

        public void AddPing(Ping ping)
        {
            activePings[ping.PlayerUID] = ping;
        }

        void LoadShader()
        {
            ShaderLoader.Load(capi, "ping", ref pingShader);
        }

        private void RenderPings(float deltaTime)
        {
            // The shader is reloaded when it has been disposed elsewhere, for example after a
            // shader reload.
            if (pingShader.Disposed)
            {
                LoadShader();
            }

            gameTime += deltaTime;

            // Render setup.
            var rapi = capi.Render;
            var previousShader = rapi.CurrentActiveShader;
            // The previously active shader is stopped here and restored at the end, so other
            // renderers find it as they left it.
            previousShader?.Stop();

            pingShader.Use();
            // Depth testing is off so cubes stay visible behind terrain.
            rapi.GLDisableDepthTest();

            var color = new Vec4f(1, 1, 1, 1);
            pingShader.Uniform("color", color);
            pingShader.UniformMatrix("projectionMatrix", rapi.CurrentProjectionMatrix);
            // The view matrix has the camera at the origin, so model positions are translated by
            // the camera position below.
            pingShader.UniformMatrix("viewMatrix", rapi.CameraMatrixOriginf);

            var camPos = capi.World.Player.Entity.CameraPos;
            activePings.Values.Foreach(ping =>
            {
                var position = ping.Position;

                // Remove ping if it's too old.
                var currentTime = capi.World.ElapsedMilliseconds;
                // Pings expire 10,000 ms after they were received. Expiry happens only in this
                // Opaque pass.
                if ((ping.CreationTime + 10 * 1000) < currentTime)
                {
                    activePings.Remove(ping.PlayerUID);
                    return;
                }

                // Only render pings which are within the render distance.
                var distance = (float)capi.World.Player.Entity.Pos.XYZ.DistanceTo(ping.Position);
                if (distance > maxRenderDistance) 
                {
                    return;
                }

                // Size grows with distance: 5 m or less gives 1, 52.5 m gives 5.5, and 100 m or
                // more gives 10, plus a pulse of ±0.2 at 3 radians per second.
                var scale = Math.Clamp(distance.Remap(5, 100, 1, 10), 1, 10) + 0.2f * MathF.Sin(gameTime * 3);
                pingModelMatrix = pingModelMatrix
                    .Identity()
                    .Translate(position.X - camPos.X, position.Y - camPos.Y, position.Z - camPos.Z)
                    .Scale(scale, scale, scale);

                pingShader.UniformMatrix("modelMatrix", pingModelMatrix.Values);
                rapi.RenderMesh(cubeMeshRef);
            });

            // Finish up.
            rapi.GLEnableDepthTest();
            pingShader.Stop();
            previousShader?.Use();
        }

        private void RenderPingLabel(Vec3d pingPosition, string labelText)
        {
            // The label is anchored 0.2 above the ping point so it sits over the cube.
            var adjustedPosition = new Vec3d(pingPosition.X, pingPosition.Y + 0.2, pingPosition.Z);
            SetTextTexture(labelText);
            RenderTextTexture(adjustedPosition);
        }

        public void SetTextTexture(string text)
        {
            textLoadedTexture?.Dispose();
            textLoadedTexture = null;

            if (text.Length > 0)
            {
                // Dividing by the GUI scale keeps the rendered text size independent of the
                // interface scale setting.
                font.UnscaledFontsize = fontSize / RuntimeEnv.GUIScale;
                TextExtents textSize = font.GetTextExtents(text);

                var background = new TextBackground()
                {
                    VerPadding = 10,
                    HorPadding = 30,
                    FillColor = new double[] { 0.41, 0.2, 0.04, 0.6 }
                };

                var textureMargin = 10;
                // The size is text extent plus padding on both sides plus margin; text 200 wide
                // gives 200 + 60 + 10 = 270, capped at 2048. A height of 40 gives 40 + 20 + 10 =
                // 70.
                var width = (int)textSize.Width + background.HorPadding * 2 + textureMargin;
                var height = (int)textSize.Height + background.VerPadding * 2 + textureMargin;

                textLoadedTexture = capi.Gui.TextTexture.GenTextTexture(text, font, Math.Min(width, 2048), height, background);
            }
        }

        private void RenderTextTexture(Vec3d worldPos)
        {
            if (textLoadedTexture == null)
                return;
            
            var rapi = capi.Render;
            // Projects the world point to pixel coordinates, with Z as depth.
            var screenPos = Vintagestory.API.Client.MatrixToolsd.Project(worldPos, rapi.PerspectiveProjectionMat, rapi.PerspectiveViewMat, rapi.FrameWidth, rapi.FrameHeight);
            if (screenPos.Z < 0)
            {
                // Point is not in view, skip rendering.
                return;
            }

            // Depth is floored at 1 and inverted, then clamped to the range 0.3 to 0.8. Depth 2
            // gives 0.5, and depth 10 gives 0.1, which is raised to 0.3.
            var inverseDepth = 1.0f / Math.Max(1, (float)screenPos.Z);
            var renderScale = Math.Max(0.3f, Math.Min(0.8f, inverseDepth));

            if (renderScale > 0.6f)
            {
                // Scales above 0.6 are halved past that point, so the maximum of 0.8 becomes 0.7.
                renderScale = 0.6f + (renderScale - 0.6f) / 2;
            }

            // Centres the scaled texture horizontally on the projected point.
            float x = (float)screenPos.X - renderScale * textLoadedTexture.Width / 2;
            // Projection Y counts up from the bottom, so it is flipped. Subtracting the scaled
            // height puts the label's bottom edge at the point.
            float y = rapi.FrameHeight - (float)screenPos.Y - textLoadedTexture.Height * Math.Max(0, renderScale);

            rapi.Render2DTexture(
                textLoadedTexture.TextureId,
                x, y,
                renderScale * textLoadedTexture.Width, renderScale * textLoadedTexture.Height,
                20 // z-order
            );
        }
    }
}
