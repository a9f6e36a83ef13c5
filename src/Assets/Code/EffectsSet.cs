/*
 * Bundles an effect type, material, sound, spawn location and particle tint into one serializable
 * entry.
 */
using System;

using UnityEngine;

[Serializable]
public class EffectsSet
{
	public FXManager.FXType effect;
	public UnityEngine.Material material;
	public AudioManager.SoundType sound;
	public Transform location;
	public bool useTransformRotation;
	public Color particleTint = Color.white;
}
