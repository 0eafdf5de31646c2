/*
 * Builds and caches Unity meshes from OBJ text embedded as assembly resources. Load resolves a
 * file name to a resource and caches the result, including a null result on failure, so each file
 * is read at most once. Parse turns v, vt and f lines into a shared vertex list, splitting
 * vertices only where a position pairs with a different texture coordinate. Normals are computed
 * on the one-sided mesh, then a second, reversed copy with negated normals is added. Resolve
 * converts OBJ's one-based or negative relative indices to list positions.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace ZallaRex.Paladin
{
    /// <summary>
    /// Minimal OBJ loader for embedded models. Reads positions, texture coordinates and faces with
    /// fan triangulation, mirrors X (with reversed winding to compensate), and adds a copy of the
    /// geometry facing the other way so the mesh shows from both sides.
    /// </summary>
    internal static class PalModel
    {
        private static readonly Dictionary<string, Mesh> Cache = new Dictionary<string, Mesh>();

        public static Mesh Load(string file)
        {
            // A cached null also returns here, so a missing or unreadable file is not retried.
            if (Cache.TryGetValue(file, out Mesh cached)) return cached;

            Mesh mesh = null;
            try
            {
                using (Stream stream = typeof(PalModel).Assembly.GetManifestResourceStream("LegacyOfTheEinherjar." + file))
                {
                    if (stream != null)
                        using (StreamReader reader = new StreamReader(stream))
                            mesh = Parse(reader, file);
                }
            }
            catch (System.Exception e) { Pal.Warn("model " + file + ": " + e.Message); }

            Cache[file] = mesh;
            return mesh;
        }

        private static Mesh Parse(StreamReader reader, string name)
        {
            List<Vector3> pos = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> vertUvs = new List<Vector2>();
            List<int> tris = new List<int>();
            Dictionary<long, int> seen = new Dictionary<long, int>();
            CultureInfo inv = CultureInfo.InvariantCulture;

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length < 2 || line[0] == '#') continue;
                string[] t = line.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                switch (t[0])
                {
                    case "v":
                        // X is negated as each position is read, which mirrors the model.
                        pos.Add(new Vector3(-float.Parse(t[1], inv), float.Parse(t[2], inv), float.Parse(t[3], inv)));
                        break;
                    case "vt":
                        // A texture coordinate with only one component gets a V of 0.
                        uvs.Add(new Vector2(float.Parse(t[1], inv), t.Length > 2 ? float.Parse(t[2], inv) : 0f));
                        break;
                    case "f":
                        List<int> face = new List<int>();
                        for (int i = 1; i < t.Length; i++)
                        {
                            string[] p = t[i].Split('/');
                            int v = Resolve(int.Parse(p[0], inv), pos.Count);
                            int u = p.Length > 1 && p[1].Length > 0 ? Resolve(int.Parse(p[1], inv), uvs.Count) : -1;
                            // Each position/UV pair becomes one vertex. A missing UV is stored as
                            // u = -1, which becomes 0 in the low half, so position 5 without a UV
                            // and position 5 with UV 0 get different keys.
                            long key = ((long)v << 32) | (uint)(u + 1);
                            if (!seen.TryGetValue(key, out int index))
                            {
                                index = verts.Count;
                                verts.Add(pos[v]);
                                vertUvs.Add(u >= 0 ? uvs[u] : Vector2.zero);
                                seen[key] = index;
                            }
                            face.Add(index);
                        }
                        // Fan triangulation with the last two indices swapped to undo the winding
                        // flip caused by the X mirror. A quad 0,1,2,3 gives the triangles (0,2,1)
                        // and (0,3,2).
                        for (int i = 1; i + 1 < face.Count; i++)
                        {
                            tris.Add(face[0]);
                            tris.Add(face[i + 1]);
                            tris.Add(face[i]);
                        }
                        break;
                }
            }
            if (verts.Count == 0 || tris.Count == 0) return null;

            // Normals of the single-sided geometry, taken from a throwaway mesh.
            Mesh probe = new Mesh();
            // 16-bit indices cannot address this many vertices, so larger meshes switch to 32-bit
            // indices.
            if (verts.Count > 65000) probe.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            probe.SetVertices(verts);
            probe.SetTriangles(tris, 0);
            probe.RecalculateNormals();
            Vector3[] mirrored = probe.normals;
            // The temporary mesh only supplies normals and is discarded.
            Object.Destroy(probe);

            int n = verts.Count;
            List<Vector3> fullVerts = new List<Vector3>(verts);
            fullVerts.AddRange(verts);
            List<Vector2> fullUvs = new List<Vector2>(vertUvs);
            fullUvs.AddRange(vertUvs);
            List<Vector3> fullNormals = new List<Vector3>(mirrored);
            // The second copy's normals point the opposite way, so it is lit correctly from
            // behind.
            foreach (Vector3 nrm in mirrored) fullNormals.Add(-nrm);
            List<int> fullTris = new List<int>(tris);
            // The second copy's vertex indices are shifted by n and two corners are swapped, which
            // reverses each triangle so it faces the other side.
            for (int i = 0; i < tris.Count; i += 3)
            {
                fullTris.Add(tris[i] + n);
                fullTris.Add(tris[i + 2] + n);
                fullTris.Add(tris[i + 1] + n);
            }

            Mesh mesh = new Mesh { name = name };
            if (fullVerts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(fullVerts);
            mesh.SetNormals(fullNormals);
            mesh.SetUVs(0, fullUvs);
            mesh.SetTriangles(fullTris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// OBJ indices start at 1, and negative ones count back from the end. With 10 entries read
        /// so far, 3 becomes 2 and -1 becomes 9.
        /// </summary>
        private static int Resolve(int i, int count) => i > 0 ? i - 1 : count + i;
    }
}
