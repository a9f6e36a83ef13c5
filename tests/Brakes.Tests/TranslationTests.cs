/*
 * Checks Translation once the start scene has handed over to the game scene. Get and Has read the
 * merged English tables, Format fills placeholders, and Str resolves "t9n:"-prefixed keys.
 * TranslationText writes its key's text into the Text beside it on its first step. A missing key
 * comes back as the key itself, and no exception is logged for it.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Brakes.Tests
{
	// Translation's English tables (Common and Brakes, read through MiniJSON) from the start in scene 0 on to
	// the game scene, with no game server configured, and TranslationText putting a table's text on its Text.
	public class TranslationTests : EngineTest
	{
		public TranslationTests()
		{
			// Clearing the server variable before scene 0 loads makes the start run with no game
			// server configured.
			Environment.SetEnvironmentVariable(CloudConfig.ServerVariable, null);
			SceneManager.LoadScene(0);
			// StepUntil advances frames until scene 1 is active, so every test begins in the game
			// scene rather than in scene 0.
			Assert.True(Engine.StepUntil(() => SceneManager.GetActiveScene().buildIndex == 1));
		}

		[Fact]
		public void EnglishTablesGiveTextsAndMissingKeysGiveTheKey()
		{
			Assert.Equal("en", Translation.Language);
			Assert.True(Translation.isEnglish);
			// From Common/Translation/en and from Brakes/Translation/en.
			Assert.Equal("Okay", Translation.Get("popup.okay"));
			Assert.Equal("My Cars", Translation.Get("vehicles.mycars"));
			Assert.True(Translation.Has("credits.createdby"));

			Assert.False(Translation.Has("no.such.key"));
			Assert.Equal("no.such.key", Translation.Get("no.such.key"));
			NoExceptionsLogged();
		}

		[Fact]
		public void FormatAndStrFillTheTranslatedText()
		{
			Assert.Equal("Buy the Monster Truck for 1,500 coins?", Translation.Format("common.buythisforcoins", "Monster Truck", 1500.ToString("N0")));
			Assert.Equal("12m behind", Translation.Format("ghosts.behind", "12"));
			Assert.Equal("no.such.key", Translation.Format("no.such.key", 3));

			Assert.Equal("Tap to read more", Translation.Str("t9n:notification.expand"));
			// A prefixed key that is missing comes back as the bare key, with "t9n:" removed.
			Assert.Equal("no.such.key", Translation.Str("t9n:no.such.key"));
			Assert.Equal("Plain words", Translation.Str("Plain words"));
			// Text without the prefix passes through unchanged, and null becomes the empty string
			// rather than an exception.
			Assert.Equal(string.Empty, Translation.Str(null));
		}

		[Fact]
		public void TranslationTextSetsItsTextOnStart()
		{
			var label = new GameObject("Label");
			var text = label.AddComponent<Text>();
			text.text = "placeholder";
			label.AddComponent<TranslationText>().key = "ghosts.replay";
			var other = new GameObject("Other");
			other.AddComponent<Text>().text = "placeholder";
			other.AddComponent<TranslationText>().key = "no.such.key";

			// TranslationText changes nothing until its Start runs on the next engine step, so the
			// placeholder is still in place here.
			Assert.Equal("placeholder", text.text);
			Engine.Step();
			Assert.Equal("Replay", text.text);
			Assert.Equal("no.such.key", other.GetComponent<Text>().text);
			NoExceptionsLogged();
		}
	}
}
