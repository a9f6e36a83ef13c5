using UnityEngine;

[System.Serializable]
public class CameraSettings
{
	public CameraManager.CameraState state;
	
	// Defaults
	public bool doTrack = true;    
    
    public float portraitDistance = 8.0f;
    public float landscapeDistance = 8.0f;
    
    public float portraitFOV = 90.0f;
    public float landscapeFOV = 70.0f;
    
    public float portraitHeight = 10.0f;
    public float landscapeHeight = 8.0f;
    
    public float heightDamping = 3.0f;
    public float rotationDamping = 3.0f;
    
    public float horizontalRate = .5f;
}
