/*
 * Checks that BakeVertexFilters merges its child meshes by bake group. The test builds a parent
 * with quad children and a two-group config, sets the private bakeConfig by reflection, and steps
 * once. Renderers whose material is a group source are disabled. Each group becomes one child mesh
 * with vertex colours from ambient plus directional light, and other renderers stay enabled. The
 * second test calls VertexFilter.GetFlags and BakeMesh directly to see which light each flag set
 * bakes.
 */
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Brakes.Tests
{
	// BakeVertexFilters bakes the lighting of its child meshes into one vertex-coloured mesh.
	public class VertexBakeTests : EngineTest
	{
		/// <summary>
		/// A unit quad in the XZ plane with upward normals: four vertices and two triangles, so a
		/// light pointing straight down hits it fully.
		/// </summary>
		static Mesh Quad(string name)
		{
			var mesh = new Mesh { name = name };
			mesh.vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 1f), new Vector3(1f, 0f, 1f), new Vector3(1f, 0f, 0f) };
			mesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
			mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
			return mesh;
		}

		static MeshRenderer Child(Transform parent, string name, Vector3 position, Material material)
		{
			var go = new GameObject(name);
			go.transform.SetParent(parent, false);
			go.transform.localPosition = position;
			go.AddComponent<MeshFilter>().sharedMesh = Quad(name);
			var renderer = go.AddComponent<MeshRenderer>();
			renderer.sharedMaterial = material;
			return renderer;
		}

		[Fact]
		public void ChildMeshesBecomeOneMeshWithLitVertexColours()
		{
			RenderSettings.ambientLight = new Color(0.2f, 0.2f, 0.2f, 1f);
			var sun = new GameObject("Sun").AddComponent<Light>();
			sun.type = LightType.Directional;
			sun.intensity = 0.5f;
			// Rotated 90° about x, the directional light points straight down onto the upward
			// normals.
			sun.transform.rotation = Quaternion.Euler(90f, 0f, 0f);

			var red = new Material(Shader.Find("Standard")) { name = "Red", color = Color.red };
			var blue = new Material(Shader.Find("Standard")) { name = "Blue", color = Color.blue };
			var other = new Material(Shader.Find("Standard")) { name = "Other" };
			var baked = new Material(Shader.Find("VertexLit")) { name = "Baked" };
			var config = ScriptableObject.CreateInstance<VertexBakeConfig>();
			config.bakeGroups = new[]
			{
				new VertexBakeConfig.BakeGroup
				{
					// Red and blue form separate groups that share the Baked material. Only the
					// blue target keeps the Normal channel.
					sources = new[] { new VertexBakeConfig.BakeSource { material = red, subMesh = 0 } },
					target = new VertexBakeConfig.BakeTarget { material = baked },
				},
				new VertexBakeConfig.BakeGroup
				{
					sources = new[] { new VertexBakeConfig.BakeSource { material = blue, subMesh = 0 } },
					target = new VertexBakeConfig.BakeTarget { material = baked, channels = VertexChannels.Normal },
				},
			};

			var root = new GameObject("Building");
			root.transform.position = new Vector3(10f, 0f, 0f);
			var wallA = Child(root.transform, "WallA", new Vector3(0f, 0f, 0f), red);
			var wallB = Child(root.transform, "WallB", new Vector3(2f, 1f, 0f), red);
			var roof = Child(root.transform, "Roof", new Vector3(0f, 3f, 0f), blue);
			var sign = Child(root.transform, "Sign", new Vector3(0f, 5f, 0f), other);
			var bake = root.AddComponent<BakeVertexFilters>();
			// bakeConfig is a non-public instance field. It is set before the component's first
			// step runs.
			typeof(BakeVertexFilters).GetField("bakeConfig", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(bake, config);

			Engine.Step();

			Assert.False(wallA.enabled);
			Assert.False(wallB.enabled);
			Assert.False(roof.enabled);
			Assert.True(sign.enabled);

			var bakes = root.GetComponentsInChildren<MeshFilter>();
			// Both outputs are named "Building_Baked", so vertex count tells them apart: the two
			// red walls give 8 vertices, the roof gives 4.
			var redBake = System.Array.Find(bakes, f => f.sharedMesh != null && f.sharedMesh.name == "Building_Baked" && f.sharedMesh.vertexCount == 8);
			var blueBake = System.Array.Find(bakes, f => f.sharedMesh != null && f.sharedMesh.name == "Building_Baked" && f.sharedMesh.vertexCount == 4);
			Assert.NotNull(redBake);
			Assert.NotNull(blueBake);
			Assert.Equal("Bake_Baked", redBake.name);
			Assert.Same(root.transform, redBake.transform.parent);
			Assert.Same(baked, redBake.GetComponent<MeshRenderer>().sharedMaterial);

			// Both walls in one mesh, in the parent's space, lit by ambient 0.2 and the sun overhead at 0.5.
			var mesh = redBake.sharedMesh;
			// WallB sits at local (2,1,0), so its corner (1,0,1) becomes (3,1,1). Vertices stay in
			// the parent's space, without the root's x offset of 10.
			Assert.Contains(new Vector3(3f, 1f, 1f), mesh.vertices);
			// Two quads of two triangles each give 12 indices.
			Assert.Equal(12, mesh.triangles.Length);
			// The red target lists no Normal channel, so its mesh carries no normals.
			Assert.Empty(mesh.normals);
			foreach (var c in mesh.colors)
			{
				// Red 1 times (ambient 0.2 + sun 0.5) gives r 0.7. The red material has no green
				// or blue, so those stay 0.
				Assert.Equal(0.7f, c.r, 3);
				Assert.Equal(0f, c.g, 3);
				Assert.Equal(0f, c.b, 3);
			}
			Assert.Equal(4, blueBake.sharedMesh.normals.Length);
			Assert.All(blueBake.sharedMesh.colors, c => Assert.Equal(0.7f, c.b, 3));
			NoExceptionsLogged();
		}

		[Fact]
		public void FilterFlagsChooseWhichLightIsBaked()
		{
			// An empty filter list yields Ambient and Lights together, while "ambient" alone
			// yields only Ambient.
			Assert.Equal(VertexFilter.Ambient | VertexFilter.Lights, VertexFilter.GetFlags(new string[0]));
			Assert.Equal(VertexFilter.Ambient, VertexFilter.GetFlags(new[] { "ambient" }));
			RenderSettings.ambientLight = new Color(0.25f, 0.25f, 0.25f, 1f);
			var white = new Material(Shader.Find("Standard")) { name = "White" };
			var sources = new[] { new VertexBakeConfig.BakeSource { material = white } };
			var instance = new CombineInstance { mesh = Quad("Q"), transform = Matrix4x4.identity };
			var sun = new GameObject("Sun").AddComponent<Light>();
			sun.type = LightType.Directional;
			sun.transform.rotation = Quaternion.Euler(90f, 0f, 0f);

			var ambientOnly = VertexFilter.BakeMesh(new[] { instance }, sources, VertexChannels.Position | VertexChannels.Color, VertexFilter.Ambient, null).ToMesh(false);
			// With ambient only, the white material times ambient 0.25 gives green 0.25. Adding
			// the overhead sun through the default flags brings it to 1.
			Assert.All(ambientOnly.colors, c => Assert.Equal(0.25f, c.g, 3));
			var lit = VertexFilter.BakeMesh(new[] { instance }, sources, VertexChannels.Position | VertexChannels.Color, VertexFilter.GetFlags(null), null).ToMesh(false);
			Assert.All(lit.colors, c => Assert.Equal(1f, c.g, 3));
			// With no instances, ToMesh(true) returns null rather than an empty mesh.
			Assert.Null(VertexFilter.BakeMesh(new CombineInstance[0], sources, VertexChannels.Color, 0, null).ToMesh(true));
		}
	}
}
