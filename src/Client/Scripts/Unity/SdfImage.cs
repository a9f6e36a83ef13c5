using UnityEngine.UI;

// An Image drawn from a signed-distance-field sprite (sharp icons at any size). Here it holds its sprite,
// colour and enabled state like any Image; the screens pick it for sprites whose name says "SDF".
public class SdfImage : Image
{
}
