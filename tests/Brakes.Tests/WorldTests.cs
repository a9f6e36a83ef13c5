using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Brakes.Tests
{
	// The world: from the start (scene 0 → game scene), the road is built from a seed, dressed by
	// the theme, and comes in ahead of what it follows.
	public class WorldTests : EngineTest
	{
		public override void Dispose()
		{
			// The seed hook is static. Clearing it lets later tests draw their own seed.
			WorldBuilder.GetRNGSeed = null;
			base.Dispose();
		}

		/// <summary>
		/// Scene 0 moves on to the game scene (index 1). Steps run until the builder exists with
		/// sections.
		/// </summary>
		static WorldBuilder StartGameScene()
		{
			SceneManager.LoadScene(0);
			Assert.True(Engine.StepUntil(() => SceneManager.GetActiveScene().buildIndex == 1 && WorldBuilder.instance != null && Sections().Count > 0));
			return WorldBuilder.instance;
		}

		static List<WorldSection> Sections()
		{
			var list = new List<WorldSection>();
			WorldBuilder.instance.ForEachActiveSection(list.Add);
			return list;
		}

		// What a section is made of: its kind, where it lies, its props and its traffic.
		static string Layout()
		{
			// Empty prop spots appear as "-", so two layouts are equal only if spot order and
			// contents match.
			return string.Join("|", Sections().Select(s =>
				s.name + "@" + s.startPoint.position.z + ":" +
				string.Join(",", s.propSpots.Select(spot => spot.childCount > 0 ? spot.GetChild(0).name : "-")) + ":" +
				s.GetComponentsInChildren<Rigidbody>().Length + " cars"));
		}

		[Fact]
		public void SectionsFromTheSameSeedAreTheSame()
		{
			StartGameScene();
			int seed = WorldBuilder.rngSeed;
			Assert.True(seed >= 0);
			Assert.Equal(WorldBuilder.GetRules().hash, WorldBuilder.rulesHash);
			string first = Layout();
			// The road always begins with section Start_0 at z -2100.
			Assert.StartsWith("Start_0@-2100", first);

			// A replay hands the same seed back as the level loads: the same road, props and traffic.
			WorldBuilder.GetRNGSeed = () => WorldBuilder.rngSeed = seed;
			SceneManager.LoadScene(1);
			Engine.Steps(3);
			Assert.Equal(seed, WorldBuilder.rngSeed);
			Assert.Equal(first, Layout());

			// A different seed gives a different layout.
			WorldBuilder.GetRNGSeed = () => WorldBuilder.rngSeed = seed + 1;
			SceneManager.LoadScene(1);
			Engine.Steps(3);
			Assert.NotEqual(first, Layout());
			NoExceptionsLogged();
		}

		[Fact]
		public void ThemeObjectsFollowTheTheme()
		{
			ThemeInfo.SetTheme(1); // Desert
			StartGameScene();
			var props = Sections().SelectMany(s => s.propSpots).Where(spot => spot.childCount > 0).Select(spot => spot.GetChild(0).name).Distinct().ToArray();
			Assert.NotEmpty(props);
			Assert.All(props, name => Assert.Contains(name, new[] { "Cactus(Clone)", "Rock(Clone)" }));
			Assert.Equal("Desert", RenderSettings.skybox.name);

			// Leaving for a menu scene on little memory: the sky and the theme's objects go.
			SkyboxRenderer.Unload(1);
			WorldBuilder.ThemeTearDown();
			Engine.Step();
			Assert.Null(RenderSettings.skybox);
			Assert.Empty(Sections());
		}

		[Fact]
		public void SectionsComeInAheadAndGoBehind()
		{
			var builder = StartGameScene();
			var first = Sections();
			float end = first.Last().endPoint.position.z;
			// The first road already reaches distanceAhead beyond the start at -2100.
			Assert.True(end >= -2100 + builder.distanceAhead);

			// Something driving down the road, moved as the engine would move it.
			var body = new GameObject("Body").AddComponent<Rigidbody>();
			builder.target = body.transform;
			// 60 steps of 10 units move the body 600 units over 6 s.
			for (int i = 0; i < 60; i++)
			{
				body.position += Vector3.forward * 10f;
				Engine.Step(0.1f);
			}
			var now = Sections();
			Assert.True(now.Last().endPoint.position.z >= body.position.z + builder.distanceAhead);
			Assert.All(now, s => Assert.True(s.endPoint.position.z >= body.position.z - builder.distanceBehind));
			Assert.DoesNotContain(first[0], now);
			// Unity's == reports a destroyed object as null even while the reference is set, which
			// Assert.Null would miss.
			Assert.True(first[0] == null); // torn down and gone
			Assert.Same(now.First(s => s.endPoint.position.z > body.position.z), builder.GetSectionAtWorldZ(body.position.z));
			NoExceptionsLogged();
		}

		[Fact]
		public void TrafficDrivesItsLaneUntilTheEndTriggerTakesIt()
		{
			StartGameScene();
			TrafficSpawner spawner = null;
			// Seeds 0 to 49 are tried until some section's spawner holds a car.
			for (int seed = 0; spawner == null && seed < 50; seed++)
			{
				// This copy keeps each seed fixed for the hook called while the scene loads.
				int next = seed;
				WorldBuilder.GetRNGSeed = () => WorldBuilder.rngSeed = next;
				SceneManager.LoadScene(1);
				Engine.Steps(2);
				spawner = Sections().SelectMany(s => s.GetComponentsInChildren<TrafficSpawner>()).FirstOrDefault(t => t.GetComponentsInChildren<Rigidbody>().Length > 0);
			}
			Assert.NotNull(spawner);

			var car = spawner.GetComponentsInChildren<Rigidbody>()[0];
			float z = car.transform.position.z;
			Engine.Steps(30, 0.1f);
			Assert.True(car.transform.position.z > z);

			// The engine reports the car in the end trigger: it leaves the road.
			var endTrigger = spawner.GetComponentInChildren<TrafficEndTrigger>();
			endTrigger.SendMessage("OnTriggerEnter", car.GetComponent<Collider>());
			Engine.Step();
			// A destroyed car compares equal to null through Unity's ==.
			Assert.True(car == null);
			NoExceptionsLogged();
		}

		[Fact]
		public void AReplayKeepsTheWorldItWasRecordedIn()
		{
			StartGameScene();
			var info = new WorldBuilderRecordingInfo { seed = WorldBuilder.rngSeed, rulesHash = WorldBuilder.GetRules().hash, propRulesHash = WorldBuilder.GetPropRules().hash };
			var stream = new System.IO.MemoryStream();
			info.Write(new System.IO.BinaryWriter(stream));
			// The stream is rewound so that reading starts at the first written byte.
			stream.Position = 0;
			var read = new WorldBuilderRecordingInfo();
			read.Read(new System.IO.BinaryReader(stream));
			Assert.Equal(info.seed, read.seed);
			Assert.True(read.VerifyRulesCanLoad());
			// A prop-rules hash that does not match stops the recorded world from loading.
			read.propRulesHash = "other";
			Assert.False(read.VerifyRulesCanLoad());
		}
	}
}
