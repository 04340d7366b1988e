using System;
namespace DrareTor.Services
{
    public static class TimeServices
    {
        public static string GetDateAsAge(DateTime BirthDate)
        {
            string Age;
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

        public static string GetDateAsFullAge(DateTime BirthDate)
        {
            int YearsNummber;
            int MonthsNummber;
            int DaysNummber;
            if (BirthDate.Month == DateTime.Now.Month && BirthDate.Day == DateTime.Now.Day)
            {
                YearsNummber = (int)(DateTime.Now.Year - BirthDate.Year);
                MonthsNummber = DaysNummber = 0;
            }
            else
            {
                double YearsNumber = DateTime.Now.Date.Subtract(BirthDate.Date).TotalDays / 365.242199;
                YearsNummber = (int)Math.Floor(YearsNumber);
                double RawMonthNummber = YearsNumber * 12 - YearsNummber * 12;
                MonthsNummber = (int)Math.Floor(RawMonthNummber);
                if (BirthDate.Day == DateTime.Now.Day)
                {
                    // A whole number of months, which the average month length can put just
                    // below it.
                    MonthsNummber = (int)Math.Round(RawMonthNummber);
                    DaysNummber = 0;
                }
                else
                {
                    DaysNummber = (int)Math.Floor((RawMonthNummber - MonthsNummber) * 30);
                }
            }


            return $"{(YearsNummber != 0 ? YearsNummber.ToString() + "Y " : null)}{(MonthsNummber != 0 ? MonthsNummber.ToString() + "M " : null)}{(DaysNummber != 0 ? DaysNummber.ToString() + "D" : null)}";
        }

        public static int CountDays(DayOfWeek day, DateTime start, DateTime end)
        {
            TimeSpan ts = end - start;
            int count = (int)Math.Floor(ts.TotalDays / 7);
            int remainder = (int)(ts.TotalDays % 7);
            int sinceLastDay = (int)(end.DayOfWeek - day);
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
