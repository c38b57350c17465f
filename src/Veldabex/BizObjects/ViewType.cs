namespace Veldabex.BizObjects
{
    /// <summary>The views of the training calendar, as the calendar page passes them.</summary>
    public enum ViewType
    {
        WeekView = 0,
        MonthView = 1
    }
}
