// Stand-in for Unity's Font, written for the UI text that holds one: a named placeholder.
namespace UnityEngine
{
	public class Font : Object
	{
		public Font() { }

		public Font(string name) { this.name = name; }
	}
}
