// Stand-in for Unity's AudioMixerGroup (UnityEngine.Audio), written from the project's callers: a named
// placeholder.
namespace UnityEngine.Audio
{
	public class AudioMixerGroup : Object
	{
		public AudioMixerGroup() { }
	}
}
