namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Enums;

/// <summary>
/// Message types for Jalnotec PIM extension operations
/// </summary>
public enum MessageType
{
    /// <summary>
    /// Product-related message operations
    /// </summary>
    Product,
    
    /// <summary>
    /// Category tree-related message operations
    /// </summary>
    CategoryTree,
    
    /// <summary>
    /// Property-related message operations
    /// </summary>
    Property,
    
    /// <summary>
    /// Variant type-related message operations
    /// </summary>
    VariantType
}
