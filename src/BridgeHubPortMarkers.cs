/*
 * Places flat overlay markers over a host entity's ports. Each port gets a coloured arrow showing
 * whether material enters or leaves, and a letter telling fluid ports from loose ones. The
 * component waits a fixed delay in LateUpdate and then builds exactly once. It measures the top of
 * its own child meshes for height and reads port directions, positions and shapes from Entity,
 * which must be set before the delay runs out. Each marker is a separate root GameObject with its
 * own mesh and material, kept in _objects so OnDestroy can release them.
 */
using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities.Static;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Unity;
using UnityEngine;

namespace GameplayPP
{
    public class BridgeHubPortMarkers : MonoBehaviour
    {
        /// <summary>
        /// If this is not an IEntityWithPorts when the delay expires, no markers are built and no
        /// retry follows.
        /// </summary>
        public IStaticEntity Entity;

        /// <summary>
        /// Seconds of accumulated frame time before markers are built.
        /// </summary>
        private const float BUILD_DELAY = 1.5f;
        private const float SURFACE_LIFT = 0.05f;
        /// <summary>
        /// Sideways distance from the port line, so the arrow and the letter sit on opposite sides
        /// of it.
        /// </summary>
        private const float SIDE_OFFSET = 0.45f;
        /// <summary>
        /// Half a tile, pulled back against the flow from the port position.
        /// </summary>
        private const float EDGE_OFFSET = 0.5f;
        private const float ARROW_LENGTH = 0.982f;

        private const float ARROW_WIDTH = 0.224f;
        private const float ARROW_HEAD_WIDTH = 0.486f;
        private const float ARROW_HEAD_LENGTH = 0.393f;
        private const float LETTER_SIZE = 0.119f;
        /// <summary>
        /// Every created marker object, so OnDestroy can free its mesh, material and object.
        /// </summary>
        private readonly List<GameObject> _objects = new List<GameObject>();
        private bool _built;
        private float _timer;

        private static readonly Color INPUT_COLOR = new Color(0.16f, 1.00f, 0.16f, 1f);
        private static readonly Color OUTPUT_COLOR = new Color(1.00f, 0.28f, 0.20f, 1f);
        private static readonly Color INPUT_LETTER_COLOR = new Color(0.02f, 0.42f, 0.04f, 1f);
        private static readonly Color OUTPUT_LETTER_COLOR = new Color(0.55f, 0.05f, 0.02f, 1f);

        private void LateUpdate()
        {
            if (_built)
                return;

            _timer += Time.deltaTime;

            if (_timer < BUILD_DELAY)
                return;

            // Set before Build so a failing build is not attempted again on later frames.
            _built = true;

            try
            {
                Build();
            }
            catch (Exception)
            {
            }
        }

        private void Build()
        {
            IEntityWithPorts portsEntity = Entity as IEntityWithPorts;

            if (portsEntity == null)
                return;

            float surfaceY = MeasureTopSurfaceY();

            ImmutableArray<IoPort> ports = portsEntity.Ports;

            for (int i = 0; i < ports.Length; i++)
            {
                IoPort port = ports[i];

                if ((object)port == null)
                    continue;

                // Tile X and Y map to world X and Z and the tile Z component is dropped, so a
                // purely vertical port gives a zero vector and is skipped below.
                RelTile3i direction = port.Direction.ToTileDirection();

                Vector3 flow = new Vector3(direction.X, 0.0f, direction.Y);

                if (flow.sqrMagnitude < 0.001f)
                    continue;

                flow.Normalize();

                // Turns flow a quarter turn within the ground plane; flow (1,0,0) gives right
                // (0,0,1), and flow (0,0,1) gives (-1,0,0).
                Vector3 right = new Vector3(-flow.z, 0.0f, flow.x);

                Vector3 center = port.Position.ToGroundCenterVector3();
                // Example: a port whose ground centre is (5.5, y, 3.5) with flow (1,0,0) gets the
                // centre (5.0, surfaceY, 3.5).
                center -= flow * EDGE_OFFSET;
                center.y = surfaceY;

                // Every type other than Output counts as input, so such ports get a green arrow
                // pointing against the port direction.
                bool input = port.Type != IoPortType.Output;

                Vector3 overlayFlow = input ? -flow : flow;
                Color arrowColor = input ? INPUT_COLOR : OUTPUT_COLOR;
                Color letterColor = input ? INPUT_LETTER_COLOR : OUTPUT_LETTER_COLOR;

                BuildArrow(
                    center + right * SIDE_OFFSET,
                    overlayFlow,
                    arrowColor);

                // The letter's reading direction is always -flow, whatever the port type, and it
                // sits on the side opposite the arrow.
                BuildLetter(
                    center - right * SIDE_OFFSET,
                    -flow,
                    IsFluidPort(port) ? "F" : "L",
                    letterColor);
            }
        }

        // Top Y of the host's rendered meshes, ignoring the entity icon; falls back
        // to the transform position when nothing is measured.
        private float MeasureTopSurfaceY()
        {
            // float.MinValue marks that no renderer was measured; the check after the loop relies
            // on that.
            float top = float.MinValue;

            try
            {
                // Includes inactive children. The markers are created later as root objects, so
                // they never affect this measurement.
                MeshRenderer[] renderers = GetComponentsInChildren<MeshRenderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    MeshRenderer renderer = renderers[i];
                    if (renderer == null || renderer.gameObject.name == "EntityIcon")
                        continue;

                    float entityTop = renderer.bounds.max.y;
                    if (entityTop > top)
                        top = entityTop;
                }
            }
            catch (Exception)
            {
            }

            if (top <= float.MinValue)
                top = transform.position.y;

            return top + SURFACE_LIFT;
        }

        private static bool IsFluidPort(IoPort port)
        {
            try
            {
                IoPortShapeProto shape = port.ShapePrototype;

                // A port with no shape counts as loose and gets "L".
                if ((Proto)shape == null)
                    return false;

                // Fluid and molten product types both give "F"; any other type, or an exception,
                // gives "L".
                return shape.AllowedProductType.Equals(FluidProductProto.ProductType)
                    || shape.AllowedProductType.Equals(MoltenProductProto.ProductType);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void BuildArrow(
            Vector3 position,
            Vector3 flowDirection,
            Color color)
        {
            try
            {
                GameObject arrow = new GameObject("GPP_HubPortArrow");

                arrow.transform.position = position;
                // The generated mesh's tip points along +Z, so LookRotation turns it toward
                // flowDirection while it stays flat.
                arrow.transform.rotation =
                    Quaternion.LookRotation(flowDirection, Vector3.up);

                MeshFilter filter = arrow.AddComponent<MeshFilter>();
                filter.sharedMesh = CreateArrowMesh();

                MeshRenderer renderer =
                    arrow.AddComponent<MeshRenderer>();

                renderer.material = CreateOverlayMaterial(color);
                renderer.shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;

                _objects.Add(arrow);
            }
            catch (Exception)
            {
            }
        }

        private void BuildLetter(
            Vector3 position,
            Vector3 readingDirection,
            string letter,
            Color color)
        {
            try
            {
                GameObject labelObject = new GameObject("GPP_HubPortLabel");

                labelObject.transform.position = position;

                // Lay the text flat, facing up, reading along the given direction.
                labelObject.transform.rotation =
                    Quaternion.LookRotation(
                        Vector3.down,
                        readingDirection);

                TextMesh text =
                    labelObject.AddComponent<TextMesh>();

                text.text = letter;
                text.fontSize = 90;
                text.characterSize = LETTER_SIZE;
                text.anchor = TextAnchor.MiddleCenter;
                text.alignment = TextAlignment.Center;
                text.fontStyle = FontStyle.Bold;
                text.color = color;

                MeshRenderer textRenderer =
                    labelObject.GetComponent<MeshRenderer>();

                if (textRenderer != null)
                {
                    // Reading .material gives this renderer its own material instance, so the
                    // queue and depth changes leave the shared font material alone; OnDestroy
                    // frees that instance.
                    Material renderMaterial =
                        textRenderer.material;

                    // Draw on top of everything without writing depth.
                    renderMaterial.renderQueue = 5005;
                    // Queue 5005 is later than the arrows' 5000, so letters are drawn over the
                    // arrows.
                    renderMaterial.SetInt("_ZTest", 8);
                    renderMaterial.SetInt("_ZWrite", 0);

                    textRenderer.shadowCastingMode =
                        UnityEngine.Rendering.ShadowCastingMode.Off;
                    textRenderer.receiveShadows = false;
                }

                _objects.Add(labelObject);
            }
            catch (Exception)
            {
            }
        }

        private static Mesh CreateArrowMesh()
        {
            // Worked values: tipZ 0.491, shaft half width 0.112, head half width 0.243, head start
            // 0.491 - 0.393 = 0.098. The shaft runs from z -0.491 to 0.098 and the head reaches
            // the tip at 0.491, centred on the pivot.
            float tipZ = ARROW_LENGTH * 0.5f;
            float shaftHalfWidth = ARROW_WIDTH * 0.5f;
            float headHalfWidth = ARROW_HEAD_WIDTH * 0.5f;
            float headStartZ = tipZ - ARROW_HEAD_LENGTH;

            Mesh mesh = new Mesh();

            mesh.vertices = new[]
            {
                new Vector3(-shaftHalfWidth, 0.0f, -tipZ),
                new Vector3(shaftHalfWidth, 0.0f, -tipZ),
                new Vector3(shaftHalfWidth, 0.0f, headStartZ),
                new Vector3(-shaftHalfWidth, 0.0f, headStartZ),

                new Vector3(-headHalfWidth, 0.0f, headStartZ),
                new Vector3(headHalfWidth, 0.0f, headStartZ),
                new Vector3(0.0f, 0.0f, tipZ)
            };

            // Two triangles for the shaft rectangle (vertices 0 to 3) and one for the head (4 to
            // 6). The material turns culling off, so winding does not hide either face.
            mesh.triangles = new[]
            {
                0, 3, 2,
                0, 2, 1,

                4, 6, 5
            };

            // One upward normal per vertex, matching the flat mesh.
            mesh.normals = new[]
            {
                Vector3.up,
                Vector3.up,
                Vector3.up,
                Vector3.up,
                Vector3.up,
                Vector3.up,
                Vector3.up
            };

            mesh.RecalculateBounds();

            return mesh;
        }

        private static Material CreateOverlayMaterial(Color color)
        {
            Shader shader =
                Shader.Find("Hidden/Internal-Colored")
                ?? Shader.Find("Sprites/Default");

            Material material = new Material(shader);
            material.color = color;

            if (material.HasProperty("_Color"))
                material.SetColor("_Color", color);

            // These follow Unity's enums: ZTest 8 is CompareFunction.Always, Cull 0 is
            // CullMode.Off, and blend values 5 and 10 are SrcAlpha and OneMinusSrcAlpha. The arrow
            // is therefore alpha-blended over all scene geometry from either side.
            material.SetInt("_ZTest", 8);
            material.SetInt("_ZWrite", 0);
            material.SetInt("_Cull", 0);
            material.SetInt("_SrcBlend", 5);
            material.SetInt("_DstBlend", 10);
            material.renderQueue = 5000;

            return material;
        }

        private void OnDestroy()
        {
            // Markers are root objects, not children, so destroying the host does not remove them.
            // The materials and meshes made at runtime are also released here.
            for (int i = 0; i < _objects.Count; i++)
            {
                GameObject marker = _objects[i];

                if (marker == null)
                    continue;

                MeshRenderer renderer =
                    marker.GetComponent<MeshRenderer>();

                if (renderer != null && renderer.material != null)
                {
                    Destroy(renderer.material);
                }

                MeshFilter filter =
                    marker.GetComponent<MeshFilter>();

                if (filter != null && filter.sharedMesh != null)
                {
                    Destroy(filter.sharedMesh);
                }

                Destroy(marker);
            }

            _objects.Clear();
        }
    }
}
