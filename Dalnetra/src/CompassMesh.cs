/*
 * Replaces a four-vertex UI quad with a 65-vertex triangle fan. Vertex 0 is the quad's centre and
 * 64 rim vertices lie on the ellipse inscribed in the quad. Position and uv0 of each vertex are
 * interpolated between quad corners 0 and 2, and meshes of any other vertex count are left alone.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Dalnetra
{
    // Turns the compass quad into a disc of 64 segments; the first vertex is
    // the centre.
    public sealed class CompassMesh : BaseMeshEffect
    {
        public override void ModifyMesh(VertexHelper mesh)
        {
            if (!IsActive() || mesh.currentVertCount != 4) return;
            var a = new UIVertex();
            var b = new UIVertex();
            mesh.PopulateUIVertex(ref a, 0);
            // Corners 0 and 2 are taken as opposite corners, so every interpolation runs between
            // them.
            mesh.PopulateUIVertex(ref b, 2);
            const int Rim = 64;
            mesh.Clear();
            // Starting at -1 emits the centre first, at fraction (.5, .5), so it becomes index 0.
            for (var i = -1; i < Rim; i++)
            {
                var angle = i * Mathf.PI * 2 / Rim;
                // For example, i = 16 gives an angle of π/2, so x = .5 and y = 1, which is the
                // middle of the top edge.
                var x = i < 0 ? .5f : .5f + .5f * Mathf.Cos(angle);
                var y = i < 0 ? .5f : .5f + .5f * Mathf.Sin(angle);
                var v = a;
                v.position = new Vector3(Mathf.Lerp(a.position.x, b.position.x, x),
                    Mathf.Lerp(a.position.y, b.position.y, y), a.position.z);
                v.uv0 = new Vector4(Mathf.Lerp(a.uv0.x, b.uv0.x, x), Mathf.Lerp(a.uv0.y, b.uv0.y, y),
                    a.uv0.z, a.uv0.w);
                mesh.AddVert(v);
            }
            for (var i = 0; i < Rim; i++)
                mesh.AddTriangle(0, 1 + (i + 1) % Rim, 1 + i);
        }
    }
}
