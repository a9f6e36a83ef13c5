/*
 * Ping-pongs an Image's color between two colors over duration seconds of unscaled time,
 * optionally keeping the image's current alpha.
 */
using UnityEngine;
using UnityEngine.UI;

public class ImageColourCycle : MonoBehaviour
{
    Image image;
    public Color colorStart = Color.red;
    public Color colorEnd = Color.green;
    public float duration = 1.0f;
    public bool applyAlpha = true;

    void Awake()
    {
        image = GetComponent<Image>();
    }

    void Update()
    {
        // PingPong runs 0→duration→0, so dividing by duration gives a blend factor that goes
        // 0→1→0.
        Color col = Color.Lerp(colorStart, colorEnd, Mathf.PingPong(Time.unscaledTime, duration) / duration);
        float a = image.color.a;
        image.color = new Color(col.r, col.g, col.b, applyAlpha ? col.a : a);
    }
}
