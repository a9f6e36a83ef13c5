/*
 * Like the image loader, but puts the loaded texture as _MainTex on a new material for this
 * object's MeshRenderer, which stays disabled until then. Subclasses supply the resource path
 * format and the shader name. Loaded bytes are cached statically per path, and one template
 * material is cached per shader name.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class BaseAsyncResourceTextureLoader : MonoBehaviour
{
	private MeshRenderer meshRenderer;
	private Material loadedMaterial;
	
	public string OverrideImageName = string.Empty;

	protected virtual string GetResourceFormat()
	{
		return null;
	}
	
	/// <summary>
	/// Subclasses must override this; the null returned here would be used as a dictionary key in
	/// OnLoaded, which throws.
	/// </summary>
	protected virtual string GetShaderName()
	{
		return null;
	}

	protected void Start()
	{
		meshRenderer = GetComponent<MeshRenderer>();
		meshRenderer.enabled = false;

		string path = string.Format(GetResourceFormat(), string.IsNullOrEmpty( OverrideImageName ) ? gameObject.name : OverrideImageName);
		Global.instance.StartCoroutine(LoadTextureAsync(path, OnLoaded));
	}
	
	private void OnLoaded( byte[] bytes )
	{
		// we don't know how long we waited, so this may have been destroyed (we're on a different coroutine)
		if( this == null )
			return;
		
		Texture2D tex = new Texture2D( 2, 2 );
		tex.LoadImage( bytes );
		
		Material template;
		string shaderName = GetShaderName();
		// The first load for a shader finds it and keeps a template material; later loads copy
		// that template instead of searching again.
		if( !templates.TryGetValue( shaderName, out template ) )
		{
			Shader shader = Shader.Find( shaderName );
			template = new Material( shader );
			templates.Add( shaderName, template );
		}
		
		// Each renderer gets its own copy, so setting _MainTex does not change other objects that
		// share the template.
		Material mat = new Material( template );
		mat.SetTexture( "_MainTex", tex );

		meshRenderer.material = mat;
		meshRenderer.enabled = true;
		loadedMaterial = mat;
	}

	/// <summary>
	/// Destroys this object's material copy and its texture, leaving the cached template alone.
	/// </summary>
	void OnDestroy()
	{
		if (loadedMaterial != null)
		{
			Destroy(loadedMaterial.mainTexture);
			Destroy(loadedMaterial);
		}
	}

	private static IEnumerator LoadTextureAsync( string str, System.Action< byte[] > onLoaded )
	{
        if ( data.TryGetValue( str, out byte[] bytes ) ) {
            onLoaded( bytes );
        }
        else {
            ResourceRequest request = Resources.LoadAsync<TextAsset>( str );
            yield return request;

            TextAsset textAsset = request.asset as TextAsset;
            if( textAsset == null )
                yield break;

            bytes = textAsset.bytes;
            if( !data.ContainsKey( str ) )
                data.Add( str, bytes );
            onLoaded( bytes );
        }
	}
	
	private static Dictionary< string, byte[] > data = new Dictionary< string, byte[] >();
	private static Dictionary< string, Material > templates = new Dictionary< string, Material >();
}
