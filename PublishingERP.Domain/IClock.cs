namespace PublishingERP.Domain;

/// <summary>مصدر الوقت.</summary>
    public interface IClock
    {
        /// <summary>الوقت الحالي بالتوقيت العالمي.</summary>
        DateTime UtcNow { get; }
    }
