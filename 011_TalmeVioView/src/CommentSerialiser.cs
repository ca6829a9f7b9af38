/*
 * Turns a timestamp into a localized relative age by measuring it against local now and choosing a
 * resource string for the elapsed-time bucket.
 */
using System;
using TalmeVio.Resources;

namespace TalmeVio.View
{
	public class CommentSerialiser
	{
		public static string GetWhenDescription(DateTime dtWhen, int? langID = null)
		{
			TimeSpan tsDiff = DateTime.Now.Subtract(dtWhen);
			double dblSeconds = tsDiff.TotalSeconds;
			// An explicit language ID takes precedence over the resource default.
			int iLangID = langID.HasValue ? langID.Value : TextResources.LangID;

			if (dblSeconds < 0)
			{
				return TextResources.GetString("commentWhenFuture", iLangID);
			}

			if (dblSeconds < 60)
			{
				if (tsDiff.Seconds != 1)
				{
					// The count is prefixed to the resource text, so that text supplies the
					// spacing and the unit.
					return tsDiff.Seconds + TextResources.GetString("commentWhenSeconds", iLangID);
				}
				else
				{
					return TextResources.GetString("commentWhenOneSecond", iLangID);
				}
			}
			else if (dblSeconds < 120)
			{
				return TextResources.GetString("commentWhenOneMinute", iLangID);
			}
			else if (dblSeconds < (60 * 45))
			{
				return tsDiff.Minutes + TextResources.GetString("commentWhenMinutes", iLangID);
			}
			else if (dblSeconds < (60 * 120))
			{
				return TextResources.GetString("commentWhenOneHour", iLangID);
			}
			else if (dblSeconds < (24 * 60 * 60))
			{
				return tsDiff.Hours + TextResources.GetString("commentWhenHours", iLangID);
			}
			else if (dblSeconds < (24 * 60 * 60 * 2))
			{
				return TextResources.GetString("commentWhenOneDay", iLangID);
			}
			else
				if (dblSeconds < (double)30 * (24 * 60 * 60))
			{
				return tsDiff.Days + TextResources.GetString("commentWhenDays", iLangID);
			}
			else if (dblSeconds < (double)360 * (24 * 60 * 60))
			{
				// Months are whole 30-day blocks, so 30–59 days read as one month and 75 days as
				// 2.
				int months = Convert.ToInt32(Math.Floor((double)tsDiff.Days / 30));
				if (months > 1)
				{
					return months + TextResources.GetString("commentWhenMonths", iLangID);
				}
				else
				{
					return TextResources.GetString("commentWhenOneMonth", iLangID);
				}
			}
			else
			{
				// Years are whole 365-day blocks, so ages from 360 to 729 days read as one year.
				int years = Convert.ToInt32(Math.Floor((double)tsDiff.Days / 365));
				if (years > 1)
				{
					return years + TextResources.GetString("commentWhenYears", iLangID);
				}
				else
				{
					return TextResources.GetString("commentWhenOneYear", iLangID);
				}
			}
		}
	}
}
