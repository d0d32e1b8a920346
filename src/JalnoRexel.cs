/*
 * Loads the mod's three OBJ meshes and three PNG textures from the plugin folder once, builds
 * materials from them, and assembles a visual hierarchy under an enemy's rigidbody transform. That
 * hierarchy is a scaled root at floor height, a body pivot holding the body and head, and a bat
 * pivot seated at a fixed grip point. ZenrodorVisualController then animates only those two pivots
 * whenever TickVisual is called, choosing poses by ZenrodorAnimState. A timed three-phase swing
 * overrides everything, the Warning state plays a taunt, and the other states blend walking bob,
 * sway and lean scaled by horizontal speed. Missing meshes fall back to plain capsules.
 */
using System;
using System.IO;
using UnityEngine;

namespace JalnoRex
{
    // Cached OBJ meshes + PNG textures, loaded from disk once.
    public static class JalnoRexel
    {
        /// <summary>
        /// _loaded is set before loading starts, so files are read at most once. Later calls only
        /// report whether all three meshes exist, and failures are never retried.
        /// </summary>
        private static bool _loaded;
        private static Mesh _headMesh;
        private static Mesh _bodyMesh;
        private static Mesh _batMesh;
        private static Material _headMat;
        private static Material _bodyMat;
        private static Material _batMat;

        public static bool EnsureAssetsLoaded(string pluginDir)
        {
            if (_loaded) return _headMesh != null && _bodyMesh != null && _batMesh != null;
            _loaded = true;

            _headMesh = ObjLoader.LoadObj(Path.Combine(pluginDir, "zenrodor_head.obj"), "ZenrodorHeadMesh");
            _bodyMesh = ObjLoader.LoadObj(Path.Combine(pluginDir, "zenrodor_body.obj"), "ZenrodorBodyMesh");
            _batMesh  = ObjLoader.LoadObj(Path.Combine(pluginDir, "zenrodor_bat.obj"),  "ZenrodorBatMesh");

            var headTex = ObjLoader.LoadPng(Path.Combine(pluginDir, "zenrodor_head.png"), "ZenrodorHeadTex");
            var bodyTex = ObjLoader.LoadPng(Path.Combine(pluginDir, "zenrodor_body.png"), "ZenrodorBodyTex");
            var batTex  = ObjLoader.LoadPng(Path.Combine(pluginDir, "zenrodor_bat.png"),  "ZenrodorBatTex");

            _headMat = ObjLoader.CreateTexturedMaterial(headTex, "ZenrodorHeadMat", 0.22f);
            _bodyMat = ObjLoader.CreateTexturedMaterial(bodyTex, "ZenrodorBodyMat", 0.28f);
            _batMat  = ObjLoader.CreateTexturedMaterial(batTex,  "ZenrodorBatMat",  0.42f);

            // The result depends only on the meshes; a missing PNG does not make it false.
            return _headMesh != null && _bodyMesh != null && _batMesh != null;
        }

        // Attach baseball visuals under the given capsule root (EnemyRigidbody
        // transform), with the visual root placed at the measured floor height
        // and scaled by the configured Zenrodor scale. Returns a
        // ZenrodorVisualController that drives procedural animation.
        public static ZenrodorVisualController AttachVisuals(Transform rigidbodyRoot, float floorLocalY)
        {
            var visualRoot = new GameObject("ZenrodorVisualRoot");
            visualRoot.transform.SetParent(rigidbodyRoot, false);
            visualRoot.transform.localPosition = new Vector3(0f, floorLocalY, 0f);
            visualRoot.transform.localRotation = Quaternion.identity;
            float scale = Mathf.Clamp(ZenrodorConfig.ZenrodorScale.Value, 0.4f, 2.5f);
            visualRoot.transform.localScale = Vector3.one * scale;

            // Body pivot lets us animate sway/swing separate from root capsule offset.
            var bodyPivot = new GameObject("ZenrodorBodyPivot");
            bodyPivot.transform.SetParent(visualRoot.transform, false);

            // Body and head hang off the body pivot. The bat is parented to the
            // body pivot too, so it bobs and swings with the body.
            CreateMeshPart("ZenrodorBody", bodyPivot.transform, _bodyMesh, _bodyMat);
            CreateMeshPart("ZenrodorHead", bodyPivot.transform, _headMesh, _headMat);

            var batPivot = new GameObject("ZenrodorBatPivot");
            batPivot.transform.SetParent(bodyPivot.transform, false);
            // Seat bat at Zenrodor's right grip.
            batPivot.transform.localPosition = RightHandGripLocal;
            // The starting rotation equals BatRestRot, so the first idle blend starts from the
            // rest pose.
            batPivot.transform.localRotation = ZenrodorVisualController.BatRestRot;
            CreateMeshPart("ZenrodorBat", batPivot.transform, _batMesh, _batMat);

            var controller = visualRoot.AddComponent<ZenrodorVisualController>();
            controller.BodyPivot = bodyPivot.transform;
            controller.BatPivot = batPivot.transform;
            return controller;
        }

        // Right-hand grip position of the bat pivot, in body-pivot local space.
        private static readonly Vector3 RightHandGripLocal = new Vector3(0.332f, 0.8748f, 0.380f);

        /// <summary>
        /// With a null mesh the part gets a capsule child instead. Its collider is removed at once
        /// with DestroyImmediate, so the placeholder adds no physics.
        /// </summary>
        private static void CreateMeshPart(string name, Transform parent, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            if (mesh == null)
            {
                // Last-ditch fallback primitive so Zenrodor never exists invisible.
                var prim = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                var c = prim.GetComponent<Collider>();
                if (c != null) UnityEngine.Object.DestroyImmediate(c);
                prim.transform.SetParent(go.transform, false);
                return;
            }
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
        }
    }

    /// <summary>
    /// Holds per-instance animation state and expects TickVisual to be called repeatedly with the
    /// elapsed time. Nothing happens until BodyPivot and BatPivot are set.
    /// </summary>
    public class ZenrodorVisualController : MonoBehaviour
    {
        public Transform BodyPivot;
        public Transform BatPivot;

        private float _walkPhase;
        private float _swingTimer;
        private bool _swinging;
        private ZenrodorAnimState _state = ZenrodorAnimState.Idle;

        internal static readonly Quaternion BatRestRot = Quaternion.Euler(-18f, 0f, -22f);
        private static readonly Quaternion BatWarningRot = Quaternion.Euler(-38f, -15f, -35f);
        private static readonly Quaternion BatChargeRot = Quaternion.Euler(-48f, -25f, -42f);
        private static readonly Quaternion BatWalkAwayRot = Quaternion.Euler(48f, 8f, -10f);

        /// <summary>
        /// Setting the same state again does nothing. Entering Swing from another state restarts
        /// the swing, whereas TriggerSwing always restarts it, even mid-swing.
        /// </summary>
        public void SetAnimState(ZenrodorAnimState state)
        {
            if (_state == state) return;
            _state = state;
            if (state == ZenrodorAnimState.Swing)
            {
                _swinging = true;
                _swingTimer = 0f;
            }
        }

        public void TriggerSwing()
        {
            _state = ZenrodorAnimState.Swing;
            _swinging = true;
            _swingTimer = 0f;
        }

        public void TickVisual(float horizontalSpeed, float dt)
        {
            if (BodyPivot == null || BatPivot == null) return;

            // After 0.7 s _swinging turns off but _state stays Swing, so later ticks take the
            // default branch and ease the bat from the walk-away pose back to rest.
            if (_swinging)
            {
                _swingTimer += dt;
                // 0.7s windup -> impact -> follow-through
                if (_swingTimer < 0.06f)
                {
                    float t = _swingTimer / 0.06f;
                    BodyPivot.localRotation = Quaternion.Euler(0f, Mathf.Lerp(0f, -42f, t), 0f);
                    BatPivot.localRotation = Quaternion.Slerp(BatChargeRot, Quaternion.Euler(-55f, -35f, -55f), t);
                }
                else if (_swingTimer < 0.18f)
                {
                    float t = (_swingTimer - 0.06f) / 0.12f;
                    // An ease-out curve, so the snap is fast at first; for example t = 0.5 gives
                    // 0.75.
                    float snap = 1f - (1f - t) * (1f - t);
                    BodyPivot.localRotation = Quaternion.Euler(6f * snap, Mathf.Lerp(-42f, 78f, snap), 0f);
                    BatPivot.localRotation = Quaternion.Slerp(Quaternion.Euler(-55f, -35f, -55f), Quaternion.Euler(85f, 75f, 35f), snap);
                }
                else if (_swingTimer < 0.7f)
                {
                    float t = (_swingTimer - 0.18f) / 0.52f;
                    // t * t eases in, so the recovery starts slowly.
                    BodyPivot.localRotation = Quaternion.Slerp(Quaternion.Euler(6f, 78f, 0f), Quaternion.identity, t * t);
                    BatPivot.localRotation = Quaternion.Slerp(Quaternion.Euler(85f, 75f, 35f), BatWalkAwayRot, t * t);
                }
                else
                {
                    _swinging = false;
                }
                // Zeroing the position stops a walking bob offset from carrying into the swing.
                BodyPivot.localPosition = Vector3.zero;
                return;
            }

            float stride = _state == ZenrodorAnimState.Charge ? 15f : 8.5f;
            // Stride effect saturates at 2.2 m/s, and the phase rate runs from 25% to 100% of
            // stride. Example: 1.1 m/s gives factor 0.5 and 8.5 * 0.625 ≈ 5.3 radians per second.
            float strideFactor = Mathf.Clamp01(horizontalSpeed / 2.2f);
            _walkPhase += dt * stride * (0.25f + 0.75f * strideFactor);

            // Using the absolute sine gives two bumps per cycle, peaking at 0.06 times the factor
            // in root units, which the root scale then multiplies.
            float bob = Mathf.Abs(Mathf.Sin(_walkPhase)) * 0.06f * strideFactor;
            float sway = Mathf.Sin(_walkPhase) * (_state == ZenrodorAnimState.Charge ? 9f : 4.5f) * strideFactor;
            // Lean is a fixed 12 degrees in Charge and -5 in Warning, and otherwise grows with
            // speed up to 2.
            float lean = _state == ZenrodorAnimState.Charge ? 12f : _state == ZenrodorAnimState.Warning ? -5f : 2f * strideFactor;

            if (_state == ZenrodorAnimState.Warning)
            {
                // angry taunt: quick sharp bat bob
                float angry = Mathf.Sin(Time.time * 7.5f) * 8f;
                BodyPivot.localPosition = new Vector3(0f, Mathf.Abs(Mathf.Sin(Time.time * 3.5f)) * 0.02f, 0f);
                BodyPivot.localRotation = Quaternion.Slerp(BodyPivot.localRotation, Quaternion.Euler(lean, -18f, 0f), dt * 8f);
                BatPivot.localRotation = Quaternion.Slerp(BatPivot.localRotation, BatWarningRot * Quaternion.Euler(angry, 0f, angry * 0.5f), dt * 10f);
                return;
            }

            BodyPivot.localPosition = new Vector3(0f, bob, 0f);
            // Slerp clamps its factor, so a frame with dt of 0.1 s or more snaps straight to the
            // target pose.
            BodyPivot.localRotation = Quaternion.Slerp(BodyPivot.localRotation, Quaternion.Euler(lean, 0f, sway), dt * 10f);

            Quaternion batTarget;
            switch (_state)
            {
                case ZenrodorAnimState.Charge:
                    batTarget = BatChargeRot * Quaternion.Euler(Mathf.Sin(_walkPhase) * 10f, 0f, 0f);
                    break;
                case ZenrodorAnimState.WalkAway:
                    batTarget = BatWalkAwayRot * Quaternion.Euler(Mathf.Sin(_walkPhase) * 7f, 0f, 0f);
                    break;
                default:
                    batTarget = BatRestRot * Quaternion.Euler(Mathf.Sin(_walkPhase) * 5f, 0f, 0f);
                    break;
            }
            BatPivot.localRotation = Quaternion.Slerp(BatPivot.localRotation, batTarget, dt * 8f);
        }

    }
}
