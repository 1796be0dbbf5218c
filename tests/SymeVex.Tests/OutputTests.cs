/*
 * Drives the mapper through its window and captures what one frame draws into the mapped screen's
 * render texture. The test adds a quad with the "Add Quad" button, drags one corner and builds a
 * 2×2 grid on it. It checks that the flat mesh samples the master output texture, then sets a warp
 * offset on the grid's centre and compares the vertices of the two captured draws. DrawOfOneFrame
 * listens to the static CommandBuffer.StandInDrawn event for exactly one frame.
 */
using System.Collections.Generic;
using System.Linq;
using SymeVex.Layer;
using SymeVex.Mapper;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using Xunit;

namespace SymeVex.Tests
{
    /// <summary>J33: the quads added in the mapper window reach the mapped screen's texture as warped meshes.</summary>
    public class OutputTests
    {
        /// <summary>
        /// Single throws unless exactly one draw of that frame targets the given texture. The
        /// handler comes off in finally, so later frames and tests do not keep filling a list
        /// nobody reads.
        /// </summary>
        static CommandBuffer.StandInDraw DrawOfOneFrame(RenderTexture target)
        {
            var draws = new List<CommandBuffer.StandInDraw>();
            CommandBuffer.StandInDrawn += draws.Add;
            try { Harness.Frames(1); }
            finally { CommandBuffer.StandInDrawn -= draws.Add; }
            return draws.Single(d => d.Target == target);
        }

        [Fact]
        public void MapperBuildsAWarpedQuadMeshOnTheMappedScreen()
        {
            Harness.Start();
            Harness.ChooseMenu("Window", "Mapper");
            UIElementsInput.Click(UIManager.instance.Windows["synapse-mapper"].Query<Button>().ToList().Single(b => b.text == "Add Quad"));
            var mapper = SynapseMapperManager.instance;
            var screen = mapper.FindScreen(ScreenData.MappingScreenId);
            var quad = screen.quads.Single();
            quad.corners[1] = new Vector2(400, -200);
            mapper.GenerateGrid(quad, 2, 2);
            var flat = DrawOfOneFrame(mapper.MappedRenderTexture(screen));
            Assert.Same(Object.FindFirstObjectByType<MasterOutput>().MasterRenderTexture,
                flat.Properties.GetTexture(Shader.PropertyToID("_MainTex")));

            // the grid's centre point pulled a tenth of the quad to the right
            quad.warpOffsets[4] = new Vector2(0.1f, 0);
            var warped = DrawOfOneFrame(mapper.MappedRenderTexture(screen));
            // Length / 2 is taken as the centre vertex. With nine vertices, that is index 4, the
            // point that warpOffsets[4] moves.
            int centre = warped.Vertices.Length / 2;
            // A tenth of the quad's width is accepted anywhere from 60 to 120 units in x. y stays
            // within 5 units, so the offset moved the point only sideways.
            Assert.InRange(warped.Vertices[centre].x - flat.Vertices[centre].x, 60f, 120f);
            Assert.InRange(warped.Vertices[centre].y - flat.Vertices[centre].y, -5f, 5f);
            // the outline stays on the corners
            Assert.True(Vector3.Distance(quad.corners[0], warped.Vertices[0]) < 0.01f);
            // Only the first and last vertices have fixed places in the list; corner 1 may be
            // anywhere in it.
            Assert.Contains(warped.Vertices, v => Vector3.Distance(quad.corners[1], v) < 0.01f);
            Assert.True(Vector3.Distance(quad.corners[3], warped.Vertices[^1]) < 0.01f);
        }
    }
}
