/*
 * Checks the save helpers of Persist against a file in the test's data folder. The first test
 * writes two saves through the file, temp and backup paths, checks that the plain text doesn't
 * show in the file, and then loads the file, falls back to the backup when the file is corrupt,
 * and fails when neither can be read. The second test loads scene 0 so that Global exists, then
 * waits frame by frame for the async text read to call back.
 */
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Brakes.Tests
{
	// Persist: the save file with its temp and backup rotation, encrypted, and the async read hosted by Global.
	public class PersistTests : EngineTest
	{
		/// <summary>
		/// Writes a "SAVE:" marker ahead of the text as UTF-8, so that Reads can tell a real save
		/// apart from bytes that don't decode.
		/// </summary>
		static Persist.SaveDataHandler Writes(string text)
		{
			return stream =>
			{
				var bytes = Encoding.UTF8.GetBytes("SAVE:" + text);
				stream.Write(bytes, 0, bytes.Length);
			};
		}

		/// <summary>
		/// Takes only text that starts with the marker and drops its five characters: "SAVE:first"
		/// gives "first". Anything else gives null and false, which the load counts as a failed
		/// read.
		/// </summary>
		static bool Reads(Stream stream, out string text)
		{
			var all = new StreamReader(stream).ReadToEnd();
			text = all.StartsWith("SAVE:") ? all.Substring(5) : null;
			return text != null;
		}

		[Fact]
		public void CorruptSaveIsRecoveredFromTheBackup()
		{
			string file = Path.Combine(dataFolder, "game.dat"), temp = file + ".tmp", backup = file + ".bak";
			Assert.True(Persist.SaveDataWithBackupSync(file, temp, backup, Writes("first"), true));
			Assert.True(Persist.SaveDataWithBackupSync(file, temp, backup, Writes("second"), true));
			// With the last argument true the file is stored encrypted, so the marker must not
			// appear in its raw text.
			Assert.DoesNotContain("SAVE:", File.ReadAllText(file));

			string loaded = null;
			Assert.True(Persist.LoadDataOrBackup(file, temp, backup, s => Reads(s, out loaded), true));
			Assert.Equal("second", loaded);

			// Three bytes don't give marked text, so the load falls back to the backup, which
			// holds the save made before the latest one.
			File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
			Assert.True(Persist.LoadDataOrBackup(file, temp, backup, s => Reads(s, out loaded), true));
			Assert.Equal("first", loaded);

			File.Delete(backup);
			// The file is still corrupt and the backup is gone, so the load reports false.
			Assert.False(Persist.LoadDataOrBackup(file, temp, backup, s => Reads(s, out loaded), true));
		}

		[Fact]
		public void AsyncReadCallsBackOnTheMainThreadThroughGlobal()
		{
			SceneManager.LoadScene(0);
			Engine.Step();
			Assert.NotNull(Global.instance);
			var file = Path.Combine(dataFolder, "notes.txt");
			Assert.True(Persist.WriteAllText(file, "hello", true));
			// With true the bytes come back decrypted, equal to the UTF-8 bytes of "hello".
			Assert.Equal(Encoding.UTF8.GetBytes("hello"), Persist.ReadAllBytes(file, true));

			string read = null;
			Persist.ReadAllTextAsync(file, text => read = text, true);
			// The read runs on a worker thread: give it real time between frames.
			Assert.True(Engine.StepUntil(() => { Thread.Sleep(5); return read != null; }, 400));
			Assert.Equal("hello", read);
			Assert.Equal(1, SceneManager.GetActiveScene().buildIndex);
			NoExceptionsLogged();
		}
	}
}
