/*
 * Builds the visible copy and the solid box of a workstation block on a vehicle, for a host's
 * slots (Build, Solid) and a yard's spots (YardModel, YardSolid), and starts the block's particle
 * effect. Each model hangs from an anchor object under the vehicle's "Mesh" child, or under the
 * model transform itself, with a "BlockFrame" child that carries the block's scale and centering
 * offset; Fire later finds that frame by name. Solid boxes go under the vehicle's physics
 * transform instead. The model and box calls compute their place from the same point and yaw, so
 * they line up, and the anchor that Build or YardModel returns is what Fire takes.
 */
using UnityEngine;

namespace MobileWorkstations
{
    // The models and solid boxes of workstation blocks carried on vehicles, both at a
    // host's slots and at a yard's spots, and the blocks' particle effects.
    public static class Visuals
    {
        // The transform everything is anchored to.
        private static Transform Frame(MobileWorkstations.Host _h)
        {
            return _h.V.ModelTransform != null ? _h.V.ModelTransform : _h.V.transform;
        }

        /// <summary>Build one rendering of the slot's block under the vehicle, returns its parent.</summary>
        // we ship neither the models nor the textures; both ride in the block itself.
        public static Transform Build(MobileWorkstations.Host _h, SlotSpec.Slot _slot, string _block)
        {
            BlockValue _value = Block.GetBlockValue(_block, false);
            BlockShapeModelEntity shape;
            // Only blocks whose shape is a model entity can be shown; air or any other shape
            // returns null before anything is created.
            if (_value.isair || (shape = _value.Block.shape as BlockShapeModelEntity) == null)
            {
                return null;
            }
            Transform bone = Frame(_h);
            // The anchor goes under a direct child named "Mesh" when there is one, so it moves
            // with that child.
            Transform mesh = bone.Find("Mesh") ?? bone;
            Transform anchored = new GameObject("MobileWorkstation_" + _block).transform;
            anchored.SetParent(mesh, false);
            // SetParent with false keeps local values, so the world placement has to be set after
            // parenting; the yaw turns only about the frame's up axis.
            anchored.position = bone.TransformPoint(_slot.At);
            anchored.rotation = bone.rotation * Quaternion.Euler(0f, _slot.Yaw, 0f);
            Transform frame = new GameObject("BlockFrame").transform;
            frame.SetParent(anchored, false);
            // A hidden slot still gets its anchor and an empty BlockFrame for callers and Fire to
            // attach to, but no model is cloned.
            if (_slot.Hidden)
            {
                return anchored;
            }
            Transform mdl = shape.CloneModel(_value, frame);
            mdl.localScale = Vector3.one;
            int layer = mesh.gameObject.layer;
            // The clone is visual only: its own colliders and rigidbodies are removed, so
            // collision on the vehicle comes from Solid alone.
            foreach (Collider c in mdl.GetComponentsInChildren<Collider>(true))
            {
                Object.Destroy(c);
            }
            foreach (Rigidbody rb in mdl.GetComponentsInChildren<Rigidbody>(true))
            {
                Object.Destroy(rb);
            }
            // Every child takes the mesh's layer, so the model is drawn and culled like the rest
            // of the vehicle.
            foreach (Transform t in mdl.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = layer;
            }
            Vector3i _cell = Dim(_value.Block);
            // Each axis with an even cell count shifts half a cell, and every block drops half a
            // cell; a 1x1x1 block gives (0,-0.5,0), and a 2x1x3 block gives (-0.5,-0.5,0).
            Vector3 _center = new Vector3((_cell.x & 1) == 0 ? -0.5f : 0f, -0.5f, (_cell.z & 1) == 0 ? -0.5f : 0f);
            float _shrink = SlotSpec.ShrinkScale(_block, _slot);
            // The frame moves by the negated center times the shrink, so with a shrink of 0.5 a
            // 2x1x3 block's frame sits at (0.25,0.25,0) inside the anchor.
            frame.localScale = Vector3.one * _shrink;
            frame.localPosition = -_center * _shrink;
            return anchored;
        }

        /// <summary>
        /// The block's physical shape as one box on the vehicle, standing on the floor and
        /// keeping the block's yaw. Returns null when the vehicle has no physics transform
        /// or the slot is hidden. The box is the block's size (shrunk along with the
        /// visual), capped at the slot's fit, and tagged E_Vehicle.
        /// </summary>
        public static GameObject Solid(MobileWorkstations.Host _h, SlotSpec.Slot _slot, string _block, Transform _model)
        {
            Transform root = _h.V.PhysicsTransform;
            if (root == null || _slot.Hidden)
            {
                return null;
            }
            Transform bone = Frame(_h);
            Quaternion rot = bone.rotation * Quaternion.Euler(0f, _slot.Yaw, 0f);
            // The raw size uses the same shrink as the model; the fit's x caps width, its z caps
            // height and its y caps depth.
            Vector3 raw = SlotSpec.Size(_block) * SlotSpec.ShrinkScale(_block, _slot);
            Vector3 size = new Vector3(Mathf.Min(raw.x, _slot.Fit.x), Mathf.Min(raw.y, _slot.Fit.z), Mathf.Min(raw.z, _slot.Fit.y));
            // The slot point is the floor, so the center is lifted half the height along the
            // rotated up axis, putting the box's bottom at the slot.
            Vector3 at = bone.TransformPoint(_slot.At) + rot * new Vector3(0f, size.y * 0.5f, 0f);
            GameObject solid = new GameObject("MobileWorkstationSolid_" + _block);
            solid.transform.SetParent(root, false);
            solid.transform.position = at;
            solid.transform.rotation = rot;
            solid.layer = root.gameObject.layer;
            solid.tag = "E_Vehicle";
            BoxCollider col = solid.AddComponent<BoxCollider>();
            // Each side is trimmed by a small margin but never goes below 0.2; a 1x1x1 size
            // becomes (0.96,0.98,0.96).
            Vector3 trimmed = new Vector3(Mathf.Max(0.2f, size.x - 0.04f), Mathf.Max(0.2f, size.y - 0.02f), Mathf.Max(0.2f, size.z - 0.04f));
            Vector3 lossy = solid.transform.lossyScale;
            // A BoxCollider's size is local and gets multiplied by the lossy scale, so dividing by
            // that scale gives the intended world size; under a parent scaled by 2 the size above
            // becomes (0.48,0.49,0.48), and the 0.0001 floor keeps a zero scale from dividing by
            // zero.
            col.size = new Vector3(trimmed.x / Mathf.Max(0.0001f, lossy.x), trimmed.y / Mathf.Max(0.0001f, lossy.y), trimmed.z / Mathf.Max(0.0001f, lossy.z));
            return solid;
        }

        /// <summary>
        /// The yard companion of Build: the block at a yard spot, scaled by the spot. When
        /// the block ships no model, a generated block mesh is the fallback.
        /// </summary>
        public static Transform YardModel(MobileWorkstations.Yard _y, YardSpot _spot, string _block, out Transform _model)
        {
            _model = null;
            BlockValue block = Block.GetBlockValue(_block, false);
            Transform bone = _y.V.ModelTransform != null ? _y.V.ModelTransform : _y.V.transform;
            Transform mesh = bone.Find("Mesh") ?? bone;
            Transform anchored = new GameObject("MobileYard_" + _block).transform;
            anchored.SetParent(mesh, false);
            anchored.position = bone.TransformPoint(_spot.At);
            anchored.rotation = bone.rotation * Quaternion.Euler(0f, _spot.Yaw, 0f);
            // Air gets a bare anchor with no BlockFrame, and _model stays null.
            if (block.isair)
            {
                return anchored;
            }
            Transform frame = new GameObject("BlockFrame").transform;
            frame.SetParent(anchored, false);
            BlockShapeModelEntity shape = block.Block.shape as BlockShapeModelEntity;
            if (shape != null)
            {
                _model = shape.CloneModel(block, frame);
            }
            else
            {
                // A block without a model shape falls back to a generated preview mesh placed at
                // the frame's position plus Origin.position; when that returns null, the empty
                // frame is removed and only the anchor comes back.
                _model = ItemClassBlock.CreateMesh(null, GameManager.Instance.World, block, null, frame.position + Origin.position, frame, BlockShape.MeshPurpose.Preview, default(TextureFullArray));
                if (_model == null)
                {
                    Object.Destroy(frame.gameObject);
                    return anchored;
                }
            }
            _model.localScale = Vector3.one;
            int layer = mesh.gameObject.layer;
            foreach (Collider c in _model.GetComponentsInChildren<Collider>(true))
            {
                Object.Destroy(c);
            }
            foreach (Rigidbody rb in _model.GetComponentsInChildren<Rigidbody>(true))
            {
                Object.Destroy(rb);
            }
            foreach (Transform t in _model.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = layer;
            }
            Vector3i cell = Dim(block.Block);
            Vector3 center = new Vector3((cell.x & 1) == 0 ? -0.5f : 0f, -0.5f, (cell.z & 1) == 0 ? -0.5f : 0f);
            // The spot's Scale takes the place of Build's shrink, with the same centering: a 1x1x1
            // block at scale 2 gets a frame offset of (0,1,0).
            frame.localScale = Vector3.one * _spot.Scale;
            frame.localPosition = -center * _spot.Scale;
            return anchored;
        }

        /// <summary>
        /// The yard's workstation as a solid: one box at the spot, standing on the floor and
        /// keeping the block's yaw, sized by the block and the spot's scale, tagged like the
        /// craft host's.
        /// </summary>
        public static GameObject YardSolid(MobileWorkstations.Yard _y, YardSpot _spot, string _block)
        {
            // Unlike Solid, there is no hidden check and no fit cap, and trimmed sides stop at 0.1
            // instead of 0.2.
            Transform root = _y.V.PhysicsTransform;
            if (root == null)
            {
                return null;
            }
            Transform bone = _y.V.ModelTransform != null ? _y.V.ModelTransform : _y.V.transform;
            Quaternion rot = bone.rotation * Quaternion.Euler(0f, _spot.Yaw, 0f);
            Vector3 size = SlotSpec.Size(_block) * _spot.Scale;
            GameObject solid = new GameObject("MobileYardSolid_" + _block);
            solid.transform.SetParent(root, false);
            solid.transform.position = bone.TransformPoint(_spot.At) + rot * new Vector3(0f, size.y * 0.5f, 0f);
            solid.transform.rotation = rot;
            solid.layer = root.gameObject.layer;
            solid.tag = "E_Vehicle";
            BoxCollider col = solid.AddComponent<BoxCollider>();
            Vector3 lossy = solid.transform.lossyScale;
            col.size = new Vector3(Mathf.Max(0.1f, size.x - 0.04f) / Mathf.Max(0.0001f, lossy.x), Mathf.Max(0.1f, size.y - 0.02f) / Mathf.Max(0.0001f, lossy.y), Mathf.Max(0.1f, size.z - 0.04f) / Mathf.Max(0.0001f, lossy.z));
            return solid;
        }

        private static Vector3i Dim(Block _b)
        {
            // Plain blocks, and multiblocks without a position table, count as one cell on each
            // axis.
            return _b == null || !_b.isMultiBlock || _b.multiBlockPos == null ? Vector3i.one : _b.multiBlockPos.dim;
        }

        /// <summary>Starts the block's particle effect on the anchor's frame.</summary>
        // Returns the started particle system, null when the block emits none.
        public static Transform Fire(Transform _anchor, string _block)
        {
            Block block = Block.GetBlockByName(_block, false);
            // Only blocks that declare ParticleName emit; a missing block or anchor also returns
            // null.
            if (block == null || !block.Properties.Values.ContainsKey("ParticleName") || _anchor == null)
            {
                return null;
            }
            // The frame carries the block's scale and centering, so the effect is placed in the
            // block's space; an anchor without a BlockFrame is used directly.
            Transform frame = _anchor.Find("BlockFrame") ?? _anchor;
            Vector3 offset = Vector3.zero;
            if (block.Properties.Values.ContainsKey("ParticleOffset"))
            {
                offset = StringParsers.ParseVector3(block.Properties.Values["ParticleOffset"]);
            }
            // The offset is measured from a point half a cell back on each axis from the frame's
            // origin, so an offset of (0.5,0.5,0.5) lands on the origin itself.
            Vector3 position = frame.TransformPoint(offset - new Vector3(0.5f, 0.5f, 0.5f));
            Transform fx = ParticleEffect.SpawnParticleEffect(new ParticleEffect(block.Properties.Values["ParticleName"], position, frame.rotation, 1f, Color.white), -1, true, false);
            if (fx != null)
            {
                // Reparenting with true keeps the pose the effect spawned with, while making it
                // follow the vehicle from then on.
                fx.SetParent(frame, true);
            }
            return fx;
        }

        /// <summary>The walking depth-first search of _root for a child by name.</summary>
        public static Transform FindDeep(Transform _root, string _name)
        {
            // The search is pre-order: _root is tested before its children, children go in index
            // order, and the first match wins; the recursion is as deep as the hierarchy.
            if (_root == null)
            {
                return null;
            }
            if (_root.name == _name)
            {
                return _root;
            }
            for (int i = 0; i < _root.childCount; i++)
            {
                Transform t = FindDeep(_root.GetChild(i), _name);
                if (t != null)
                {
                    return t;
                }
            }
            return null;
        }
    }
}
