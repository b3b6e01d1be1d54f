using UnityEngine;
using UnityEngine.UI;

// Tints the graphic on its own object with the colour of its tint type, keeping that graphic's alpha.
public class UIColorTintUpdater : MonoBehaviour
{
    public enum TintType { Default, Accent }

    public TintType tintType;
    public Color defaultColor = Color.white;
    public Color accentColor = new Color(1f, 0.6f, 0f);

    void Start()
    {
        Graphic graphic = GetComponent<Graphic>();
        // Without a Graphic on the same object nothing is tinted.
        if (graphic == null) return;

        Color tint = tintType == TintType.Accent ? accentColor : defaultColor;
        // Runs once, at Start. A half-transparent graphic tinted Accent becomes (1, 0.6, 0, 0.5).
        graphic.color = new Color(tint.r, tint.g, tint.b, graphic.color.a);
    }
}
