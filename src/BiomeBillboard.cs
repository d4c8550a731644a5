/*
 * Replaces the shallow native water inside snow and swamp areas of the expanded world with
 * generated ice and mud surfaces, and runs the gameplay tied to them. BiomeWater.Build derives a
 * fluid biome for each cell of BiomeExpansion.Layout and merges matching cells into row
 * rectangles. It meshes those rectangles as surfaces and cuts the same rectangles out of the
 * native water meshes. Reset undoes the cut and clears the shared static lists; Build only appends
 * to them, so Reset has to run before a rebuild. At and InFluid read that state for
 * BiomeFluidController and the Harmony patches, which suppress underwater effects, slow swamp
 * movement and damage players in volcanic fluid.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MuckReforged
{
	/// <summary>
	/// World-space text label that follows the camera; when Poi is set, its caption is rebuilt
	/// every frame from the point of interest and the current language.
	/// </summary>
	internal sealed class BiomeBillboard : MonoBehaviour
	{
		/// <summary>
		/// When set, this camera replaces Camera.main for both the distance cull and the facing.
		/// </summary>
		internal static Camera AuditCamera;
		internal BiomePoi Poi;

		/// <summary>
		/// Also forces the shared GUI font onto any TextMesh, so it can be called on labels that do
		/// not carry a BiomeBillboard.
		/// </summary>
		internal static void SetText(TextMesh label, string value)
		{
			Font font = FontFallbackService.GuiFont;
			// Skips the work only when both the text and the font already match; a label with the
			// right text but the wrong font still gets the font applied.
			if (label.text == value && (font == null || label.font == font))
			{
				return;
			}

			if (font != null)
			{
				label.font = font;
				// Asks Unity to rasterise the glyphs for this exact string and size into the font
				// atlas before the text is shown.
				font.RequestCharactersInTexture(value, label.fontSize, FontStyle.Normal);
				// A TextMesh draws from its font's atlas, so the renderer must use that font's
				// material, or the new glyphs would sample the old texture.
				label.GetComponent<Renderer>().sharedMaterial = font.material;
			}

			label.text = value;
		}

		private void LateUpdate()
		{
			if (Poi != null)
			{
				// The caption is in Korean only when the current language code is exactly "ko".
				SetText(GetComponent<TextMesh>(), BiomeCaptions.Poi((int)Poi.Biome, Poi.Type, LocalizationService.CurrentCode == "ko"));
			}

			Camera camera = AuditCamera ?? Camera.main;
			if (camera != null)
			{
				// Labels more than 32 units from the camera are hidden by switching off every
				// child renderer; the GameObject itself stays active, so LateUpdate keeps running.
				bool visible = Vector3.Distance(camera.transform.position, transform.position) < 32f;
				foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
				{
					renderer.enabled = visible;
				}

				// Points the label's forward axis from the camera through the label, which is the
				// orientation in which a TextMesh reads the right way round.
				transform.rotation = Quaternion.LookRotation(transform.position - camera.transform.position);
			}
		}
	}

	[HarmonyPatch(typeof(ColorAtmosphere), "Awake")]
	internal static class NativePlainsGroundColorPatch
	{
		/// <summary>
		/// Prefix, so the grass state is captured before the native Awake runs on this atmosphere.
		/// </summary>
		private static void Prefix(ColorAtmosphere __instance)
		{
			BiomeVisuals.CaptureNativeGrass(__instance);
		}
	}

	internal static class BiomeWater
	{
		/// <summary>
		/// Remembers a native water filter, its original mesh and the cut mesh this class created,
		/// so Reset can swap the original back and destroy the copy.
		/// </summary>
		private sealed class WaterState
		{
			internal MeshFilter Filter;
			internal Mesh Source;
			internal Mesh Owned;
		}

		/// <summary>
		/// One entry per native water mesh that Build replaced with a cut copy.
		/// </summary>
		private static readonly List<WaterState> Original = new List<WaterState>();
		/// <summary>
		/// Indexed by the biome value. Build fills slots 1 and 2 only, and the cut step skips slot
		/// 0.
		/// </summary>
		internal static readonly List<Rect>[] Regions = { new List<Rect>(), new List<Rect>(), new List<Rect>(), new List<Rect>() };
		/// <summary>
		/// Cell centres per biome where the ground found under the surface lies more than 0.8 below
		/// Level.
		/// </summary>
		internal static readonly List<Vector3>[] AuditPoints = { new List<Vector3>(), new List<Vector3>(), new List<Vector3>(), new List<Vector3>() };
		/// <summary>
		/// True for cells whose source height is at most 0.6 above the layout water height; this is
		/// the same test Build uses to tell water cells from land.
		/// </summary>
		private static bool[] FluidCells;

		/// <summary>
		/// Fluid biome per layout cell, same indexing as BiomeExpansion.Layout.Cells; null until
		/// Build runs and again after Reset.
		/// </summary>
		internal static byte[] Cells { get; private set; }
		/// <summary>
		/// For example, native water at y = 10 gives Level = 10.12.
		/// </summary>
		internal static float Level => World.Instance.water.position.y + 0.12f;

		/// <summary>
		/// Anything more than 3 above Level counts as Temperate; with Level 10.12, a point at y =
		/// 13.2 is Temperate whatever cell it lies over.
		/// </summary>
		internal static ExpansionBiome At(Vector3 point)
		{
			if (Cells == null || BiomeExpansion.Layout == null || point.y > Level + 3f)
			{
				return ExpansionBiome.Temperate;
			}

			// A negative index means the point lies outside the layout grid, which is also treated
			// as Temperate.
			int index = BiomeExpansion.Layout.Index(point.x, point.z);
			return index >= 0 ? (ExpansionBiome)Cells[index] : ExpansionBiome.Temperate;
		}

		/// <summary>
		/// True only for points over a non-Temperate fluid cell, below Level + 2.2 (12.32 for Level
		/// 10.12), outside caves and over a cell low enough to hold water.
		/// </summary>
		internal static bool InFluid(Vector3 point)
		{
			// The displayed surface remains 12 centimetres above the native world's water.
			if (At(point) == ExpansionBiome.Temperate || point.y >= Level + 2.2f || CaveNetwork.IsInside(point) || FluidCells == null)
			{
				return false;
			}

			int index = BiomeExpansion.Layout.Index(point.x, point.z);
			return index >= 0 && index < FluidCells.Length && FluidCells[index];
		}

		/// <summary>
		/// Generator versions below 3 keep the native water untouched, and so do At and InFluid,
		/// since Cells stays null.
		/// </summary>
		internal static void Build(Transform parent)
		{
			if (BiomeExpansion.Settings.GeneratorVersion < 3)
			{
				return;
			}

			BiomeLayout layout = BiomeExpansion.Layout;
			// Every cell starts at zero. Only low land and water cells near non-volcanic land get
			// a non-zero biome below.
			Cells = new byte[layout.Cells.Length];
			FluidCells = new bool[layout.Cells.Length];
			// Fills the fluid mask from the source height of each cell.
			for (int index = 0; index < FluidCells.Length; index++)
			{
				// Base the mask on the source volume, not terrain below the center voxel.
				FluidCells[index] = layout.Heights[index] <= layout.Water + 0.6f;
			}

			for (int z = 0; z < layout.Depth; z++)
			{
				for (int x = 0; x < layout.Width; x++)
				{
					int index = z * layout.Width + x;
					// Land cells are never searched. They copy their own biome only if they lie
					// less than 22 above water, and otherwise stay zero.
					if (layout.Heights[index] > layout.Water + 0.6f)
					{
						// Replace the native sheltered waterline as a contiguous band.
						if (layout.Heights[index] < layout.Water + 22f)
						{
							Cells[index] = layout.Cells[index];
						}

						continue;
					}

					// For each water cell, scans a 9 by 9 block of neighbouring cells for the
					// nearest land cell.
					float best = float.MaxValue;
					int bestIndex = -1;
					for (int dz = -4; dz <= 4; dz++)
					{
						for (int dx = -4; dx <= 4; dx++)
						{
							int nx = x + dx, nz = z + dz;
							if (nx < 0 || nz < 0 || nx >= layout.Width || nz >= layout.Depth)
							{
								continue;
							}

							int neighbour = nz * layout.Width + nx;
							if (layout.Heights[neighbour] <= layout.Water + 0.6f)
							{
								continue;
							}

							// Squared world distance; neighbours beyond 16384 are ignored.
							float distance = (dx * dx * layout.StepX * layout.StepX) + (dz * dz * layout.StepZ * layout.StepZ);
							// With StepX = StepZ = 8, dx = 3 and dz = 4 give 9·64 + 16·64 = 1600,
							// well inside the 16384 limit. Equal distances go to the lower index,
							// so the result does not depend on scan order.
							if (distance <= 16384f && (distance < best || distance == best && neighbour < bestIndex))
							{
								best = distance;
								bestIndex = neighbour;
							}
						}
					}

					// A water cell with no land inside the block, or whose nearest land is
					// volcanic, stays zero.
					if (bestIndex >= 0 && layout.Cells[bestIndex] != (byte)ExpansionBiome.Volcano)
					{
						// Water takes the biome of the nearest land cell, except volcanic land.
						Cells[index] = layout.Cells[bestIndex];
					}
				}
			}

			// Builds surfaces for biome values 1 and 2, the ice and mud surfaces.
			for (int biome = 1; biome <= 2; biome++)
			{
				for (int z = 0; z < layout.Depth; z++)
				{
					for (int x = 0; x < layout.Width; x++)
					{
						if (Cells[z * layout.Width + x] != biome)
						{
							continue;
						}

						// Run-length merge: the inner loop advances x to the end of a run of equal
						// cells, so the outer loop continues after it and each run becomes one
						// rectangle.
						int start = x;
						while (x + 1 < layout.Width && Cells[z * layout.Width + x + 1] == biome)
						{
							x++;
						}

						// Rectangles reach half a step past the cell centres. A run from x = 3 to
						// x = 5 spans MinX + 2.5·StepX to MinX + 5.5·StepX.
						Regions[biome].Add(Rect.MinMaxRect(
							layout.MinX + (start - 0.5f) * layout.StepX,
							layout.MinZ + (z - 0.5f) * layout.StepZ,
							layout.MinX + (x + 0.5f) * layout.StepX,
							layout.MinZ + (z + 0.5f) * layout.StepZ));
					}
				}

				if (Regions[biome].Count != 0)
				{
					List<Vector3> vertices = new List<Vector3>();
					List<Vector2> uvs = new List<Vector2>();
					List<int> triangles = new List<int>();
					foreach (Rect region in Regions[biome])
					{
						int vertexOffset = vertices.Count;
						Vector3[] corners =
						{
							new Vector3(region.xMin, Level, region.yMin),
							new Vector3(region.xMin, Level, region.yMax),
							new Vector3(region.xMax, Level, region.yMax),
							new Vector3(region.xMax, Level, region.yMin)
						};
						vertices.AddRange(corners);
						// UVs come from world XZ divided by 24, so the texture repeats every 24
						// units and lines up across neighbouring quads.
						uvs.AddRange(corners.Select(vertex => new Vector2(vertex.x, vertex.z) / 24f));
						triangles.AddRange(new[]
						{
							vertexOffset, vertexOffset + 1, vertexOffset + 2,
							vertexOffset, vertexOffset + 2, vertexOffset + 3
						});
					}

					// 32-bit indices let a single mesh hold more than 65535 vertices, which the
					// combined quads of a large biome can exceed.
					Mesh mesh = new Mesh { name = "Biome Replacement Water " + (ExpansionBiome)biome, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
					mesh.SetVertices(vertices);
					mesh.SetUVs(0, uvs);
					mesh.SetTriangles(triangles, 0);
					mesh.RecalculateNormals();
					mesh.RecalculateBounds();
					BiomeVisuals.Own(mesh);

					GameObject visuals = new GameObject("Biome " + (biome == 1 ? "Frozen Water" : biome == 2 ? "Mud" : "Lava"));
					visuals.transform.SetParent(parent, false);
					visuals.AddComponent<MeshFilter>().sharedMesh = mesh;
					visuals.AddComponent<MeshRenderer>().sharedMaterial = GeneratedBiomeAssets.Material(biome == 1 ? "ice" : biome == 2 ? "mud" : "lava", biome == 3);
					if (biome != 3)
					{
						// Ice and mud are walkable surfaces.
						visuals.layer = LayerMask.NameToLayer("Ground");
						visuals.AddComponent<MeshCollider>().sharedMesh = mesh;
					}

					// Scans every cell of this biome; BiomeExpansion.Ground is queried straight
					// down from the surface height at the cell centre.
					foreach (int cell in Enumerable.Range(0, Cells.Length).Where(i => Cells[i] == biome))
					{
						Vector3 sample = new Vector3(layout.X(cell), Level, layout.Z(cell));
						if (BiomeExpansion.Ground(sample, out RaycastHit sourceGround) && sourceGround.point.y < Level - 0.8f)
						{
							AuditPoints[biome].Add(sample);
						}
					}
				}
			}

			// Every biome rectangle, whatever its biome, is cut out of each native water mesh,
			// including inactive children.
			List<Rect> cuts = Regions.Skip(1).SelectMany(value => value).ToList();
			if (cuts.Count > 0)
			{
				foreach (MeshFilter filter in World.Instance.water.GetComponentsInChildren<MeshFilter>(true))
				{
					Mesh source = filter.sharedMesh;
					Mesh cut = CaveWaterSurfaceClip.Cut(source, filter.transform, cuts);
					if (cut == null)
					{
						// Refusing the world is safer than leaving theme-opposite water over a biome.
						throw new InvalidOperationException("Native water mesh is not readable for biome replacement.");
					}

					cut.name = "Biome Native Water Cut";
					filter.sharedMesh = cut;
					// The source mesh is recorded so Reset can put it back.
					Original.Add(new WaterState { Filter = filter, Source = source, Owned = cut });
				}
			}

			// The controller sits on the parent, so it lives exactly as long as the generated
			// water objects.
			parent.gameObject.AddComponent<BiomeFluidController>();

			// The log reports cell counts for biome values 1 to 3 and how many native meshes were
			// cut.
			Plugin.Log.LogInfo("Biome water replaced: " + string.Join(",", Enumerable.Range(1, 3).Select(b => ((ExpansionBiome)b) + "=" + Cells.Count(value => value == b))) + "; native meshes=" + Original.Count);
		}

		/// <summary>
		/// Builds one shoreline overlay per biome from the terrain collider mesh. Each overlay
		/// keeps the parts of triangles at or below grass height, and its vertex alpha fades the
		/// biome texture by that biome's blend weight.
		/// </summary>
		internal static void Shores(Transform parent, MeshCollider terrain)
		{
			if (BiomeExpansion.Settings.GeneratorVersion < 3)
			{
				return;
			}

			Mesh terrainMesh = terrain.sharedMesh;
			Vector3[] positions = terrainMesh.vertices;
			int[] indices = terrainMesh.triangles;
			TextureData.Layer grass = MapGenerator.Instance.textureData.layers.First(value => value.type == TextureData.TerrainType.Grass);
			// Grass start height scaled into world units; the overlay covers terrain at or below
			// this height.
			float grassHeight = grass.startHeight * MapGenerator.Instance.terrainData.heightMultiplier;

			for (int biome = 1; biome <= 3; biome++)
			{
				// Keep a low native land band that crosses the generated boundary into the ring.
				List<Vector3> vertices = new List<Vector3>();
				List<Color> colors = new List<Color>();
				List<Vector2> uvs = new List<Vector2>();
				List<int> triangles = new List<int>();
				for (int index = 0; index < indices.Length; index += 3)
				{
					Vector3[] triangle = Enumerable.Range(0, 3).Select(corner => terrain.transform.TransformPoint(positions[indices[index + corner]])).ToArray();
					// A triangle is kept only if some corner lies below grass height, some corner
					// lies above Water − 0.5 and some corner has a weight above 0.01 for this
					// biome.
					if (!triangle.Any(value => value.y < grassHeight) ||
						!triangle.Any(value => value.y > BiomeExpansion.Layout.Water - 0.5f) ||
						!triangle.Any(value => ShoreWeight(value, biome) > 0.01f))
					{
						continue;
					}

					// Cut the source land triangle against the native grass plane.
					List<Vector3> land = new List<Vector3>();
					// Clips the triangle against the plane y = grassHeight. With corners at
					// heights 2, 6, 4 and grass at 5, the result is the 2 corner, a point 75% of
					// the way towards 6, a point halfway from 6 to 4, and the 4 corner: four
					// points.
					Vector3 previous = triangle[2];
					bool previousLand = previous.y <= grassHeight;
					foreach (Vector3 current in triangle)
					{
						bool currentLand = current.y <= grassHeight;
						if (currentLand != previousLand)
						{
							// Adds the point where the edge crosses the grass plane. This runs
							// only when the two ends lie on opposite sides, so the divisor is
							// never zero.
							land.Add(Vector3.Lerp(previous, current, (grassHeight - previous.y) / (current.y - previous.y)));
						}

						if (currentLand)
						{
							land.Add(current);
						}

						previous = current;
						previousLand = currentLand;
					}

					// Fewer than three points means nothing of this triangle lies below the plane.
					if (land.Count < 3)
					{
						continue;
					}

					int vertexOffset = vertices.Count;
					foreach (Vector3 value in land)
					{
						// Raised 0.1 so the overlay lies just above the terrain it copies.
						vertices.Add(value + Vector3.up * 0.1f);
						uvs.Add(new Vector2(value.x, value.z) / 20f);
						// Sprites/Default multiplies the texture by the vertex colour, so this
						// alpha fades the shore texture towards the edges of the biome.
						colors.Add(new Color(1f, 1f, 1f, ShoreWeight(value, biome)));
					}

					// Fan triangulation from the first point; the clip result of a triangle is
					// always convex, so the fan is valid.
					for (int corner = 1; corner < land.Count - 1; corner++)
					{
						triangles.AddRange(new[] { vertexOffset, vertexOffset + corner, vertexOffset + corner + 1 });
					}
				}

				Mesh mesh = new Mesh { name = "Biome Generated Shore " + biome, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
				mesh.SetVertices(vertices);
				mesh.SetUVs(0, uvs);
				mesh.SetColors(colors);
				mesh.SetTriangles(triangles, 0);
				mesh.RecalculateBounds();
				BiomeVisuals.Own(mesh);

				string textureKey = biome == 1 ? "shore-snow" : biome == 2 ? "shore-swamp" : "shore-volcano";
				// Each biome gets its own material instance, which is then owned.
				Material shoreMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Imagegen Biome " + textureKey, mainTexture = GeneratedBiomeAssets.Texture(textureKey) };
				// Biome cleanup assumes every rebuilt runtime object is owned.
				BiomeVisuals.Own(shoreMaterial);
				GameObject shore = new GameObject("Biome Textured Shore " + (ExpansionBiome)biome);
				shore.transform.SetParent(parent, false);
				shore.AddComponent<MeshFilter>().sharedMesh = mesh;
				shore.AddComponent<MeshRenderer>().sharedMaterial = shoreMaterial;
			}
		}

		/// <summary>
		/// Samples the blend weight for one biome. The y is clamped to at least 1 above water, so
		/// points below the waterline sample as if they sat just above it.
		/// </summary>
		private static float ShoreWeight(Vector3 point, int biome)
		{
			Vector4 weights = BiomeColorBlend.Weights(new Vector3(point.x, Mathf.Max(point.y, BiomeExpansion.Layout.Water + 1f), point.z));
			return weights[biome];
		}

		/// <summary>
		/// Undoes Build. It must run before the next Build, because Build only appends to Regions,
		/// AuditPoints and Original.
		/// </summary>
		internal static void Reset()
		{
			foreach (WaterState state in Original)
			{
				if (state.Filter != null)
				{
					// Release any cave water visual before restoring the filter.
					CaveNetwork.ReleaseWaterVisual(state.Filter);
					// Restores the source only if the filter still shows the cut mesh, so a mesh
					// assigned by other code is left in place.
					if (state.Filter.sharedMesh == state.Owned)
					{
						state.Filter.sharedMesh = state.Source;
					}
				}

				if (state.Owned != null)
				{
					Object.Destroy(state.Owned);
				}
			}
			Original.Clear();
			Cells = null;
			FluidCells = null;
			foreach (List<Rect> regions in Regions)
			{
				regions.Clear();
			}
			foreach (List<Vector3> points in AuditPoints)
			{
				points.Clear();
			}

			BiomePlayerConditions.Reset();
		}
	}

	/// <summary>
	/// Added by Build. Each frame it rescues a local player who has sunk through ice or mud, and
	/// once a second on the server it damages players standing in volcanic fluid.
	/// </summary>
	internal sealed class BiomeFluidController : MonoBehaviour
	{
		/// <summary>
		/// Time.time after which the next server damage pass may run.
		/// </summary>
		private float next;

		private void Update()
		{
			// Ticks player conditions every frame, before any of the state checks below.
			BiomePlayerConditions.Tick();
			if (BiomeExpansion.Built && GameManager.state == GameManager.GameState.Playing && !RunSaveService.RestoreBlocked && PlayerMovement.Instance != null)
			{
				Vector3 local = PlayerMovement.Instance.transform.position;
				ExpansionBiome fluid = BiomeWater.At(local);
				// The downward ray must hit a Ground-layer collider whose name starts with "Biome
				// " at the surface height, within 0.02; that matches the collider Build put on the
				// ice and mud meshes.
				if ((fluid == ExpansionBiome.Snow || fluid == ExpansionBiome.Swamp) && local.y < BiomeWater.Level + 0.4f && !CaveNetwork.IsInside(local) &&
					Physics.Raycast(new Vector3(local.x, BiomeWater.Level + 4f, local.z), Vector3.down, out RaycastHit ground, 8f, 1 << LayerMask.NameToLayer("Ground"), QueryTriggerInteraction.Ignore) &&
					ground.collider.gameObject.name.StartsWith("Biome ", StringComparison.Ordinal) && Mathf.Abs(ground.point.y - BiomeWater.Level) < 0.02f)
				{
					// Lift a player who sank below an ice or mud surface back on top of it.
					PlayerMovement.Instance.transform.position = ground.point + Vector3.up * 2f;
					PlayerMovement.Instance.GetRb().velocity = Vector3.zero;
				}
			}

			// Damage passes run only on the server owner while playing, when checkpoint mutations
			// are allowed, and at most once per second.
			if (!LocalClient.serverOwner || !BiomeExpansion.Built || GameManager.state != GameManager.GameState.Playing || SaveCheckpointSafety.MutationsBlocked || Time.time < next || GameManager.players == null)
			{
				return;
			}

			next = Time.time + 1f;
			foreach (PlayerManager manager in GameManager.players.Values)
			{
				// Dead and disconnected players are skipped; the damage is anchored at the
				// player's XZ on the fluid surface.
				if (manager != null && !manager.dead && !manager.disconnected && BiomeWater.InFluid(manager.transform.position) && BiomeWater.At(manager.transform.position) == ExpansionBiome.Volcano)
				{
					BiomeEnvironment.Damage(manager, ExpansionBiome.Volcano, new Vector3(manager.transform.position.x, BiomeWater.Level, manager.transform.position.z), 0);
				}
			}
		}
	}

	// Native underwater UI/effects are Player-object-local. Convert only expanded shallow
	// water; open ocean remains unchanged.
	[HarmonyPatch(typeof(PlayerStatus), "SlowUpdate")]
	internal static class BiomeConvertedUnderwaterPatch
	{
		/// <summary>
		/// Returning false skips the native SlowUpdate for that tick while the local player is in
		/// converted fluid; in open ocean the native underwater handling runs as usual.
		/// </summary>
		private static bool Prefix(PlayerStatus __instance)
		{
			if (PlayerMovement.Instance != null && BiomeWater.InFluid(PlayerMovement.Instance.transform.position))
			{
				if (__instance.underwaterAudio != null)
				{
					__instance.underwaterAudio.enabled = false;
				}

				return false;
			}

			return true;
		}
	}

	[HarmonyPatch(typeof(PowerupInventory), "GetSpeedMultiplier")]
	internal static class BiomeMudMovementPatch
	{
		/// <summary>
		/// Applies only when the powerup array is null and the local player is in swamp fluid. A
		/// multiplier of 1.2 becomes 0.78.
		/// </summary>
		private static void Postfix(int[] playerPowerups, ref float __result)
		{
			if (playerPowerups == null && PlayerMovement.Instance != null && BiomeExpansion.Built)
			{
				Vector3 local = PlayerMovement.Instance.transform.position;
				if (BiomeWater.InFluid(local) && BiomeWater.At(local) == ExpansionBiome.Swamp)
				{
					__result *= 0.65f;
				}
			}
		}
	}

	[HarmonyPatch(typeof(BobMob), "Awake")]
	internal static class BobPatternBootstrapPatch
	{
		/// <summary>
		/// Adds the volley component once per Bob, even if Awake fires again.
		/// </summary>
		private static void Postfix(BobMob __instance)
		{
			if (__instance != null && __instance.GetComponent<ReplayableBobPatterns>() == null)
			{
				__instance.gameObject.AddComponent<ReplayableBobPatterns>();
			}
		}
	}

	/// <summary>
	/// Gives Bob a projectile volley on the server, first after 16 seconds and then every 18 to 24
	/// seconds.
	/// </summary>
	internal sealed class ReplayableBobPatterns : MonoBehaviour
	{
		private BobMob bob;
		private float nextVolley;

		private void Awake()
		{
			bob = GetComponent<BobMob>();
			nextVolley = Time.time + 16f;
		}

		private void Update()
		{
			// Server-side periodic volley on top of Bob's native behaviour.
			if (!LocalClient.serverOwner || bob == null || bob.hitable == null || bob.hitable.hp <= 0 || bob.projectileController == null || bob.target == null || Time.time < nextVolley)
			{
				return;
			}

			bob.projectileController.SpawnProjectilePredictionTrajectory();
			nextVolley = Time.time + UnityEngine.Random.Range(18f, 24f);
		}
	}
}
