namespace Galrodex.RecyclingGuide.Contracts.Settings;

public class DatabaseSettings
{
    public string ConnectionString { get; set; } = "";
}

public class ApplicationSettings
{
    /// <summary>
    /// Days from a document's save to its next review.
    /// </summary>
    public int ReviewTimeIntervalDays { get; set; }
}
