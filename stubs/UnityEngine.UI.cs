// Stand-in for Unity's UI: the image that shows a sprite in a colour.
namespace UnityEngine.UI;

/// <summary>
/// Here Image is a MonoBehaviour, unlike Unity, where it is a Graphic.
/// </summary>
public class Image : MonoBehaviour
{
    public Sprite? sprite;
    public Color color = Color.white;
    public bool raycastTarget = true;

    public RectTransform rectTransform => (RectTransform)transform;
}
