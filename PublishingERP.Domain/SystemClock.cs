namespace PublishingERP.Domain;

/// <summary>الساعة الحقيقية للنظام.</summary>
    public sealed class SystemClock : IClock
    {
        /// <summary>
        /// Always Kind Utc, which AuditContext requires for stamps; to the microsecond, as PostgreSQL keeps
        /// them, so a stamp read back from the database equals the one handed out (a till's shift and receipts).
        /// </summary>
        public DateTime UtcNow => Microseconds(DateTime.UtcNow);

        private static DateTime Microseconds(DateTime t) => t.AddTicks(-(t.Ticks % TimeSpan.TicksPerMicrosecond));
    }
