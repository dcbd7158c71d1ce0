/*
 * Implements IClock by passing the system clock through, plus one derived financial-year date.
 */
using System;

namespace CalroLia.Features.Clock
{
    public class Clock : IClock
    {
        public DateTime Now()
        {
            return DateTime.Now;
        }

        public DateTime Today()
        {
            return DateTime.Today;
        }

        public DateTime UtcNow()
        {
            return DateTime.UtcNow;
        }

        /// <summary>
        /// Returns 23:59:59 on 30 June of the current UTC year, or of the next year once that
        /// moment has passed. On 1 July it gives 30 June of the following year; at noon on 30 June
        /// it gives that same day.
        /// </summary>
        public DateTime UtcEndOfFinancialYear()
        {
            var dateTime = DateTime.UtcNow;
            var year = dateTime.Year;
            var thirtiethOfJuneDate = new DateTime(year, 6, 30, 23, 59, 59);
            
            if (dateTime > thirtiethOfJuneDate)
            {
                thirtiethOfJuneDate = thirtiethOfJuneDate.AddYears(1);
            }

            return thirtiethOfJuneDate;
        }

        public DateTimeOffset UtcNowWithOffset()
        {
            return DateTimeOffset.UtcNow;
        }
    }
}
