/*
 * Loads image bytes stored in a Resources TextAsset and shows them as a sprite on a UI Image,
 * which stays hidden until the bytes arrive. Both the per-component path started from Start and
 * the static LoadImage path run their coroutines on Global.instance, so a load can outlive the
 * object that asked for it. Both paths share one static byte cache keyed by resource path.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class BaseAsyncResourceImageLoader : MonoBehaviour
{
	private Image image;
	private Sprite loadedSprite;
	
	public string OverrideImageName = string.Empty;

	/// <summary>
	/// Subclasses must override this with a format whose {0} receives the image name; string.Format
	/// throws on the null returned here.
	/// </summary>
	protected virtual string GetResourceFormat()
	{
		return null;
	}

    protected void Start()
    {
        image = GetComponent<Image>();
        image.enabled = false;

        // An empty OverrideImageName falls back to the GameObject name, e.g. format "Icons/{0}"
        // and name "Coin" give "Icons/Coin".
        string path = string.Format(GetResourceFormat(), string.IsNullOrEmpty( OverrideImageName ) ? gameObject.name : OverrideImageName );
        Global.instance.StartCoroutine(LoadTextureAsync(path, OnLoaded));
    }
    
    private void OnLoaded( byte[] bytes )
	{
		// we don't know how long we waited, so this may have been destroyed (we're on a different coroutine)
		if( this == null )
			return;
		
		// The 2x2 size is only a placeholder; LoadImage resizes the texture to match the decoded
		// image.
		Texture2D tex = new Texture2D(2, 2);
		tex.LoadImage(bytes);

		Rect rec = new Rect(0, 0, tex.width, tex.height);
		Vector2 pivot = Vector2.zero;

		Sprite sprite = Sprite.Create(tex, rec, pivot);
		image.sprite = sprite;
		image.enabled = true;
		loadedSprite = sprite;
	}

	/// <summary>
	/// Frees the texture and sprite made in the instance OnLoaded; sprites from the static
	/// LoadImage path are not tracked here.
	/// </summary>
	void OnDestroy()
	{
		if (loadedSprite != null)
		{
			Destroy(loadedSprite.texture);
			Destroy(loadedSprite);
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
            // If the asset is missing, the callback never runs and the Image stays disabled.
            if( textAsset == null )
                yield break;

            bytes = textAsset.bytes;
            // Another load of the same path may have filled the cache while this one waited, so
            // Add is guarded against a duplicate key.
            if( !data.ContainsKey( str ) )
                data.Add( str, bytes );
            onLoaded( bytes );
        }
	}
	
	private static Dictionary< string, byte[] > data = new Dictionary< string, byte[] >();

	public static void LoadImage( Image image, string filepath ) {
		image.enabled = false;
        Global.instance.StartCoroutine( LoadTextureAsync( image, filepath, OnLoaded ) );
    }

    private static void OnLoaded( Image image, byte[] bytes ) {
        // we don't know how long we waited, so this may have been destroyed (we're on a different coroutine)
        if ( image == null )
            return;

        Texture2D tex = new Texture2D( 2, 2 );
        tex.LoadImage( bytes );

        Rect rec = new Rect( 0, 0, tex.width, tex.height );
        Vector2 pivot = Vector2.zero;

        Sprite sprite = Sprite.Create( tex, rec, pivot );
        image.sprite = sprite;
        image.enabled = true;
    }

	private static IEnumerator LoadTextureAsync( Image image, string str, System.Action< Image, byte[] > onLoaded )
	{
        if ( data.TryGetValue( str, out byte[] bytes ) ) {
            onLoaded( image, bytes );
        }
        else {
            ResourceRequest request = Resources.LoadAsync<TextAsset>( str );
            yield return request;

            TextAsset textAsset = request.asset as TextAsset;
            if ( textAsset == null )
                yield break;

            bytes = textAsset.bytes;
            if ( !data.ContainsKey( str ) )
                data.Add( str, bytes );
            onLoaded( image, bytes );
        }
	}
}
