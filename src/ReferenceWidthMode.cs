// The pixel-art resolution the pixel-perfect scaler renders at (the name gives the reference width; Native uses the screen).
public enum ReferenceWidthMode
{
    _480p,
    _960p,
    _1920p,
    /// <summary>
    /// Unity saves enums by value, so reordering these changes the saved settings.
    /// </summary>
    Native
}
