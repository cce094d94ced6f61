/*
 * Date utilities: Decompress expands a compact, '#'-separated date text into a sorted list of
 * days, using DateDiffDAYS to size each range. MonthDiff counts calendar-month steps between two
 * dates.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeVio.Core.Helpers
{
	public class DateHelper
	{
		/// <summary>
		/// 字串轉換成日期序列
		/// </summary>
		/// <param name="sourceDates"></param>
		/// <returns></returns>
		public static List<DateTime>? Decompress(string sourceDates)
		{

			List<DateTime> decompressList = new List<DateTime>();
			// Each '#' group holds ';'-separated days, then '/' and a year: 07/14-07/16;08/01/2024
			// yields 2024/07/14, 07/15, 07/16 and 08/01. Any part IsDate rejects, any reversed or
			// equal range, or a parsed year outside 2000 to 2100 makes the whole result null
			// rather than partial.
			foreach (var source in sourceDates.Split('#'))
			{
				string year = source.Substring(source.LastIndexOf("/") + 1);

				try
				{
					//年份範圍異常
					if (year.ToInt32() < 2000 || year.ToInt32() > 2100)
						return null;
				}
				catch (Exception) { }

				string[] parts_temp = source.Substring(0, source.LastIndexOf("/")).Split(';');

				foreach (var part in parts_temp)
				{
					//找到日期區間的規則
					if (part.Contains("-"))
					{
						string[] partsrange = part.Split('-');

						//日期區間格式的基本判斷  07/14-30 -> [07/14,30]
						if (partsrange.Length > 2)
							return null;
						try
						{
							string startdate = year + "/" + partsrange[0];
							if (!startdate.IsDate())
								return null;
							string enddate = year + "/" + partsrange[1];
							if (!enddate.IsDate())
								return null;

							//日期區間的先後順序判斷
							if (enddate.ToDate() <= startdate.ToDate())
								return null;

							// The bound is inclusive: 14 to 16 is 2 days apart, so offsets 0, 1
							// and 2 add three dates.
							for (int dayOffset = 0; dayOffset <= DateHelper.DateDiffDAYS(startdate.ToDate().Value, enddate.ToDate().Value); dayOffset++)
							{
								decompressList.Add(startdate.ToDate().Value.AddDays(dayOffset));
							}
						}
						catch (Exception ex)
						{
							throw;
						}
					}
					else
					{
						string date = year + "/" + part;
						if (!date.IsDate())
							return null;

						decompressList.Add(date.ToDate().Value);
					}
				}
			}

			// Overlapping groups leave duplicate dates, and sorting keeps them.
			if (decompressList.Count > 0)
			{
				//進行排序
				decompressList = decompressList.OrderBy(o => o).ToList();
			}


			return decompressList;
		}

		/// <summary>
		/// Only whole days count: 1.9 days apart returns 1, and a start after the end gives a
		/// negative count.
		/// </summary>
		public static int DateDiffDAYS(DateTime sDate, DateTime eDate)
		{
			TimeSpan ts1 = new TimeSpan(eDate.Ticks);
			TimeSpan ts2 = new TimeSpan(sDate.Ticks);
			TimeSpan ts3 = ts1.Subtract(ts2);

			return ts3.Days;
		}

		// 計算兩個日期間的相差月份數
		public static int MonthDiff(DateTime startDate, DateTime endDate)
		{
			// Days are ignored: Jan 31 to Feb 1 counts 1, and Jan 1 to Jan 31 counts 0.
			int yearDiff = endDate.Year - startDate.Year;
			int monthDiff = endDate.Month - startDate.Month;
			return yearDiff * 12 + monthDiff;
		}
	}
}
