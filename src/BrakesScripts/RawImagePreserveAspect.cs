/*
 * Keeps a RawImage's texture at 1:1 and centred by widening uvRect along the rect's longer side
 * every frame, including in edit mode.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent (typeof(RawImage))]
[ExecuteInEditMode]
public class RawImagePreserveAspect : MonoBehaviour 
{
    private RawImage image;

	void Update () {

        if (image == null)
            image = GetComponent<RawImage>();

        Rect dimensions = image.rectTransform.rect;
        float aspect = dimensions.width / dimensions.height;

        // A square rect leaves uvRect as it was.
        if (aspect == 1)
            return;

        if(aspect < 1)
        {
            // Example: 100 wide by 200 tall gives aspect 0.5, scale 2 and offset -0.5, so V spans
            // -0.5..1.5 and the texture fills the middle half.
            float scale = 1.0f / aspect;
            float otherScale = -(scale / 2 - 0.5f);

            image.uvRect = new Rect(0, otherScale, 1, scale);
        }
        else if (aspect > 1)
        {
            float scale = aspect / 1.0f;
            float otherScale = -(scale / 2 - 0.5f);

            image.uvRect = new Rect(otherScale, 0, scale, 1);
        }
	}
}
