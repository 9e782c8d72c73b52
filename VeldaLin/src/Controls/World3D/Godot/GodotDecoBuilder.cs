/*
 * Turns a terrain tile's decoration layers into a SceneChunk of binary frames for the viewer.
 * Gather runs first: it resolves each layer's density texture, mesh and section textures into a
 * DecoInput, and drops any layer that fails. Build then writes one tile frame holding every
 * layer's mesh, scatters each layer under per-tile and per-layer caps, and groups the instances
 * into square cells. It shuffles each cell and packs the cells into cell frames. Every frame opens
 * with a kind byte and the 64-bit tile key, so RemoveMessage can later drop everything sent under
 * that key, and Cache with CacheKey gives each loader its own chunk cache.
 */
using System;
using System.Collections.Generic;
using VeldaLin.Unreal.Client;

namespace VeldaLin.Controls.World3D.Godot
{
    // ---------------------------------------------------------------------------
    // Decoration layers for the Godot viewport.
    //
    // A tile's instances are scattered once per layer, bucketed into 2048 UU
    // cells and shuffled deterministically per cell. The result is sent as one
    // tile frame (meshes and textures) followed by cell messages.
    // ---------------------------------------------------------------------------
    internal static class GodotDecoBuilder
    {
        /// <summary>Edge of a placement cell, in world units.</summary>
        public const double CellSize = 2048.0;

        /// <summary>Density multiplier passed to the scatter.</summary>
        public const double DensityScale = 1.0;

        /// <summary>Cap for one tile.</summary>
        const int MaxPerTile = 160_000;

        /// <summary>Cap for one layer of a tile.</summary>
        const int MaxPerLayer = 100_000;

        /// <summary>Cap for one cell of one layer.</summary>
        const int MaxPerCell = 8000;

        /// <summary>Instances per cell message; a cell is never split across messages.</summary>
        const int MaxPerMessage = 12000;

        /// <summary>
        /// Kind byte that opens every frame: Build writes KindTile and KindCells, and RemoveMessage
        /// writes KindRemove.
        /// </summary>
        public const byte KindRemove = 0;
        public const byte KindTile = 1;
        public const byte KindCells = 2;

        /// <summary>
        /// ConditionalWeakTable ties each cache to its loader, so a cache is created lazily on
        /// first use and lives no longer than the loader it belongs to.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<World3DLoader, SharedCache<long, SceneChunk>> caches = new();

        /// <summary>
        /// Returns this loader's cache, constructing one with the argument 6 the first time the
        /// loader is seen.
        /// </summary>
        public static SharedCache<long, SceneChunk> Cache(World3DLoader loader) =>
            caches.GetValue(loader, _ => new SharedCache<long, SceneChunk>(6));

        /// <summary>
        /// Puts tx in bits 40 and up, the low 8 bits of stride in bits 32 to 39, and ty,
        /// zero-extended, in the low 32 bits. For tx 3, ty 5 and stride 2 that is (3 &lt;&lt; 40) |
        /// (2 &lt;&lt; 32) | 5.
        /// </summary>
        public static long CacheKey(int tx, int ty, int stride) =>
            ((long)tx << 40) | ((long)(stride & 0xFF) << 32) | (uint)ty;


        /// <summary>
        /// Returns null when the tile or the asset source is missing, when the tile has no
        /// decoration layers, or when no layer yields a mesh with at least one textured section.
        /// The east, south and south-east neighbour tiles are looked up only so Build can hand them
        /// to the scatter, and any of them may be null.
        /// </summary>
        public static DecoInput? Gather(World3DLoader work, int tx, int ty)
        {
            var tile = work.Tile(tx, ty);
            var assets = work.Source?.Assets;
            if (tile == null || assets == null || tile.DecoLayers.Count == 0) return null;

            var input = new DecoInput { Tile = tile, East = work.Tile(tx + 1, ty),
                                        South = work.Tile(tx, ty + 1), SouthEast = work.Tile(tx + 1, ty + 1) };
            for (int index = 0; index < tile.DecoLayers.Count; index++)
            {
                var layer = tile.DecoLayers[index];
                // A layer that fails to resolve is skipped; the others still build.
                try
                {
                    var density = assets.GetTexture(layer.DensityPackage, layer.DensityName);
                    var bgra = density?.Bgra;
                    // The pixel buffer must hold four bytes per texel; a shorter buffer skips the
                    // layer instead of reading past its end.
                    if (bgra == null || bgra.Length < density!.Width * density.Height * 4) continue;
                    var mesh = assets.GetStaticMesh(layer.MeshPackage, layer.MeshName);
                    if (mesh == null || mesh.Positions == null || mesh.Positions.Length == 0) continue;

                    var layerInput = new LayerInput { Layer = layer, Index = index, Mesh = mesh,
                                              DensityWidth = density!.Width, DensityHeight = density.Height };
                    // One byte is kept per texel, so a 256 by 256 density map becomes 65536 bytes.
                    layerInput.Density = new byte[density.Width * density.Height];
                    for (int i = 0; i < layerInput.Density.Length; i++) layerInput.Density[i] = bgra[i * 4 + 2];  // red channel

                    foreach (var section in mesh.Sections)
                    {
                        // A section is kept only if its material slot exists and names a non-zero
                        // texture reference. A texture that throws while loading, comes back null
                        // or is all black drops just that section.
                        if (section.Material >= mesh.MaterialRefs.Count || mesh.MaterialRefs[section.Material] == 0) continue;
                        ClientTexture? texture;
                        try { texture = assets.GetTexture(mesh.Package, mesh.MaterialRefs[section.Material]); }
                        catch (Exception) { texture = null; }
                        if (texture != null && !texture.IsBlack)
                            layerInput.Sections.Add(new KeyValuePair<ClientStaticMesh.Section, ClientTexture>(section, texture));
                    }
                    // A layer whose sections were all dropped is left out, so every LayerInput in
                    // the result has something to draw.
                    if (layerInput.Sections.Count > 0) input.Layers.Add(layerInput);
                }
                catch (Exception)
                {
                }
            }
            return input.Layers.Count > 0 ? input : null;
        }


        /// <summary>
        /// Writes the tile header once, then one mesh block per layer in layer order, so the mesh
        /// numbers in cell messages are positions in input.Layers. Section textures, plus any
        /// environment map and mask, are added to SharedTextures even for layers that end up with
        /// no instances.
        /// </summary>
        public static SceneChunk Build(DecoInput input, long key, int stride)
        {
            var chunk = new SceneChunk();
            var tile = input.Tile;

            // Extent is the tile's width and height multiplied by its scale, written as floats.
            var header = new MsgWriter(4096).U8(KindTile).S64(key)
                .F32((float)tile.OriginX).F32((float)tile.OriginY)
                .F32((float)(tile.Width * tile.ScaleX)).F32((float)(tile.Height * tile.ScaleY))
                .U8(input.Layers.Count);

            var grouped = new List<KeyValuePair<int, List<DecoInstance>>>();
            var scattered = new List<DecoInstance>();
            int precap = 0;

            for (int index = 0; index < input.Layers.Count; index++)
            {
                var layerInput = input.Layers[index];
                WriteMesh(header, layerInput);
                foreach (var section in layerInput.Sections)
                {
                    chunk.SharedTextures.Add(section.Value);
                    // When Glow returns an environment map its mask is always set as well, so both
                    // are added together.
                    if (Glow(section.Value, out var secondary) is { } environment)
                    {
                        chunk.SharedTextures.Add(environment);
                        chunk.SharedTextures.Add(secondary!);
                    }
                }

                scattered.Clear();
                // Room shrinks as earlier layers use up the tile cap. If layer 0 scatters 100000
                // and layer 1 scatters 60000, layer 2 gets Math.Min(100000, 0) = 0 and is not
                // scattered, though its mesh is already in the header.
                int room = Math.Min(MaxPerLayer, MaxPerTile - precap);
                if (room > 0)
                {
                    tile.ScatterDecorations(layerInput.Layer, layerInput.Index, layerInput.Density, layerInput.DensityWidth, layerInput.DensityHeight,
                        stride, input.East, input.South, input.SouthEast, DensityScale, scattered, room);
                    // Counts instances before the per-cell cap, so instances later dropped from
                    // full cells still use up tile room.
                    precap += scattered.Count;

                    var byCell = new Dictionary<long, List<DecoInstance>>();
                    foreach (var d in scattered)
                    {
                        // Math.Floor keeps negative coordinates in their own cell: X = -1 lands in
                        // cell -1, not in cell 0 as truncation would give.
                        long cell = GodotSceneBuilder.Key((int)Math.Floor(d.X / CellSize),
                                                    (int)Math.Floor(d.Y / CellSize));
                        if (!byCell.TryGetValue(cell, out var list)) byCell[cell] = list = new List<DecoInstance>();
                        // Once a cell holds MaxPerCell instances of this layer, later instances
                        // falling in that cell are dropped.
                        if (list.Count < MaxPerCell) list.Add(d);
                    }

                    // Deterministic shuffle of each cell's instances, seeded per tile and layer.
                    uint h = (uint)(key * 2654435761L) ^ (uint)(index * 40503 + 1);
                    // The xorshift state h carries on from one cell to the next within a layer,
                    // and each cell gets a Fisher-Yates pass. The same key, layer index and
                    // scatter output therefore always give the same order.
                    foreach (var list in byCell.Values)
                    {
                        for (int i = list.Count - 1; i > 0; i--)
                        {
                            h ^= h << 13; h ^= h >> 17; h ^= h << 5;
                            int j = (int)(h % (uint)(i + 1)); var t = list[i]; list[i] = list[j]; list[j] = t;
                        }
                        // Each list is tagged with its layer index. Cells of one layer stay
                        // together in layer order, and the order of cells within a layer follows
                        // the dictionary's enumeration.
                        grouped.Add(new KeyValuePair<int, List<DecoInstance>>(index, list));
                    }
                }
            }
            // When no layer scattered anything, the chunk has no frames at all, not even the tile
            // header.
            if (grouped.Count == 0) return chunk;     // nothing was scattered on this tile
            chunk.Frames.Add(header.ToFrame(24));

            // ---------------------------------------------------------------
            // Pack the cells into messages by INSTANCE COUNT; a cell always
            // stays whole inside one message.
            // ---------------------------------------------------------------
            var w = new MsgWriter(65536);              int inMessage = 0, cellsInMessage = 0;
            // countAt is the offset of the two bytes reserved for the open message's cell count;
            // Seal fills them in once the count is known.
            int countAt = 0;
            // Starts a fresh cells message with the kind, the tile key and the reserved count, and
            // resets both counters.
            void Open()
            {
                w.Reset(); w.U8(KindCells).S64(key);
                countAt = w.Reserve(2); inMessage = cellsInMessage = 0;
            }
            void Seal()
            {
                // A message with no cells is never added to the frames.
                if (cellsInMessage == 0) return;
                // The count is written low byte first, so 300 cells become the bytes 44 then 1.
                w.RawBuffer[countAt] = (byte)cellsInMessage;
                w.RawBuffer[countAt + 1] = (byte)(cellsInMessage >> 8);
                chunk.Frames.Add(w.ToFrame(24));
            }
            Open();
            foreach (var kv in grouped)
            {
                // A cell that would push the open message past MaxPerMessage starts a new one.
                // With cells of 8000 and 5000 instances the total would be 13000, so the second
                // cell goes to its own message. The inMessage > 0 test keeps a first cell in an
                // empty message whatever its size.
                if (inMessage > 0 && inMessage + kv.Value.Count > MaxPerMessage) { Seal(); Open(); }
                WriteCell(w, kv.Key, kv.Value);
                inMessage += kv.Value.Count; cellsInMessage++;
            }
            Seal();
            // Bytes totals the lengths of all frames, including the header.
            foreach (var frame in chunk.Frames) chunk.Bytes += frame.Length;
            return chunk;
        }

        /// <summary>The node is gone now, so drop its placements.</summary>
        public static MsgWriter RemoveMessage(long key) =>
            new MsgWriter(16).U8(KindRemove).S64(key);

        /// <summary>Environment map of a texture with its specular mask, both with an alpha cutoff.</summary>
        static ClientTexture? Glow(ClientTexture? texture, out ClientTexture? mask)
        {
            mask = null;
            // Both maps are required; if either is missing, mask stays null and the result is
            // null.
            if (texture?.EnvMap == null || texture.SpecMask == null) return null;
            // A map without a positive alpha cutoff is replaced by WithCutoff(1); one that already
            // has a cutoff is used as it is.
            mask = texture.SpecMask.AlphaCutoff > 0 ? texture.SpecMask : texture.SpecMask.WithCutoff(1);
            return texture.EnvMap.AlphaCutoff <= 0 ? texture.EnvMap.WithCutoff(1) : texture.EnvMap;
        }

        /// <summary>Mesh geometry (Z up swapped to Y up), fade range and sections of one layer.</summary>
        static void WriteMesh(MsgWriter w, LayerInput layerInput)
        {
            var mesh = layerInput.Mesh;
            // Positions hold three floats per vertex, so a trailing partial vertex is ignored.
            int vertexCount = mesh.Positions.Length / 3;
            float height = 1f;
            var positions = new float[vertexCount * 3];
            var uvs = new float[vertexCount * 2];
            for (int v = 0; v < vertexCount; v++)
            {
                positions[v * 3] = mesh.Positions[v * 3];
                // Y and Z swap places for each vertex, matching the Y-up order WriteCell uses for
                // centres and transforms.
                positions[v * 3 + 1] = mesh.Positions[v * 3 + 2];
                positions[v * 3 + 2] = mesh.Positions[v * 3 + 1];
                // height ends up as the tallest source Z, never below 1.
                if (mesh.Positions[v * 3 + 2] > height) height = mesh.Positions[v * 3 + 2];
                // A vertex without a full UV pair keeps 0, 0.
                if (mesh.Uvs != null && v * 2 + 1 < mesh.Uvs.Length)
                {
                    uvs[v * 2] = mesh.Uvs[v * 2];
                    uvs[v * 2 + 1] = mesh.Uvs[v * 2 + 1];
                }
            }
            // The block is written in this order: fade range, height, vertex count, positions, UVs
            // and section count, then each section's data.
            w.F32(layerInput.Layer.FadeMin).F32(layerInput.Layer.FadeMax).F32(height).U32((uint)vertexCount);
            w.Floats(positions, vertexCount * 3).Floats(uvs, vertexCount * 2);
            w.U8(layerInput.Sections.Count);
            foreach (var section in layerInput.Sections)
            {
                var texture = section.Value;
                int[] indices = section.Key.Indices;
                var environment = Glow(texture, out var mask);
                // Per section: texture id, alpha cutoff, blend, environment and mask ids, index
                // count, then the indices. A texture with no Anim writes blend 0.
                w.U32(TextureIds.IdOf(texture)).U8(texture.AlphaCutoff).U8(texture.Anim?.Blend ?? 0)
                    .U32(TextureIds.IdOf(environment)).U32(TextureIds.IdOf(mask))
                    .U32((uint)indices.Length).Ints(indices, indices.Length);
            }
        }

        /// <summary>One cell inside an already-open message: its centre, then a 3x4 transform per instance.</summary>
        static void WriteCell(MsgWriter w, int mesh, List<DecoInstance> list)
        {
            // Offsets are written relative to the cell's mean position. The list is never empty
            // here, because Build creates a cell list only in order to add an instance to it.
            double qx = 0, qy = 0, qz = 0;
            foreach (var d in list) { qx += d.X; qz += d.Z; qy += d.Y; }
            qx /= list.Count; qz /= list.Count; qy /= list.Count;
            // The centre goes out as X, Z, Y, matching the Y-up axes of WriteMesh.
            w.U8(mesh).F32((float)qx).F32((float)qz).F32((float)qy).U32((uint)list.Count);
            var floats = new float[list.Count * 12];
            for (int i = 0; i < list.Count; i++)
            {
                // Each instance gets a row-major 3x4 transform of 12 floats that rotates by yaw
                // about the vertical axis, scales each axis, and keeps the translation in the last
                // column. With Yaw 0 the basis is just ScaleX, ScaleZ and ScaleY on the diagonal.
                var d = list[i]; float c = (float)Math.Cos(d.Yaw), s = (float)Math.Sin(d.Yaw);
                int o = i * 12;
                floats[o + 0] = c * d.ScaleX;  floats[o + 1] = 0f;
                floats[o + 2] = -s * d.ScaleY;  floats[o + 3] = (float)(d.X - qx);
                floats[o + 4] = 0f;  floats[o + 5] = d.ScaleZ;
                floats[o + 6] = 0f;  floats[o + 7] = (float)(d.Z - qz);
                floats[o + 8] = s * d.ScaleX;  floats[o + 9] = 0f;
                floats[o + 10] = c * d.ScaleY;  floats[o + 11] = (float)(d.Y - qy);
            }
            w.Floats(floats, floats.Length);
        }

        /// <summary>
        /// Everything Build needs for one layer. Index is the layer's position in tile.DecoLayers,
        /// while the cell messages use its position in DecoInput.Layers.
        /// </summary>
        internal sealed class LayerInput
        {
            public ClientTerrainTile.DecoLayer Layer;
            public int Index;
            public byte[] Density;
            public int DensityWidth;
            public int DensityHeight;
            public ClientStaticMesh Mesh;
            public readonly List<KeyValuePair<ClientStaticMesh.Section, ClientTexture>> Sections =
                new List<KeyValuePair<ClientStaticMesh.Section, ClientTexture>>();
        }

        /// <summary>
        /// The tile, its three neighbours, and the layers that resolved.
        /// </summary>
        internal sealed class DecoInput
        {
            public ClientTerrainTile Tile;
            public ClientTerrainTile? East;
            public ClientTerrainTile? South;
            public ClientTerrainTile? SouthEast;
            public readonly List<LayerInput> Layers = new List<LayerInput>();
        }
    }
}
