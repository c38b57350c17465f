namespace Veldabex.BizObjects
{
    /// <summary>Actions written to the action log.</summary>
    public enum EnumAction
    {
        UNDEFINED = 0,
        ImportTrainings = 1,
        SaveAssignmentRule = 2,
        ALL = 3
    }
}
