namespace DorbeVex.Client.Library.TaskSheduler
{
    /// <summary>
    /// How often a scheduled task runs
    /// </summary>
    public enum Frequency
    {
        Once,
        Hourly,
        Daily,
        Weekly,
        Monthly
    }
}
