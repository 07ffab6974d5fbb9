namespace PublishingERP.Domain;

/// <summary>الساعة الحقيقية للنظام.</summary>
    public sealed class SystemClock : IClock
    {
        /// <summary>
        /// Always Kind Utc, which AuditContext requires for stamps.
        /// </summary>
        public DateTime UtcNow => DateTime.UtcNow;
    }
