/*
 * Turns a birth date into age text measured against today's local date, and counts how often a
 * weekday falls in a span. Ages take 365.242199 days to a year and 30 days to a month, and treat a
 * birthday today, or the birth day of the month, as exact.
 */
using System;
namespace DrareTor.Services
{
    public static class TimeServices
    {
        /// <summary>
        /// Returns whole years; under a year, whole months; under a month, days. Example: born 45
        /// days ago on a different day of the month, 45 / 30 = 1.5 floors to "1 Month", and born
        /// today gives "0 Day".
        /// </summary>
        public static string GetDateAsAge(DateTime BirthDate)
        {
            string Age;
            // On the birthday, the difference in calendar years is exact, where dividing the days
            // could fall just short.
            if (BirthDate.Month == DateTime.Now.Month && BirthDate.Day == DateTime.Now.Day)
                Age = (DateTime.Now.Year - BirthDate.Year).ToString();
            else
                Age = Math.Floor(DateTime.Now.Date.Subtract(BirthDate.Date).TotalDays / 365.242199).ToString();
            if (Age == "0")
            {
                // On the birth day of the month the age is a whole number of months, which a month
                // of fewer than 30 days would floor to one less.
                double Months = DateTime.Now.Date.Subtract(BirthDate.Date).TotalDays / 30;
                Age = (BirthDate.Day == DateTime.Now.Day ? Math.Round(Months) : Math.Floor(Months)).ToString();
                if (Age == "0")
                {
                    Age = $"{Math.Ceiling(DateTime.Now.Date.Subtract(BirthDate.Date).TotalDays).ToString()} Day";
                }
                else
                {
                    Age += " Month";
                }
            }
            else
            {
                Age += " Year";
            }
            return Age;
        }

        /// <summary>
        /// Splits the age into years, months and days and omits zero parts. Example: 400 days gives
        /// 1.09516 years, so 1Y; 1.14196 months, so 1M; and 0.14196 * 30, so 4D, giving "1Y 1M 4D".
        /// Born today gives an empty string.
        /// </summary>
        public static string GetDateAsFullAge(DateTime BirthDate)
        {
            int YearsNumber;
            int MonthsNumber;
            int DaysNumber;
            if (BirthDate.Month == DateTime.Now.Month && BirthDate.Day == DateTime.Now.Day)
            {
                YearsNumber = DateTime.Now.Year - BirthDate.Year;
                MonthsNumber = DaysNumber = 0;
            }
            else
            {
                double RawYearsNumber = DateTime.Now.Date.Subtract(BirthDate.Date).TotalDays / 365.242199;
                YearsNumber = (int)Math.Floor(RawYearsNumber);
                double RawMonthsNumber = RawYearsNumber * 12 - YearsNumber * 12;
                MonthsNumber = (int)Math.Floor(RawMonthsNumber);
                if (BirthDate.Day == DateTime.Now.Day)
                {
                    // A whole number of months, which the average month length can put just
                    // below it.
                    MonthsNumber = (int)Math.Round(RawMonthsNumber);
                    DaysNumber = 0;
                }
                else
                {
                    DaysNumber = (int)Math.Floor((RawMonthsNumber - MonthsNumber) * 30);
                }
            }


            return $"{(YearsNumber != 0 ? YearsNumber.ToString() + "Y " : null)}{(MonthsNumber != 0 ? MonthsNumber.ToString() + "M " : null)}{(DaysNumber != 0 ? DaysNumber.ToString() + "D" : null)}";
        }

        /// <summary>
        /// Counts the occurrences of day in the span as whole weeks, plus one more if the leftover
        /// days reach back to the last such weekday before end. Example: from a Monday to the
        /// Wednesday nine days later is 1 week with a remainder of 2, and Wednesday minus Monday is
        /// 2, so the count is 2.
        /// </summary>
        public static int CountDays(DayOfWeek day, DateTime start, DateTime end)
        {
            TimeSpan ts = end - start;
            int count = (int)Math.Floor(ts.TotalDays / 7);
            // The time of day counts toward the span, and the cast drops fractional days.
            int remainder = (int)(ts.TotalDays % 7);
            int sinceLastDay = end.DayOfWeek - day;
            if (sinceLastDay < 0)
            {
                sinceLastDay += 7;
            }

            if (remainder >= sinceLastDay)
            {
                count++;
            }

            return count;
        }
    }
}
