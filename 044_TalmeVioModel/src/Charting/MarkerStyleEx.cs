namespace TalmeVio.Model.Charting
{
    /// <summary>
    /// Extra marker drawing: bubbles sized or coloured by a further value, rings and flags.
    /// </summary>
    public enum MarkerStyleEx
    {
        None,
        Bubble,
        VariableSize,
        ZColors,
        Ring,
        Flag,
        Circle
    }
}
