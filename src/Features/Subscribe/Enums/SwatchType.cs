namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Enums;

/// <summary>
/// Swatch types for property values
/// </summary>
public enum SwatchType
{
    /// <summary>
    /// No swatch
    /// </summary>
    None,
    
    /// <summary>
    /// Color swatch
    /// </summary>
    Color,
    
    /// <summary>
    /// Image swatch
    /// </summary>
    Image
}
