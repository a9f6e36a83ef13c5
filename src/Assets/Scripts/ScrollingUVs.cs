/*
 * Scrolls a material's texture offset by rate times frame time. Each axis is wrapped with % 1 so
 * it stays between -1 and 1. The offset is applied only while the renderer is visible and enabled.
 */
using UnityEngine;

public class ScrollingUVs : MonoBehaviour {
	 public int materialIndex = 0;
	 public Vector2 uvAnimationRate = new Vector2( 1.0f, 0.0f );
	 public string textureName = "_MainTex";
	 
	 Vector2 uvOffset = Vector2.zero;
	 Renderer myRenderer;
	 
	 void Awake()
	{
	    myRenderer = GetComponent<Renderer>();
	}
	 
	 void LateUpdate()
	{
		 uvOffset += ( uvAnimationRate * Time.deltaTime );
		 uvOffset.x %= 1;
		 uvOffset.y %= 1;
		 if( myRenderer.isVisible && myRenderer.enabled )
		{
		     myRenderer.materials[materialIndex].SetTextureOffset( textureName, uvOffset );
	    }
	}
}
