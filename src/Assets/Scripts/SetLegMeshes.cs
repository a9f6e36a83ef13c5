/*
 * On Awake, caches the mesh filters of the upper leg, lower leg and foot on each side, found by
 * fixed child paths under this object. All six paths must exist. OnEnable needs GameManager's
 * player vehicle to be set.
 */
using UnityEngine;

public class SetLegMeshes : MonoBehaviour {
	
	private MeshFilter upperLegLeft;
	private MeshFilter lowerLegLeft;
	private MeshFilter footLeft;
	
	private MeshFilter upperLegRight;
	private MeshFilter lowerLegRight;
	private MeshFilter footRight;

	void Awake ()
	{
		Transform xForm = transform;
		upperLegLeft	= xForm.Find("UpperLegLeft").GetComponent<MeshFilter>();
		lowerLegLeft	= xForm.Find("UpperLegLeft/LowerLegLeft").GetComponent<MeshFilter>();
		footLeft		= xForm.Find("UpperLegLeft/LowerLegLeft/FootLeft").GetComponent<MeshFilter>();
	
		upperLegRight	= xForm.Find("UpperLegRight").GetComponent<MeshFilter>();
		lowerLegRight	= xForm.Find("UpperLegRight/LowerLegRight").GetComponent<MeshFilter>();
		footRight		= xForm.Find("UpperLegRight/LowerLegRight/FootRight").GetComponent<MeshFilter>();
	}

	void OnEnable () {
		Driver driver = GameManager.instance.playerVehicle.myDriver;
	}
}
