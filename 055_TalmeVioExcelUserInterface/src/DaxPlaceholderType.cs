/// <summary>
/// Defines the type of placeholder used in DAX-based columns for a query.
/// </summary>
public enum DaxPlaceholderType {
    
    /// <summary>
    /// Values are implicit, starting at 0 in declaration order. Inserting or reordering members
    /// changes every later value.
    /// </summary>
    Measure,
    
    Column,
    
    Member,
    
    Value,
    
    Date,
    
    Periods,
    
    Blanks,
}
