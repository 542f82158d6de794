/*
 * Builds a hover craft at runtime. Create makes a physics body with a box collider and a
 * HoverCraft component, then adds a "Visual" child that holds the procedural mesh parts, an
 * optional imported model, lights, nozzle trails and particle systems, and passes them all to
 * CraftVisuals. The five meshes are static: EnsureMeshes builds them on the first Create, and
 * every later craft shares them. Materials that carry a craft's own colour are copied for each
 * craft. Loft sweeps superellipse cross-sections through a list of Station values, and the panel,
 * ring and box helpers add flat details into a MeshBuilder that is then turned into a Mesh.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace NeonRain
{
    /// <summary>
    /// Old-school curved hovercraft (a la Wipeout / Hover-Force). A teardrop lofted body,
    /// a cylindrical spine running back into two side turbine pods, a chined wedge splitter,
    /// all dark carbon with glowing nozzle rings and side strips. No rockets.
    /// </summary>
    public static class CraftFactory
    {
        /// <summary>
        /// Shared by every craft. All five are assigned together inside EnsureMeshes, which checks
        /// only hullMesh to decide whether the build has already run.
        /// </summary>
        static Mesh hullMesh, canopyMesh, podMesh, finMesh, glowMesh;

        public static HoverCraft Create(string name, Color paint, Color accent, WorldMaterials mats, Transform parent, int modelIndex = 0)
        {
            // Must run before the Part calls below, which read these static meshes.
            EnsureMeshes();
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<Rigidbody>();
            var col = go.AddComponent<BoxCollider>();
            // The collider is 6.2 long on z, the same length TryUseImportedModel scales imported
            // models to. Its centre sits 0.1 up and 0.1 forward of the craft origin.
            col.size = new Vector3(2.9f, 0.7f, 6.2f);
            col.center = new Vector3(0f, 0.10f, 0.10f);
            // With friction combined by Minimum, contact friction is at most 0.02 whatever the
            // other surface uses. Bounce combined by Maximum gives at least 0.25 rebound. A new
            // PhysicsMaterial is made for each craft.
            col.sharedMaterial = new PhysicsMaterial("Craft")
            { dynamicFriction = 0.02f, staticFriction = 0.02f, bounciness = 0.25f,
              frictionCombine = PhysicsMaterialCombine.Minimum, bounceCombine = PhysicsMaterialCombine.Maximum };
            var hc = go.AddComponent<HoverCraft>();
            hc.DisplayName = name;
            hc.AccentColor = accent;

            // Mesh parts, lights, trails, spray and data rain all hang under this child. Only the
            // sparks go directly on the root.
            var visual = new GameObject("Visual").transform;
            visual.SetParent(go.transform, false);

            // These are copies of the shared materials, so setting this craft's paint and emission
            // does not recolour other craft.
            var paintMat = new Material(mats.CraftPaint) { name = name + "_Paint" };
            paintMat.SetColor("_BaseColor", paint);
            var engineMat = new Material(mats.CraftEngine) { name = name + "_Engine" };
            // Multiplying by 6 pushes the emissive colour far above 1 per channel, e.g. accent (0,
            // 0.5, 1) becomes (0, 3, 6).
            engineMat.SetColor("_EmissiveColor", accent * 6f);

            Part(visual, "Hull", hullMesh, paintMat, Vector3.zero);
            Part(visual, "Canopy", canopyMesh, mats.CraftGlass, Vector3.zero);
            // The left pod mirrors PodOffset in x only, and both pods share one mesh.
            Part(visual, "PodL", podMesh, mats.CraftCarbon, new Vector3(-PodOffset.x, PodOffset.y, PodOffset.z));
            Part(visual, "PodR", podMesh, mats.CraftCarbon, PodOffset);
            Part(visual, "Splitter", finMesh, mats.CraftCarbon, Vector3.zero);
            // Glow is the only part created with shadows off.
            Part(visual, "Glow", glowMesh, engineMat, Vector3.zero, false);

            // This runs after the procedural parts exist because it hides them by name when an
            // imported model is found. Glow stays visible either way.
            TryUseImportedModel(visual, modelIndex);

            // The position argument is replaced straight after creation, putting the underglow 0.7
            // below the Visual origin.
            var downLight = CityBuilder.CreatePointLight(visual, Vector3.zero, accent, 2600f, 9f, true);
            downLight.transform.localPosition = new Vector3(0f, -0.7f, 0f);
            downLight.name = "Underglow";
            var engLight = CityBuilder.CreatePointLight(visual, Vector3.zero, accent, 1500f, 7f, false);
            // NozzleZ is -3.21, so this light sits at z -3.71, half a unit behind the nozzle
            // rings.
            engLight.transform.localPosition = new Vector3(0f, 0.1f, NozzleZ - 0.5f);
            engLight.name = "EngineLight";

            var trails = new List<TrailRenderer>();
            // One trail per pod, at x -1.38 and 1.38.
            foreach (float sx in new[] { -PodOffset.x, PodOffset.x })
            {
                var trGo = new GameObject("Trail");
                var tr = trGo.AddComponent<TrailRenderer>();
                trGo.transform.SetParent(visual, false);
                // z = NozzleZ - 0.1 = -3.31, just behind each nozzle ring.
                trGo.transform.localPosition = new Vector3(sx, PodOffset.y, NozzleZ - 0.1f);
                tr.sharedMaterial = mats.Trail;
                tr.time = 0.22f;
                tr.minVertexDistance = 0.4f;
                // Width tapers from 0.45 at the newest point to 0 at the oldest, and alpha fades
                // the same way over the 0.22 s trail time.
                tr.widthCurve = new AnimationCurve(new Keyframe(0, 0.45f), new Keyframe(1, 0f));
                tr.colorGradient = new Gradient
                {
                    colorKeys = new[] { new GradientColorKey(accent, 0f), new GradientColorKey(accent, 1f) },
                    alphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) },
                };
                tr.shadowCastingMode = ShadowCastingMode.Off;
                // Trails start with emitting off, so they draw nothing until emitting is switched
                // on.
                tr.emitting = false;
                trails.Add(tr);
            }
            var spray = CreateSpray(visual, mats.Spray);
            var dataRain = CreateDataRain(visual, mats.DataRain, accent);
            // Sparks are parented to the craft root, not to Visual.
            var sparks = CreateSparks(go.transform, mats.Sparks);

            var cv = go.AddComponent<CraftVisuals>();
            // CraftVisuals receives the per-craft engine material and every light, trail and
            // particle system built above.
            cv.Init(hc, visual, engineMat, accent, downLight, engLight, trails, spray, dataRain, sparks);
            return hc;
        }

        static void TryUseImportedModel(Transform visual, int index)
        {
            // Loads every GameObject under a Resources folder named CraftModels. If there are
            // none, the procedural parts stay visible.
            var models = Resources.LoadAll<GameObject>("CraftModels");
            if (models.Length == 0) return;
            // The index wraps by modulo, e.g. with 3 models, index 4 picks models[1].
            var model = Object.Instantiate(models[index % models.Length], visual, false);
            model.name = "ImportedModel";
            var renderers = model.GetComponentsInChildren<Renderer>();
            // A model with no renderers cannot be sized, so it is removed and the procedural parts
            // are kept.
            if (renderers.Length == 0) { Object.Destroy(model); return; }
            // The union of all renderer bounds is taken in world space, before any scaling.
            var bounds = renderers[0].bounds;
            foreach (var r in renderers) bounds.Encapsulate(r.bounds);
            // Scales the model so its length on z becomes 6.2, matching the collider; e.g. bounds
            // 3.1 long give scale 2. The 0.01 floor avoids dividing by zero for a model with no
            // depth.
            float scale = 6.2f / Mathf.Max(bounds.size.z, 0.01f);
            model.transform.localScale *= scale;
            var center = visual.InverseTransformPoint(bounds.center);
            // The bottom of the bounds (center.y - extents.y) is scaled together with the centre,
            // and 0.3 / scale becomes exactly 0.3 after the multiply. Subtracting this centres the
            // model on the Visual origin in x and z and puts its lowest point 0.3 below it.
            var scaledCenter = new Vector3(center.x, center.y - bounds.extents.y + 0.3f / scale, center.z) * scale;
            model.transform.localPosition -= scaledCenter;
            // Hides only the five named procedural parts. Glow, and the lights and trails added
            // later, remain.
            foreach (Transform child in visual)
            {
                var n = child.name;
                if (n == "Hull" || n == "Canopy" || n == "PodL" || n == "PodR" || n == "Splitter") child.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Each part points at the static mesh through sharedMesh, so all craft draw the same mesh
        /// data.
        /// </summary>
        static void Part(Transform parent, string name, Mesh mesh, Material mat, Vector3 pos, bool castShadows = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = castShadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
        }

        // ---------------------------------------------------------------- particles

        static ParticleSystem NewSystem(Transform parent, string name, Material mat, Vector3 localPos)
        {
            // Shared setup for the three particle systems.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            var ps = go.AddComponent<ParticleSystem>();
            // A newly added ParticleSystem plays by default. Stopping and clearing it first lets
            // each creator configure an empty system, and each creator calls Play only after setup
            // is done.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Unity adds the ParticleSystemRenderer together with the ParticleSystem, so
            // GetComponent finds it here.
            var psr = go.GetComponent<ParticleSystemRenderer>();
            psr.sharedMaterial = mat;
            psr.shadowCastingMode = ShadowCastingMode.Off;
            psr.receiveShadows = false;
            return ps;
        }

        static ParticleSystem CreateSpray(Transform parent, Material mat)
        {
            // Spray starts 0.9 below and 2.4 behind the Visual origin.
            var ps = NewSystem(parent, "Spray", mat, new Vector3(0f, -0.9f, -2.4f));
            var main = ps.main;
            // World simulation space leaves emitted particles where they were born while the craft
            // moves on.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
            // Alpha 0.12 keeps each puff faint, and the fade gradient lowers it further.
            main.startColor = new Color(0.75f, 0.80f, 1.0f, 0.12f);
            main.maxParticles = 600;
            main.gravityModifier = 0.3f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(2.4f, 0.1f, 1f);
            var emission = ps.emission;
            // A rate of zero means the system never spawns on its own; particles appear only
            // through explicit emission.
            emission.rateOverTime = 0f;
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // The size multiplier rises from 0.4 to 3.0 over a particle's life, so a puff with
            // start size 1 grows from 0.4 to 3.
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.4f), new Keyframe(1f, 3.0f)));
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = FadeGradient(Color.white);
            ps.Play();
            return ps;
        }

        static ParticleSystem CreateDataRain(Transform parent, Material mat, Color accent)
        {
            // The spawn box is centred 2 above and 6 ahead of the Visual origin and spans 14 by 6
            // by 16.
            var ps = NewSystem(parent, "DataRain", mat, new Vector3(0f, 2.0f, 6f));
            var main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = 0.5f;
            // Start speed is zero, so all motion comes from the velocity module below.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.12f);
            // Each drop picks a random colour between the accent and a magenta, both tripled above
            // the normal range.
            main.startColor = new ParticleSystem.MinMaxGradient(accent * 3f, new Color(1f, 0.3f, 0.9f) * 3f);
            main.maxParticles = 2500;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(14f, 6f, 16f);
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            // Drops fall at a random 30 to 60 units per second.
            vel.y = new ParticleSystem.MinMaxCurve(-30f, -60f);
            // x and z get the same two-constant form as y so that all three axes share one curve
            // mode, which the velocity module requires. Their zero values keep the fall vertical.
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = FadeGradient(Color.white);
            var psr = ps.GetComponent<ParticleSystemRenderer>();
            // Stretched rendering draws each drop as a streak along its velocity, so faster drops
            // draw longer streaks.
            psr.renderMode = ParticleSystemRenderMode.Stretch;
            psr.velocityScale = 0.06f;
            psr.lengthScale = 2f;
            ps.Play();
            return ps;
        }

        static ParticleSystem CreateSparks(Transform parent, Material mat)
        {
            // Sits at the craft root's origin.
            var ps = NewSystem(parent, "Sparks", mat, Vector3.zero);
            var main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(6f, 22f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.07f);
            // Orange scaled by 6 gives a colour far above 1.
            main.startColor = new Color(1f, 0.6f, 0.25f) * 6f;
            // A gravity modifier of 1.5 pulls sparks down harder than normal gravity during their
            // 0.2 to 0.6 s life.
            main.gravityModifier = 1.5f;
            main.maxParticles = 400;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.3f;
            var emission = ps.emission;
            // Like the spray, sparks appear only through explicit emission.
            emission.rateOverTime = 0f;
            var psr = ps.GetComponent<ParticleSystemRenderer>();
            psr.renderMode = ParticleSystemRenderMode.Stretch;
            psr.velocityScale = 0.05f;
            psr.lengthScale = 1f;
            ps.Play();
            return ps;
        }

        static Gradient FadeGradient(Color c)
        {
            // Alpha rises from 0 to full at 15% of a particle's life and falls back to 0 at its
            // end; e.g. a 0.6 s spray puff peaks at 0.09 s. Colour stays constant.
            return new Gradient
            {
                colorKeys = new[] { new GradientColorKey(c, 0f), new GradientColorKey(c, 1f) },
                alphaKeys = new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f),
                },
            };
        }

        // ---------------------------------------------------------------- meshes

        /// <summary>Loft cross-section: position along the craft, width, height and vertical offset.</summary>
        struct Station
        {
            public float Z, Width, Height, Y;
            public Station(float z, float w, float h, float y) { Z = z; Width = w; Height = h; Y = y; }
        }
        /// <summary>
        /// Hull sections run from the tail at z -2.85 to the nose at 3.4 and are widest at z -1.3.
        /// The last station shrinks to 0.01, so the nose closes almost to a point, while only the
        /// tail end gets a cap from Loft.
        /// </summary>
        static readonly Station[] HullStations =
        {
            new Station(-2.85f, 1.10f, 0.30f, 0.12f),
            new Station(-2.70f, 1.40f, 0.42f, 0.15f),
            new Station(-2.20f, 1.62f, 0.52f, 0.18f),
            new Station(-1.30f, 1.72f, 0.58f, 0.20f),
            new Station(-0.40f, 1.66f, 0.56f, 0.20f),
            new Station(0.50f, 1.42f, 0.46f, 0.16f),
            new Station(1.40f, 1.05f, 0.34f, 0.10f),
            new Station(2.20f, 0.66f, 0.22f, 0.05f),
            new Station(2.90f, 0.32f, 0.12f, 0.02f),
            new Station(3.30f, 0.10f, 0.05f, 0.01f),
            new Station(3.40f, 0.01f, 0.01f, 0.01f),
        };

        /// <summary>Right pod offset (mirrored for the left), shared by the pods, nozzle lights and glow rings.</summary>
        public static readonly Vector3 PodOffset = new Vector3(1.38f, -0.02f, -0.6f);
        /// <summary>
        /// Worked example: -0.6 + (-2.6) - 0.01 = -3.21. That puts the rings 0.01 behind the pods'
        /// rear caps at -3.2, so the two surfaces do not coincide.
        /// </summary>
        public static float NozzleZ => PodOffset.z + PodRearZ - 0.01f;
        /// <summary>
        /// This is the z of the pod's rear station in pod space; the spine also uses it for one of
        /// its stations.
        /// </summary>
        const float PodRearZ = -2.6f;

        static void EnsureMeshes()
        {
            // After the first build hullMesh is set, so later calls return here.
            if (hullMesh != null) return;

            // Hull: 40 segments per section, exponent 2.6 for sections squarer than an ellipse,
            // lower half squashed to 45% height, tail capped.
            var hull = Loft("Hull", HullStations, 40, 2.6f, 0.45f, capStart: true);
            var spine = Loft("Spine", new[]
            {
                new Station(-2.8f, 0.40f, 0.22f, 0.42f),
                new Station(PodRearZ, 0.46f, 0.30f, 0.44f),
                new Station(-1.8f, 0.42f, 0.30f, 0.42f),
                new Station(-1.25f, 0.20f, 0.12f, 0.36f),
                new Station(-1.05f, 0.02f, 0.02f, 0.30f),
            }, 24, 2.4f, 0.3f, true);

            // Body = hull + spine combined into one mesh.
            var body = new MeshBuilder();
            Append(body, hull);
            Append(body, spine);
            // side is -1 then 1, mirroring each panel in x.
            foreach (int side in new[] { -1, 1 })
            {
                // side strakes blending the body into the pods
                AddPanel(body,
                    new Vector3(side * 0.78f, 0.06f, 0.25f), new Vector3(side * 0.78f, 0.06f, -2.25f),
                    new Vector3(side * (PodOffset.x - 0.25f), 0.04f, -2.05f), new Vector3(side * (PodOffset.x - 0.25f), 0.04f, -0.35f), 0.07f);
                // rear fins
                AddPanel(body,
                    new Vector3(side * 0.32f, 0.42f, -1.95f), new Vector3(side * 0.32f, 0.42f, -2.78f),
                    new Vector3(side * 0.56f, 1.02f, -2.9f), new Vector3(side * 0.56f, 1.02f, -2.48f), 0.04f);
            }
            // rear wing across the fin tops
            AddPanel(body,
                new Vector3(-0.6f, 1.0f, -2.46f), new Vector3(0.6f, 1.0f, -2.46f),
                new Vector3(0.6f, 0.98f, -2.88f), new Vector3(-0.6f, 0.98f, -2.88f), 0.035f);
            hullMesh = body.ToMesh("Body");
            // Append copied the hull and spine data into the builder, so these temporary meshes
            // are no longer needed.
            Object.Destroy(hull);
            Object.Destroy(spine);

            canopyMesh = Loft("Canopy", new[]
            {
                new Station(-1.30f, 0.20f, 0.08f, 0.42f),
                new Station(-1.05f, 0.62f, 0.34f, 0.45f),
                new Station(-0.45f, 0.78f, 0.46f, 0.48f),
                new Station(0.25f, 0.68f, 0.38f, 0.44f),
                new Station(0.80f, 0.36f, 0.18f, 0.36f),
                new Station(1.05f, 0.04f, 0.02f, 0.32f),
            }, 28, 2.2f, 0.2f, true);

            // Pod sections use exponent 2.2 and bottomScale 1, which gives nearly round,
            // vertically symmetric sections. PodOffset places the mesh on the craft.
            podMesh = Loft("Pod", new[]
            {
                new Station(PodRearZ, 0.66f, 0.62f, 0f),
                new Station(-2.48f, 0.72f, 0.68f, 0f),
                new Station(-2.30f, 0.68f, 0.64f, 0f),
                new Station(-1.20f, 0.66f, 0.60f, 0f),
                new Station(0.20f, 0.52f, 0.48f, 0f),
                new Station(1.10f, 0.30f, 0.30f, 0f),
                new Station(1.50f, 0.06f, 0.06f, 0f),
            }, 28, 2.2f, 1f, true);

            var fin = new MeshBuilder();
            // A flat plate 3 cm thick just under the nose, tapering from 1.1 wide at z 1.5 to 0.24
            // wide at z 3.25.
            AddPanel(fin,
                new Vector3(-0.55f, -0.04f, 1.50f), new Vector3(-0.12f, -0.04f, 3.25f),
                new Vector3(0.12f, -0.04f, 3.25f), new Vector3(0.55f, -0.04f, 1.5f), 0.03f);
            finMesh = fin.ToMesh("Splitter");

            // bright glow set: two circular nozzle rings, under strips, hull side strips and a rear bar
            var glow = new MeshBuilder();
            foreach (int side in new[] { -1, 1 })
            {
                // A backward-facing ring at NozzleZ on each pod, with radius 0.2 inside and 0.25
                // outside.
                AddAnnulus(glow, new Vector3(side * PodOffset.x, PodOffset.y, NozzleZ), Vector3.back, 0.20f, 0.25f, 24);
                // A thin strip 3.8 long under each side of the body, at x 0.62.
                glow.AddBox(new Vector3(side * 0.62f, -0.06f, -0.2f), Quaternion.identity, new Vector3(0.04f, 0.03f, 3.8f));
                // With 11 hull stations, s runs from 1 to 7, giving seven strip segments from z
                // -2.70 to 2.90. This skips the tail station and the thin nose.
                for (int s = 1; s < HullStations.Length - 3; s++)
                {
                    var a = HullStations[s];
                    var c = HullStations[s + 1];
                    // Half the station width plus 0.004 places the strip just outside the widest
                    // point of the section, which Loft places at angle 0 at height Y.
                    var p1 = new Vector3(side * (a.Width * 0.5f + 0.004f), a.Y, a.Z);
                    var p2 = new Vector3(side * (c.Width * 0.5f + 0.004f), c.Y, c.Z);
                    // Zero thickness makes the front and back quads coincide with opposite facing,
                    // so the 0.032-tall strip shows from both sides.
                    AddPanel(glow, p1 - Vector3.up * 0.016f, p1 + Vector3.up * 0.016f,
                        p2 + Vector3.up * 0.016f, p2 - Vector3.up * 0.016f, 0f);
                }
            }
            glow.AddBox(new Vector3(0f, 0.16f, -2.87f), Quaternion.identity, new Vector3(0.8f, 0.05f, 0.03f));
            glowMesh = glow.ToMesh("Glow");
        }

        static void Append(MeshBuilder mb, Mesh mesh)
        {
            // Source indices are shifted by the builder's current vertex count so they point at
            // the copied vertices. The mesh must supply normals and UVs for every vertex, or the
            // three lists fall out of step.
            int start = mb.Vertices.Count;
            mb.Vertices.AddRange(mesh.vertices);
            mb.Normals.AddRange(mesh.normals);
            mb.UVs.AddRange(mesh.uv);
            foreach (var t in mesh.triangles) mb.Triangles.Add(start + t);
        }

        static void AddPanel(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 d, float thickness)
        {
            // The panel normal comes from the a→b and a→d edges, scaled to half the thickness. The
            // front quad is pushed out along it and the back quad in; e.g. thickness 0.07 puts the
            // faces 0.035 on either side of the given corners.
            var nrm = Vector3.Cross(b - a, d - a).normalized * (thickness * 0.5f);
            mb.AddQuad(a + nrm, b + nrm, c + nrm, d + nrm, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
            // The back copy lists the corners in reverse order, so it is wound opposite to the
            // front.
            mb.AddQuad(d - nrm, c - nrm, b - nrm, a - nrm, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
        }

        static void AddAnnulus(MeshBuilder mb, Vector3 center, Vector3 normal, float inner, float outer, int segs)
        {
            // build a ring of quads in the plane perpendicular to normal
            var rot = Quaternion.LookRotation(normal);
            int baseI = mb.Vertices.Count;
            // Adds segs + 1 pairs of inner and outer vertices. The last pair repeats the first
            // position so u can run from 0 to 1 without wrapping. With 24 segments that is 50
            // vertices and 48 triangles.
            for (int i = 0; i <= segs; i++)
            {
                float a = i / (float)segs * Mathf.PI * 2f;
                var p = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                mb.Vertices.Add(center + rot * (p * inner));
                mb.Normals.Add(normal);
                mb.UVs.Add(new Vector2(i / (float)segs, 0f));
                mb.Vertices.Add(center + rot * (p * outer));
                mb.Normals.Add(normal);
                mb.UVs.Add(new Vector2(i / (float)segs, 1f));
            }
            for (int i = 0; i < segs; i++)
            {
                // bi and bi+1 are the inner and outer vertices at step i, and bi+2 and bi+3 are
                // those at step i+1.
                int bi = baseI + i * 2;
                mb.Triangles.Add(bi); mb.Triangles.Add(bi + 1); mb.Triangles.Add(bi + 2);
                mb.Triangles.Add(bi + 1); mb.Triangles.Add(bi + 3); mb.Triangles.Add(bi + 2);
            }
        }

        static void AddDisc(MeshBuilder mb, Vector3 center, Vector3 normal, float r, int segs)
        {
            var rot = Quaternion.LookRotation(normal);
            int baseI = mb.Vertices.Count;
            // The fan centre has uv (0.5, 0.5), and the rim vertices map the circle onto the unit
            // uv square. The rim repeats its first point, so segs triangles use segs + 2 vertices.
            mb.Vertices.Add(center); mb.Normals.Add(normal); mb.UVs.Add(new Vector2(0.5f, 0.5f));
            for (int i = 0; i <= segs; i++)
            {
                float a = i / (float)segs * Mathf.PI * 2f;
                mb.Vertices.Add(center + rot * new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0f));
                mb.Normals.Add(normal); mb.UVs.Add(new Vector2(Mathf.Cos(a) * 0.5f + 0.5f, Mathf.Sin(a) * 0.5f + 0.5f));
            }
            for (int i = 0; i < segs; i++)
            {
                mb.Triangles.Add(baseI);
                mb.Triangles.Add(baseI + 1 + i);
                mb.Triangles.Add(baseI + 2 + i);
            }
        }

        static Mesh Loft(string name, Station[] st, int ring, float exponent, float bottomScale, bool capStart)
        {
            var v = new List<Vector3>();
            var uvs = new List<Vector2>();
            var t = new List<int>();
            // Each station contributes ring + 1 vertices. The first and last coincide at angle 0,
            // so the seam can carry u values 0 and 1.
            for (int s = 0; s < st.Length; s++)
            {
                for (int i = 0; i <= ring; i++)
                {
                    float a = i / (float)ring * Mathf.PI * 2f;
                    float c = Mathf.Cos(a), sn = Mathf.Sin(a);
                    // Superellipse: raising |cos| and |sin| to the power 2 / exponent gives an
                    // ellipse at exponent 2 and fuller, boxier corners above it. At 45° with
                    // exponent 2.6 the factor is about 0.77 instead of 0.71.
                    float x = Mathf.Sign(c) * Mathf.Pow(Mathf.Abs(c), 2f / exponent) * st[s].Width * 0.5f;
                    float y = Mathf.Sign(sn) * Mathf.Pow(Mathf.Abs(sn), 2f / exponent) * st[s].Height * 0.5f;
                    // Only the lower half is scaled, flattening the underside while keeping the
                    // top. A bottomScale of 1 leaves the section symmetric.
                    if (y < 0f) y *= bottomScale;
                    v.Add(new Vector3(x, y + st[s].Y, st[s].Z));
                    // v runs from 0 at the first station to 1 at the last.
                    uvs.Add(new Vector2(i / (float)ring, s / (float)(st.Length - 1)));
                }
            }
            int stride = ring + 1;
            for (int s = 0; s < st.Length - 1; s++)
            {
                for (int i = 0; i < ring; i++)
                {
                    // a and b are neighbours on station s, and c and d are the same positions on
                    // station s + 1. Two triangles close each quad between the rings.
                    int a = s * stride + i, b = a + 1, c = a + stride, d = c + 1;
                    t.Add(a); t.Add(b); t.Add(c);
                    t.Add(b); t.Add(d); t.Add(c);
                }
            }
            // Only the first station is capped, with a fan around its centre that reuses that
            // ring's vertices. In every station list used above, the last section shrinks nearly
            // to a point instead.
            if (capStart)
            {
                int centre = v.Count;
                v.Add(new Vector3(0f, st[0].Y, st[0].Z));
                uvs.Add(new Vector2(0.5f, 0f));
                for (int i = 0; i < ring; i++)
                {
                    t.Add(centre); t.Add(i + 1); t.Add(i);
                }
            }
            var mesh = new Mesh { name = name };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(t, 0);
            // RecalculateNormals treats the duplicated seam vertices separately, so their normals
            // differ. The weld below averages them, and tangents are recalculated afterwards
            // because they depend on the final normals.
            mesh.RecalculateNormals();
            WeldSeamNormals(mesh, stride, st.Length);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        static void WeldSeamNormals(Mesh mesh, int stride, int rings)
        {
            var n = mesh.normals;
            for (int s = 0; s < rings; s++)
            {
                // a is the first vertex of ring s and b its duplicate at the end; e.g. stride 41
                // and ring 2 give 82 and 122. The cap centre vertex sits after the last ring and
                // is not touched.
                int a = s * stride, b = a + stride - 1;
                var avg = (n[a] + n[b]).normalized;
                n[a] = avg;
                n[b] = avg;
            }
            mesh.normals = n;
        }
    }
}
