using System;

// The vertex data a baked mesh keeps.
[Flags]
public enum VertexChannels
{
	Position = 1 << 0,
	Normal = 1 << 1,
	Color = 1 << 2,
	UV = 1 << 3,
}
