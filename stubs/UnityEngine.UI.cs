/*
 * Stand-in of the engine's UI components that the wheel integration fills: a text and an image.
 * They only hold their values; nothing is drawn.
 */
namespace UnityEngine.UI;

public class Text : MonoBehaviour
{
    public string text = "";
    public Font font;
    public Color color = new Color(1f, 1f, 1f, 1f);
    public int fontSize = 14, resizeTextMinSize, resizeTextMaxSize;
    public TextAnchor alignment;
    public bool resizeTextForBestFit, raycastTarget = true;
    public HorizontalWrapMode horizontalOverflow;
}

public class Image : MonoBehaviour
{
    public Sprite sprite;
    public bool preserveAspect, raycastTarget = true;
}
